/*
 * Exception raised when sorting stalls. Its message has one line per offending item, missing
 * dependencies first and then circular ones, and both sets are kept as properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EPiServer.Sorting.Internal;

internal class NamedDependencySortException : Exception
{
    public NamedDependencySortException(
        IEnumerable<INamedDependency> missingDependencies,
        IEnumerable<INamedDependency> circularDependencies) : base(ConstructMessage(missingDependencies, circularDependencies))
    {
        MissingDependencies = missingDependencies ?? [];
        CircularDependencies = circularDependencies ?? [];
    }

    public IEnumerable<INamedDependency> MissingDependencies { get; }
    public IEnumerable<INamedDependency> CircularDependencies { get; }

    /// <summary>
    /// For example, item 'A' with missing 'X' and 'Y' gives the line "'A' depends on 'X,Y' that
    /// could not be resolved".
    /// </summary>
    private static string ConstructMessage(
        IEnumerable<INamedDependency> missingDependencies,
        IEnumerable<INamedDependency> circularDependencies)
    {
        var sb = new StringBuilder();

        foreach (var exceptionDetail in missingDependencies)
        {
            // Invariant culture keeps the message independent of the current thread's culture.
            sb.AppendLine(CultureInfo.InvariantCulture, $"'{exceptionDetail.Name}' depends on '{string.Join(',', exceptionDetail.Dependencies)}' that could not be resolved");
        }

        foreach (var exceptionDetail in circularDependencies)
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"'{exceptionDetail.Name}' has a circular dependency through '{string.Join(',', exceptionDetail.Dependencies)}'");
        }

        return sb.ToString();
    }
}

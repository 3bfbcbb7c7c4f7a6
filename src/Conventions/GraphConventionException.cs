/*
 * Defines a convention-specific exception. Because it derives from InvalidOperationException,
 * handlers that catch InvalidOperationException also catch it, and the two constructors pass
 * through the message and an optional inner exception.
 */
using System;

using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.Conventions;

/// <summary>
/// Represents the exception that is thrown when a convention related to Graph is violated or cannot be applied.
/// </summary>
/// <remarks>Use this exception to indicate issues with graph-related conventions, such as invalid configuration
/// or unsupported operations within a Graph context. This class is typically used to signal errors that are
/// specific to Graph processing or data modeling, allowing callers to handle graph-specific error cases
/// distinctly from general invalid operation scenarios.</remarks>
public class GraphConventionException : InvalidOperationException
{
    public GraphConventionException(string message) : base(message)
    { }

    public GraphConventionException(string message, Exception innerException) : base(message, innerException)
    { }
}

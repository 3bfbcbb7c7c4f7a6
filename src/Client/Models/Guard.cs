/*
 * Argument checks that throw on null, blank strings or value types.
 */
using System;

namespace Dalnonix.Graph.Cms.Client.Models;

internal static class Guard
{
	internal static bool IsNullOrEmpty(object? value)
	{
		// Only strings can be "empty": an empty collection or zero is not, while "   " is.
		return value is null || (value is string text && string.IsNullOrWhiteSpace(text));
	}

	internal static void ValidateNotNullArgument(object? argument, string paramName)
	{
		if (argument == null)
		{
			throw new ArgumentNullException(paramName, $"{paramName} cannot be null.");
		}
	}

	internal static void ValidateNotNullOrEmptyArgument(object? argument, string paramName)
	{
		if (IsNullOrEmpty(argument))
		{
			// Blank strings also raise ArgumentNullException, not ArgumentException.
			throw new ArgumentNullException(paramName, $"{paramName} cannot be null or empty.");
		}
	}

	internal static void ValidateIsNotValueType(Type type, string paramName)
	{
		// Structs, enums and primitives all fail here.
		if (type.IsValueType)
		{
			throw new ArgumentException($"{paramName} cannot be a value type.", paramName);
		}
	}
}

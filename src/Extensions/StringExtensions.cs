/*
 * Uppercases only the first character and returns the same instance when it is already uppercase;
 * for example, "title" becomes "Title".
 */
namespace Dalnonix.Graph.Cms.Extensions;

internal static class StringExtensions
{
    public static string ToPascalCase(this string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        if (char.IsUpper(value[0]))
        {
            return value;
        }

        return string.Concat(value[..1].ToUpperInvariant().AsSpan(), value.AsSpan(1));
    }
}

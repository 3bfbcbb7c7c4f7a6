/*
 * Converts CMS timestamps to offsets at UTC and keeps the DateTime extremes as the matching
 * DateTimeOffset extremes.
 */
using EPiServer.Core;

namespace Dalnonix.Graph.Cms.Extensions;

internal static class DateTimeExtensions
{
    /// <summary>
    /// Converts a Nullable DateTime value to a NullableDateTimeOffset value in UTC.
    /// </summary>
    /// <param name="dateTime">The Nullable DateTime value to convert.</param>
    /// <returns>A Nullable DateTimeOffset value representing the converted value in UTC.</returns>
    public static DateTimeOffset? ToTimeStamp(this DateTime? dateTime)
    {
        if (dateTime is null)
        {
            return null;
        }

        return dateTime.Value.ToTimeStamp();
    }

    /// <summary>
    /// Converts a DateTime value to a DateTimeOffset value in UTC.
    /// </summary>
    /// <param name="dateTime">The DateTime value to convert.</param>
    /// <returns>A DateTimeOffset value representing the converted value in UTC.</returns>
    public static DateTimeOffset ToTimeStamp(this DateTime dateTime)
    {
        // Handle special case values
        if (dateTime == DateTime.MinValue)
        {
            // The extremes are returned directly so they are not shifted by the local zone offset;
            // the equality check compares ticks only, so it matches whatever the Kind is.
            return DateTimeOffset.MinValue;
        }

        if (dateTime == DateTime.MaxValue)
        {
            return DateTimeOffset.MaxValue;
        }

        // ToUniversalTime treats Local and Unspecified values as local time and leaves Utc
        // unchanged; for example, 10:00 Unspecified on a UTC+2 server becomes 08:00 +00:00.
        return new DateTimeOffset(dateTime.ToUniversalTime(), TimeSpan.Zero);
    }
}

using System.Globalization;

namespace MELVENIX.One.Compute.Core.Utilities;

public static class DateHelper
{
	public const string MonthYearFormat = "yyyy/MM";
	public const string IsoDateFormatDateOnly = "yyyy-MM-dd";
	public const string IsoDateStringFormat = "{0:yyyy-MM-dd}";
	private const string IsoDateFormatFull = "yyyy-MM-ddTHH:mm:ssZ";
	/// <summary>
	/// Kind is Utc so that subtracting UtcNow values from it gives true elapsed seconds.
	/// </summary>
	private static readonly DateTime UnixEpoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	/// <summary>
	///     Gets a DateTime instance from the given DateTime value that has DateTimeKind as Utc
	/// </summary>
	/// <param name="dateTime">An instance of the DateTime struct.</param>
	public static DateTime GetDateTimeDesignatedAsUtc(DateTime dateTime)
	{
		// Only the Kind flag changes; the clock value is not converted, so a local time keeps its
		// digits and is then treated as UTC.
		return DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
	}

	/// <summary>
	///     Gets a DateTime instance with only the date components from the given DateTime value that has DateTimeKind as Utc
	/// </summary>
	/// <param name="dateTime">An instance of the DateTime struct.</param>
	public static DateTime? GetDateDesignatedAsUtc(DateTime? dateTime)
	{
		if (dateTime == null) return null;
		// The time of day is dropped before the Kind is set, e.g. 2021-03-05 14:30 becomes
		// 2021-03-05 00:00 UTC.
		return GetDateTimeDesignatedAsUtc(dateTime.Value.Date);
	}

	/// <summary>
	///     Gets a DateTime representing a given time from the Unix Epoch. The Unix Epoch is 1 January 1970 00:00:00 GMT.
	/// </summary>
	/// <param name="secondsSinceEpoch">The number of seconds to return a DateTime instance for. Note a negative value can be used.</param>
	/// <returns>A DateTime instance representing the given period of time after the Unix Epoch.</returns>
	public static DateTime GetDateTimeFromSecondsSinceEpoch(long secondsSinceEpoch)
	{
		// Negative seconds give dates before 1970, e.g. -86400 gives 1969-12-31 00:00 UTC.
		return UnixEpoch.AddSeconds(secondsSinceEpoch);
	}

	/// <summary>
	///     Gets the number of seconds since the Unix Epoch to now.
	/// </summary>
	/// <param name="timeSpan">A time offset from now that will be added to the result. For instance the time in 10 minutes from now could be calculated with:
	///     GetTotalSecondsFromUnixEpoch(TimeSpan.FromMinutes(10)).</param>
	/// <returns>The total number of seconds from the Unix Epoch as a long.</returns>
	public static long GetTotalSecondsFromUnixEpoch(TimeSpan timeSpan = default)
	{
		// Convert.ToInt64 rounds the fractional seconds to the nearest whole number instead of
		// truncating them.
		return Convert.ToInt64((DateTime.UtcNow.Add(timeSpan) - UnixEpoch).TotalSeconds);
	}

	/// <summary>
	/// Gets the Unix Epoch, which is 01/01/1970 12:00AM.
	/// </summary>
	public static DateTime GetUnixEpoch()
	{
		return UnixEpoch;
	}

	/// <summary>
	/// Gets the first day of a given month.
	/// </summary>
	public static DateTime StartOfTheMonth(DateTime dateTime)
	{
		// The result has DateTimeKind.Unspecified whatever the Kind of the input.
		return new DateTime(dateTime.Year, dateTime.Month, 1);
	}

	/// <summary>
	/// Gets the last moment of a given month.
	/// </summary>
	public static DateTime EndOfTheMonth(DateTime dateTime)
	{
		// One second before the next month starts, e.g. any day in February 2024 gives 2024-02-29
		// 23:59:59; sub-second ticks in that last second are not included.
		return StartOfTheMonth(dateTime).AddMonths(1).AddSeconds(-1);
	}

	/// <summary>
	///     Gets the current date (last date) with format yyyy/MM
	/// </summary>
	public static string CurrentYearMonth(string monthYearFormat = MonthYearFormat)
	{
		// Uses the local date, not UTC, so near midnight the month can differ from the UTC month.
		return DateTime.Today.ToString(monthYearFormat, CultureInfo.InvariantCulture);
	}

	/// <summary>
	///     Gets the given date formatted according to ISO 8601, which is of the format yyyy-MM-dd.
	/// </summary>
	/// <param name="dateTime">The date to be formatted.</param>
	/// <param name="includeTime">Flag that indicates if exact timestamp is to be included.</param>
	/// <returns>A string containing the date in ISO 8601 format.</returns>
	public static string GetIsoDate(DateTime dateTime, bool includeTime = false)
	{
		var format = includeTime ? IsoDateFormatFull : IsoDateFormatDateOnly;
		// The invariant culture keeps the Gregorian calendar and fixed separators; the "Z" suffix
		// is added even when the value is not UTC.
		return dateTime.ToString(format, CultureInfo.InvariantCulture);
	}
}

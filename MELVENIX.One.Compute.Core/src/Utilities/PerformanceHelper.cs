using System.Diagnostics;

namespace MELVENIX.One.Compute.Core.Utilities;

public static class PerformanceHelper
{
	/// <summary>
	/// Gets the elapsed time since a stop watch started as a string formatted as "hh:mm:ss.fff"
	/// </summary>
	/// <param name="sw"> </param>
	/// <param name="showMilliseconds">
	/// If true, shows the milliseconds (fff) part of the returned string. Default the returned string has the format
	/// "hh:mm:ss"
	/// </param>
	public static string GetFormattedElapsedTime(Stopwatch sw, bool showMilliseconds = false)
	{
		return GetFormattedElapsedTime(sw.Elapsed, showMilliseconds);
	}

	/// <summary>
	/// Returns the given timespan as a string formatted as "hh:mm:ss.fff"
	/// </summary>
	/// <param name="elapsed"></param>
	/// <param name="showMilliseconds">
	/// If true, shows the milliseconds (fff) part of the returned string. Default the returned string has the format
	/// "hh:mm:ss"
	/// </param>
	public static string GetFormattedElapsedTime(TimeSpan elapsed, bool showMilliseconds = false)
	{
		// Whole days count as hours, so 26 hours shows as "26:00:00".
		string formattedElapsedTime = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
		if (showMilliseconds)
		{
			formattedElapsedTime += $".{elapsed.Milliseconds:000}";
		}

		return formattedElapsedTime;
	}

	/// <summary>
	/// Generates an informational message containing data on physical memory used by the current process
	/// and paged virtual memory consumption.
	/// </summary>
	/// <returns></returns>
	public static string GenerateProcessMemoryConsumptionMessage()
	{
		using Process? proc = Process.GetCurrentProcess();
		string? workingSetString = ReadableBytes(proc.WorkingSet64);
		string? peakWorkingSetString = ReadableBytes(proc.PeakWorkingSet64);
		string? pagedMemorySizeString = ReadableBytes(proc.PagedMemorySize64);
		string? peakPagedMemorySizeString = ReadableBytes(proc.PeakPagedMemorySize64);

		return $"Physical memory used: {workingSetString} (peak: {peakWorkingSetString}), paged memory used: {pagedMemorySizeString} (peak: {peakPagedMemorySizeString})";

		string ReadableBytes(long bytes)
		{
			// Divides by 1,000,000 with integer division, so 1,999,999 bytes shows as "1 MB".
			var mb = bytes / 1000_000;
			return $"{mb} MB";
		}
	}
}

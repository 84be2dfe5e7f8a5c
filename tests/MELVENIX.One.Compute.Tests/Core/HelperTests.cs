/*
 * Tests the Core utility helpers in isolation: path normalising and relative-path rules, date
 * arithmetic, and file and directory helpers on a temporary folder. It also covers elapsed-time
 * and memory formatting, signature redaction in blob URLs, JSON stream writing, assembly
 * description and AsyncParallel.ForAsync. Each InlineData row in the theories is one input paired
 * with its expected output.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using MELVENIX.One.Compute.Core.DataTransfer;
using MELVENIX.One.Compute.Core.Utilities;
using Xunit;

namespace MELVENIX.One.Compute.Tests.Core;

public class HelperTests
{
    [Theory]
    [InlineData(null, "/a/b", "a/b")]
    [InlineData(null, "a\\b", "a/b")]
    [InlineData(null, "http://host/a/b?q=1", "/a/b?q=1")]
    [InlineData("http://host/base/", "http://host/base/x/y.txt", "x/y.txt")]
    [InlineData("http://host/base", "http://host/base/x/y.txt", "x/y.txt")]
    public void TryMakeRelativePathMakesRelativePaths(string? basePath, string path, string expected)
    {
        // With no base, a rooted path loses its leading slash, backslashes become slashes, and a
        // URL keeps only its path and query. A base with or without a trailing slash strips the
        // same prefix.
        Assert.True(PathUtility.TryMakeRelativePath(basePath!, path, out var relative));
        Assert.Equal(expected, relative);
    }

    [Fact]
    public void TryMakeRelativePathRefusesPathOutsideBase()
    {
        Assert.False(PathUtility.TryMakeRelativePath("http://host/base/", "http://other/x", out var relative));
        // When the path is refused, the out value is the empty string.
        Assert.Equal("", relative);
        // A base that matches only as a string prefix is refused, since "ws" is not the folder
        // "ws-other".
        Assert.False(PathUtility.TryMakeRelativePath("https://h/c/ws", "https://h/c/ws-other/a.txt", out _));
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("relative/file", false)]
    [InlineData("/tmp/file", true)]
    [InlineData("file:///tmp/file", true)]
    [InlineData("http://host/file", true)]
    public void IsAbsolutePathTellsAbsoluteFromRelative(string path, bool absolute)
    {
        // Empty and relative strings are not absolute; rooted paths and file or http URIs are.
        Assert.Equal(absolute, PathUtility.IsAbsolutePath(path));
    }

    [Fact]
    public void NormalizePathGivesLocalPathOfAbsolutePathsOnly()
    {
        // The file URI becomes a local path with ".." segments collapsed, and a relative path
        // throws.
        Assert.Equal("/tmp/b/c", PathUtility.NormalizePath("file:///tmp/a/../b/c"));
        Assert.Equal("/tmp/b", PathUtility.NormalizePath("/tmp/a/../b"));
        Assert.Throws<ArgumentException>(() => PathUtility.NormalizePath("relative/file"));
    }

    [Fact]
    public void DateHelperComputesDates()
    {
        // -86400 seconds is one day before the Unix epoch.
        Assert.Equal(new DateTime(1969, 12, 31, 0, 0, 0, DateTimeKind.Utc), DateHelper.GetDateTimeFromSecondsSinceEpoch(-86400));
        // End of month is the last second of the last day, here 29 February because 2024 is a leap
        // year.
        Assert.Equal(new DateTime(2024, 2, 29, 23, 59, 59), DateHelper.EndOfTheMonth(new DateTime(2024, 2, 10, 8, 0, 0)));
        Assert.Equal(new DateTime(2024, 2, 1), DateHelper.StartOfTheMonth(new DateTime(2024, 2, 10, 8, 0, 0)));
        // The local time is not converted: the date part is kept and only marked Utc.
        var date = DateHelper.GetDateDesignatedAsUtc(new DateTime(2021, 3, 5, 14, 30, 0, DateTimeKind.Local))!.Value;
        Assert.Equal((new DateTime(2021, 3, 5), DateTimeKind.Utc), (date, date.Kind));
        Assert.Null(DateHelper.GetDateDesignatedAsUtc(null));
        // With true, the full time is written with a Z suffix.
        Assert.Equal(("2021-03-05", "2021-03-05T14:30:00Z"),
            (DateHelper.GetIsoDate(new DateTime(2021, 3, 5, 14, 30, 0)), DateHelper.GetIsoDate(new DateTime(2021, 3, 5, 14, 30, 0), true)));
        Assert.Equal(DateTime.Today.ToString("yyyy/MM"), DateHelper.CurrentYearMonth());
        // Ten minutes from now in epoch seconds, allowing two seconds either way for the time
        // between the two reads.
        var expected = (long)(DateTime.UtcNow.AddMinutes(10) - DateHelper.GetUnixEpoch()).TotalSeconds;
        Assert.InRange(DateHelper.GetTotalSecondsFromUnixEpoch(TimeSpan.FromMinutes(10)), expected - 2, expected + 2);
    }

    [Fact]
    public void FileHelperMeasuresCreatesAndDeletesFiles()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var file = Path.Combine(folder, "sub", "data.bin");
        try
        {
            FileHelper.CreateDirectoryForFileIfNotExists(file);
            File.WriteAllBytes(file, [1, 2, 3, 4, 5]);
            // The file is made read-only, so the delete below has to cope with that attribute.
            File.SetAttributes(file, FileAttributes.ReadOnly);

            Assert.Equal(5, FileHelper.GetLocalFileLength(file));
            // The checksum is the Base64 form of the file's MD5 hash.
            Assert.Equal(Convert.ToBase64String(MD5.HashData(new byte[] { 1, 2, 3, 4, 5 })), FileHelper.GetLocalFileCheckSum(file));
            FileHelper.DeleteFileIfExists(file);
            Assert.False(File.Exists(file));
            // Deleting a file that is already gone does nothing.
            FileHelper.DeleteFileIfExists(file);

            // A missing file reports a length of -1 and an empty checksum.
            Assert.Equal(-1, FileHelper.GetLocalFileLength(file));
            Assert.Equal("", FileHelper.GetLocalFileCheckSum(file));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void FileHelperPathRules()
    {
        // An empty path gives null, not an empty string.
        Assert.Null(FileHelper.MakeDirectorySeparatorsConsistent(""));
        Assert.Equal(Path.Combine("a", "b"), FileHelper.MakeDirectorySeparatorsConsistent("a" + Path.AltDirectorySeparatorChar + "b"));
        Assert.True(FileHelper.IsLongPath(@"\\?\C:\x"));
        Assert.False(FileHelper.IsLongPath(@"C:\x"));
        // A path that needs no long-path prefix comes back unchanged.
        Assert.Equal("/x", FileHelper.GetLongPathIfNeeded("/x"));
        // The root has no parent folder to create, so some exception is expected.
        Assert.ThrowsAny<Exception>(() => FileHelper.CreateDirectoryForFileIfNotExists("/"));
    }

    [Fact]
    public void PerformanceHelperFormatsElapsedTime()
    {
        var elapsed = new TimeSpan(1, 2, 3, 4, 5);
        // One day and two hours is written as 26 hours, and milliseconds appear only when asked
        // for.
        Assert.Equal("26:03:04", PerformanceHelper.GetFormattedElapsedTime(elapsed));
        Assert.Equal("26:03:04.005", PerformanceHelper.GetFormattedElapsedTime(elapsed, true));
        Assert.Equal("00:00:00", PerformanceHelper.GetFormattedElapsedTime(new Stopwatch()));
        Assert.Matches(@"^Physical memory used: \d+ MB \(peak: \d+ MB\), paged memory used: \d+ MB \(peak: \d+ MB\)$",
            PerformanceHelper.GenerateProcessMemoryConsumptionMessage());
    }

    [Theory]
    [InlineData("https://a/c?sv=1&sig=abcdXYZ&se=1", "https://a/c?sv=1&sig=abcd[redacted]")]
    [InlineData("https://a/c?sv=1", "https://a/c?sv=1")]
    public void SecurityHelperRedactsSignature(string url, string expected)
    {
        Assert.Equal(expected, SecurityHelper.CreateLogSafeBlobContainerUrl(url));
    }

    [Fact]
    public void SecurityHelperRefusesEmptyUrl()
    {
        // An empty URL is treated as missing.
        Assert.Throws<ArgumentNullException>(() => SecurityHelper.CreateLogSafeBlobContainerUrl(""));
    }

    [Fact]
    public void StreamHelperWritesJsonAndClosesUnlessTold()
    {
        var open = new MemoryStream();
        StreamHelper.Serialize(new { A = 1 }, open, leaveOpen: true);
        // The encoder may write a byte order mark, so it is trimmed before comparing.
        Assert.Equal("{\"A\":1}", System.Text.Encoding.UTF8.GetString(open.ToArray()).TrimStart('\uFEFF'));
        Assert.True(open.CanRead);

        var closed = new MemoryStream();
        // Without leaveOpen the stream is closed, even when the value is null.
        StreamHelper.Serialize(null, closed);
        Assert.False(closed.CanRead);
    }

    [Fact]
    public void AssemblyHelperDescribesAssembliesAndTypes()
    {
        var core = typeof(PathUtility).Assembly;
        var version = core.GetName().Version!;
        // The version string drops the revision number, and a null assembly gives null.
        Assert.Equal($"{version.Major}.{version.Minor}.{version.Build}", core.GetVersionString());
        Assert.Null(((Assembly)null!).GetVersionString());
        Assert.Contains(core.GetReferences(), a => a.GetName().Name == "Newtonsoft.Json");
        // Generic types are shown with angle brackets and fully qualified argument names.
        Assert.Equal("System.Collections.Generic.List<System.String>", AssemblyHelper.LogSourceGenerator(typeof(List<string>)));
        Assert.Equal("System.String", AssemblyHelper.LogSourceGenerator(typeof(string)));
    }

    [Fact]
    public async Task ForAsyncRunsEachIndexOnceWithBoundedParallelism()
    {
        var seen = new System.Collections.Concurrent.ConcurrentBag<int>();
        int running = 0, peak = 0;
        // Indices run from 2 up to but not including 9, with at most 2 bodies running at once.
        await AsyncParallel.ForAsync(2, 9, async i =>
        {
            var now = Interlocked.Increment(ref running);
            InterlockedMax(ref peak, now);
            await Task.Delay(20);
            seen.Add(i);
            Interlocked.Decrement(ref running);
        }, 2);

        Assert.Equal([2, 3, 4, 5, 6, 7, 8], seen.Order());
        // The recorded peak shows the parallelism limit was never exceeded.
        Assert.InRange(peak, 1, 2);

        // An empty range never invokes the body, so the throwing lambda is never reached.
        await AsyncParallel.ForAsync(5, 5, _ => throw new InvalidOperationException());
    }

    private static void InterlockedMax(ref int target, int value)
    {
        int current;
        // Compare-and-swap loop that retries while the value is still larger and another thread
        // changed target between the read and the exchange.
        while (value > (current = Volatile.Read(ref target)) && Interlocked.CompareExchange(ref target, value, current) != current) { }
    }
}

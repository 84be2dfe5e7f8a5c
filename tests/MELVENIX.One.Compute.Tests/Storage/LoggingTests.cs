/*
 * Checks the logging helpers: the file logger's output to file and console, the level filter
 * wrapped around another logger, and the timestamp and prefix format. Each test changes the
 * process-wide console writers or static LogHelper settings and restores them in finally. The
 * class joins the "Environment" collection so those changes never overlap other tests.
 */
using System.Diagnostics;
using MELVENIX.One.Compute.Core.ServiceContracts;
using MELVENIX.One.Compute.StorageLibrary.Logging;
using NSubstitute;
using Xunit;

namespace MELVENIX.One.Compute.Tests.Storage;

[Collection("Environment")]
public class LoggingTests
{
    [Fact]
    public async Task FileLoggerWritesEachLevelToFileAndConsole()
    {
        var file = Path.Combine(Path.GetTempPath(), "oc-log-" + Guid.NewGuid() + ".txt");
        TextWriter savedOut = Console.Out, savedError = Console.Error;
        var output = new StringWriter();
        var error = new StringWriter();
        try
        {
            Console.SetOut(output);
            Console.SetError(error);
            // Twenty lines of earlier content, which the assertions below show the logger replaces
            // rather than appends to: a leftover line has no "src:\t" and would break the split.
            File.WriteAllLines(file, Enumerable.Repeat(new string('o', 80), 20));
            using (var logger = new FileLogger(file))
            {
                logger.LogError("src", "e1");
                logger.LogWarning("src", "w1");
                logger.LogInformation("src", "i1");
                await logger.LogErrorAsync("src", "e2");
                await logger.LogWarningAsync("src", "w2");
                await logger.LogInformationAsync("src", "i2");
                // Disposing inside the using block means Dispose runs twice; the entry logged
                // after it reaches the console but not the file.
                logger.Dispose();
                logger.LogInformation("src", "after");
            }

            var lines = File.ReadAllLines(file);
            string[] expected = ["ERROR - e1", "WARNING - w1", "INFO - i1", "ERROR - e2", "WARNING - w2", "INFO - i2"];
            // After the source prefix, each line ends with "LEVEL - message".
            Assert.Equal(expected, lines.Select(l => l.Split("src:\t")[1]));
            Assert.All(lines, l => Assert.Contains(l, output.ToString()));
            Assert.Contains("src:\tINFO - after", output.ToString());
            // Only the two error entries also go to the error stream, each as its file line.
            Assert.Equal([lines[0], lines[3]], error.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }
        finally
        {
            Console.SetOut(savedOut);
            Console.SetError(savedError);
            File.Delete(file);
        }
    }

    [Fact]
    public async Task FilteredLoggerPassesOnlyLevelsUpToMaxLogLevel()
    {
        var saved = LogHelper.MaxLogLevel;
        // The substitute also implements IDisposable, so the filter's dispose can be observed.
        var inner = Substitute.For<ILogger, IDisposable>();
        try
        {
            // With the maximum at Warning, errors and warnings pass and information is dropped,
            // for sync and async calls alike.
            LogHelper.MaxLogLevel = TraceLevel.Warning;
            using (var logger = new FilteredLogger(inner))
            {
                logger.LogError("s", "e");
                logger.LogWarning("s", "w");
                logger.LogInformation("s", "i");
                await logger.LogErrorAsync("s", "e");
                await logger.LogWarningAsync("s", "w");
                await logger.LogInformationAsync("s", "i");
            }

            inner.Received(1).LogError("s", "e");
            inner.Received(1).LogWarning("s", "w");
            await inner.Received(1).LogErrorAsync("s", "e");
            await inner.Received(1).LogWarningAsync("s", "w");
            inner.DidNotReceiveWithAnyArgs().LogInformation(default!, default!);
            await inner.DidNotReceiveWithAnyArgs().LogInformationAsync(default!, default!);
            ((IDisposable)inner).Received(1).Dispose();
            // A null inner logger is refused at construction.
            Assert.Throws<ArgumentNullException>(() => new FilteredLogger(null!));
        }
        finally
        {
            LogHelper.MaxLogLevel = saved;
        }
    }

    [Fact]
    public void TimestampsInUtcCarryGmtAndLocalFollowsLocalZone()
    {
        var saved = LogHelper.GiveTimeStampsInLocalTimeZone;
        // Compares the stamp's HH:mm:ss with the current time of day, allowing about two seconds,
        // and the remainder handles the wrap at midnight. For example, stamp 23:59:59 and now
        // 00:00:00.5 differ by 86398.5 seconds, which leaves 0.5.
        static void AssertNear(DateTime now, string stamp) =>
            Assert.InRange(Math.Abs((TimeSpan.Parse(stamp[..8]) - now.TimeOfDay).TotalSeconds % 86398), 0, 2);
        try
        {
            LogHelper.GiveTimeStampsInLocalTimeZone = false;
            var utc = LogHelper.GetTimestamp();
            Assert.Matches(@"^\d\d:\d\d:\d\d GMT$", utc);
            AssertNear(DateTime.UtcNow, utc);
            // Only hh:mm is compared, so a second ticking over between the two calls does not fail
            // the check.
            Assert.StartsWith(utc[..5], LogHelper.GetLogPrefix("src"));
            Assert.EndsWith("\tsrc:\t", LogHelper.GetLogPrefix("src"));

            LogHelper.GiveTimeStampsInLocalTimeZone = true;
            var local = LogHelper.GetTimestamp();
            // Local stamps drop the GMT suffix, unless the local zone is UTC itself.
            Assert.Matches(TimeZoneInfo.Local.Equals(TimeZoneInfo.Utc) ? @"^\d\d:\d\d:\d\d GMT$" : @"^\d\d:\d\d:\d\d$", local);
            AssertNear(DateTime.Now, local);
        }
        finally
        {
            LogHelper.GiveTimeStampsInLocalTimeZone = saved;
        }
    }
}

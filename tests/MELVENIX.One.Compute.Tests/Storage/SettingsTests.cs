/*
 * Tests that move settings objects to and from command-line arguments and environment variables,
 * and that storage connection string resolvers prefer a given string over an environment variable.
 * Tests that change process-wide variables share the "Environment" collection, and WithEnvironment
 * clears the needed variables first and restores them afterwards so each test starts from a known
 * state.
 */
using System.Reflection;
using MELVENIX.One.Compute.Core.Settings;
using MELVENIX.One.Compute.StorageLibrary.ConnectionResolver;
using MELVENIX.One.Compute.StorageLibrary.Settings;
using Xunit;

namespace MELVENIX.One.Compute.Tests.Storage;

[Collection("Environment")]
public class SettingsTests
{
    /// <summary>
    /// Names of the marked settings properties, used as the environment variables to clear; the
    /// environment test reads and writes variables by these property names.
    /// </summary>
    private static readonly string[] SettingNames = typeof(FlowModelWorkerSettings).GetProperties()
        .Where(p => p.GetCustomAttribute<ApplicationSettingAttribute>() != null).Select(p => p.Name).ToArray();

    /// <summary>
    /// Snapshots each variable (null when unset), clears it, runs the action, and in finally
    /// restores every value even if the action throws.
    /// </summary>
    private static void WithEnvironment(string[] names, Action action)
    {
        var saved = names.ToDictionary(n => n, Environment.GetEnvironmentVariable);
        try
        {
            foreach (var name in names)
                Environment.SetEnvironmentVariable(name, null);
            action();
        }
        finally
        {
            foreach (var pair in saved)
                Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        }
    }

    [Fact]
    public void FromCommandLineReadsStringsIntsBoolsAndQuotes()
    {
        // Covers "/Name=value", "-Name" with the value as the next token, a bare "--Flag" read as
        // true, and "/Name:" with a quoted value whose quotes are removed.
        string[] args = ["/JobId=job1", "-BatchNumber", "7", "--LaunchDebugger", "/Application:\"my app\""];

        var settings = SettingsHelper.FromCommandLine<FlowModelWorkerSettings>(args);

        Assert.Equal("job1", settings.JobId);
        Assert.Equal(7, settings.BatchNumber);
        Assert.True(settings.LaunchDebugger);
        Assert.Equal("my app", settings.Application);
        // Settings absent from the arguments keep their defaults: 3 for MaxLogLevel, null for
        // UserId.
        Assert.Equal(3, settings.MaxLogLevel);
        Assert.Null(settings.UserId);
        Assert.Same(args, settings.CommandLineArguments);
        // A value that cannot be parsed as the property's type throws FormatException rather than
        // being skipped.
        Assert.Throws<FormatException>(() => SettingsHelper.FromCommandLine<FlowModelWorkerSettings>(["/BatchNumber=abc"]));
    }

    [Fact]
    public void ToCommandLineQuotesOnlyWhenNeededOrAsked()
    {
        var settings = new FlowModelWorkerSettings { JobId = "j1", Application = "my \"app\"", BatchNumber = 3 };

        var line = SettingsHelper.ToCommandLine(settings);
        var escaped = SettingsHelper.ToCommandLine(settings, escapeValues: true);

        Assert.Contains(" /JobId=j1 ", line);
        // A value with spaces or quotes is wrapped in quotes with inner quotes backslash-escaped;
        // plain values stay bare unless escapeValues is set.
        Assert.Contains(" /Application=\"my \\\"app\\\"\"", line);
        Assert.Contains(" /BatchNumber=3 ", line);
        Assert.Contains(" /LaunchDebugger=False ", line);
        // A null setting is left out, and CommandLineArguments is never written.
        Assert.DoesNotContain("UserId", line);
        Assert.DoesNotContain("CommandLineArguments", line);
        Assert.Contains(" /JobId=\"j1\" ", escaped);
    }

    /// <summary>
    /// A setting whose attribute gives its own name, "solver-rate", checks that a double survives
    /// both round trips.
    /// </summary>
    private class RateSettings
    {
        [ApplicationSetting("solver-rate")]
        public double Rate { get; set; }
    }

    [Fact]
    public void SettingsArrayAndCommandLineRoundTripThroughFromCommandLine()
    {
        var settings = new FlowModelWorkerSettings { JobId = "j1", Application = "my app", BatchNumber = 5, LaunchDebugger = true, MaxLogLevel = 1 };

        var array = SettingsHelper.ToSettingsArray(settings);
        var back = SettingsHelper.FromCommandLine<FlowModelWorkerSettings>(array);

        // Array elements are separate arguments, so a value with a space needs no quotes.
        Assert.Contains("/Application=my app", array);
        Assert.Equal(("j1", "my app", 5, true, 1), (back.JobId, back.Application, back.BatchNumber, back.LaunchDebugger, back.MaxLogLevel));
        var rate = new RateSettings { Rate = 2.5 };
        Assert.Equal(2.5, SettingsHelper.FromCommandLine<RateSettings>(SettingsHelper.ToSettingsArray(rate)).Rate);
        // Splitting on spaces works here only because the written value has no spaces.
        Assert.Equal(2.5, SettingsHelper.FromCommandLine<RateSettings>(SettingsHelper.ToCommandLine(rate).Split(' ', StringSplitOptions.RemoveEmptyEntries)).Rate);
    }

    [Fact]
    public void EnvironmentRoundTripKeepsUnsetVariablesAndRejectsBadNumbers() => WithEnvironment(SettingNames, () =>
    {
        // UserId is null in the settings written next, so ToEnvironment leaves this variable alone
        // and reading back still finds "kept".
        Environment.SetEnvironmentVariable("UserId", "kept");
        SettingsHelper.ToEnvironment(new FlowModelWorkerSettings { JobId = "j2", BatchNumber = 9, LaunchDebugger = true });

        var back = SettingsHelper.FromEnvironment<FlowModelWorkerSettings>();

        Assert.Equal(("j2", "kept", 9, true), (back.JobId, back.UserId, back.BatchNumber, back.LaunchDebugger));
        Environment.SetEnvironmentVariable("BatchNumber", "abc");
        Assert.Throws<FormatException>(() => SettingsHelper.FromEnvironment<FlowModelWorkerSettings>());
    });

    [Theory]
    [InlineData("OneComputeStorageConnectionString", false)]
    [InlineData("GlobalStorageConnectionString", true)]
    public void ResolversPreferGivenStringThenReadVariable(string variable, bool global) => WithEnvironment([variable], () =>
    {
        // Builds either resolver from an optional string; null means the environment variable is
        // used.
        IStorageConnectionStringResolver Create(string? s) => global ? new GlobalStorageConnectionStringResolver(s) : new StorageConnectionStringResolver(s);
        var fromVariable = Create(null);

        Assert.Null(fromVariable.ResolveStorageConnectionString());
        Environment.SetEnvironmentVariable(variable, "UseDevelopmentStorage=true");
        Assert.Equal("given", Create("given").ResolveStorageConnectionString());
        // The resolver was created while the variable was unset, yet it now returns the value, so
        // the variable is read at resolve time, not when the resolver is built.
        Assert.Equal("UseDevelopmentStorage=true", fromVariable.ResolveStorageConnectionString());
    });
}

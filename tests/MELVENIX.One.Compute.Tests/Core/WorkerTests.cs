/*
 * Runs a small worker that doubles a number through the worker base class. The tests check that
 * the base class unpacks the work unit's input, passes back the processing result, and logs and
 * rethrows when the input is of the wrong type or processing fails. A subclass supplies its own
 * JSON serializer to show that the input survives a serialize-and-deserialize round trip of the
 * work unit.
 */
using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.Serialization;
using MELVENIX.One.Compute.Core.ServiceContracts;
using MELVENIX.One.Compute.Core.Worker;
using Newtonsoft.Json;
using NSubstitute;
using Xunit;

namespace MELVENIX.One.Compute.Tests.Core;

public class Numbers
{
    public int Value { get; set; }
}

public class DoublingWorker : WorkerBase<Numbers, Numbers>
{
    protected override Task<Numbers> ProcessAsync(IWorkerExecutionStatusNotificationService service, Numbers input, IEnumerable<IResult> dependencyResult)
    {
        // Negative input throws, so the tests can see how the base class handles a processing
        // error.
        if (input.Value < 0) throw new InvalidOperationException("negative");
        return Task.FromResult(new Numbers { Value = input.Value * 2 });
    }
}

public class PlainJsonDoublingWorker : DoublingWorker, ISerializationContext
{
    /// <summary>
    /// Returns itself as the serialization context, which makes GetJsonSerializer the source of the
    /// serializer.
    /// </summary>
    protected override ISerializationContext GetSerializationContext() => this;

    public JsonSerializer GetJsonSerializer() => new();
}

public class WorkerTests
{
    [Fact]
    public async Task WorkerProcessesUnitInputAndReturnsOutput()
    {
        var unit = new WorkUnit { Input = new DataContainer(new Numbers { Value = 21 }) };
        // DoublingWorker never touches the status service, so null is passed for it.
        var output = await new DoublingWorker().ExecuteAsync(null!, unit, []);
        Assert.Equal(42, Assert.IsType<Numbers>(output).Value);
    }

    [Fact]
    public async Task InputWrittenByTheWorkersSerializerIsReadBackAfterAJsonRoundTrip()
    {
        var worker = new PlainJsonDoublingWorker();
        // The container is built with the worker as its serialization context, and the worker uses
        // that context again when reading the copy.
        var unit = new WorkUnit { Input = new DataContainer(new Numbers { Value = 21 }, worker) };
        var copy = JsonConvert.DeserializeObject<WorkUnit>(JsonConvert.SerializeObject(unit))!;
        Assert.Equal(42, Assert.IsType<Numbers>(await worker.ExecuteAsync(null!, copy, [])).Value);
    }

    /// <summary>
    /// Covers a missing container, a container holding a string, and a container holding null.
    /// </summary>
    public static TheoryData<DataContainer?> WrongInputs => new() { null, new DataContainer("text"), new DataContainer(null) };

    [Theory]
    [MemberData(nameof(WrongInputs))]
    public async Task UnitWithoutInputOfTheTypeThrowsAndLogs(DataContainer? input)
    {
        var logger = Substitute.For<ILogger>();
        var worker = new DoublingWorker { Logger = logger };
        var error = await Assert.ThrowsAsync<ArgumentException>(() => worker.ExecuteAsync(null!, new WorkUnit { Input = input }, []));
        Assert.Equal("workUnit", error.ParamName);
        // One error entry is logged under the worker's full type name, and its message names the
        // expected input type.
        await logger.Received(1).LogErrorAsync(typeof(DoublingWorker).FullName!, Arg.Is<string>(m => m.Contains(nameof(Numbers))));
    }

    [Fact]
    public async Task ExceptionInProcessReachesCallerAndIsLogged()
    {
        var logger = Substitute.For<ILogger>();
        var unit = new WorkUnit { Input = new DataContainer(new Numbers { Value = -1 }) };
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new DoublingWorker { Logger = logger }.ExecuteAsync(null!, unit, []));
        Assert.Equal("negative", error.Message);
        // The exception reaches the caller unchanged, and its message is also logged once.
        await logger.Received(1).LogErrorAsync(Arg.Any<string>(), Arg.Is<string>(m => m.Contains("negative")));
    }
}

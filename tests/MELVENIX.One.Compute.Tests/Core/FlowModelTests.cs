/*
 * Covers the flow model. The tests show how assigning Job.Work pushes the job id and parent ids
 * down a tree of work items and resolves dependency ids, how composite items split weight among
 * their children, and how FlowGraph treats unknown and duplicate ids. They also check that
 * DataContainer, PropertiesContent and the prefix serialization binder survive JSON round trips. A
 * graph read back from JSON resolves its dependencies only after a job takes it.
 */
using MELVENIX.One.Compute.Core.Extensions;
using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.Serialization;
using Newtonsoft.Json;
using Xunit;

namespace MELVENIX.One.Compute.Tests.Core;

/// <summary>
/// A minimal CompositeWork subclass, used to show that the tree walks handle subclasses; it passes
/// true to the base constructor along with its items.
/// </summary>
public class Batch : CompositeWork
{
    public Batch(params WorkItem[] items) : base(true, items) { }
}

public class FlowModelTests
{
    [Fact]
    public void JobJoinsItsFlowGraph()
    {
        var first = new WorkUnit { Id = "a" };
        var second = new WorkUnit { Id = "b", Dependencies = ["a"] };
        var graph = new FlowGraph { Id = "g", WorkItems = [first, second] };
        var job = new Job { JobId = "job1", Work = graph };

        // Assigning Work stamps the job id on the graph and on every unit, and each unit's parent
        // becomes the graph id.
        Assert.All(new WorkItem[] { graph, first, second }, w => Assert.Equal(job.JobId, w.JobId));
        Assert.Equal("g", second.ParentId);
        Assert.Same(first, second.GetDependencies().Single());
        Assert.Same(first, graph.GetInitialWorkUnits().Single());
        // "a" has no dependencies, so it is the only initial unit, and "b" is its only dependent.
        Assert.Same(second, graph.GetDependents(first).Single());
    }

    [Fact]
    public void JobJoinsCompositeSubclassAndWeighsItsItems()
    {
        var leaves = Enumerable.Range(0, 5).Select(i => new WorkUnit { Id = "leaf" + i }).ToArray();
        var inner = new Batch(leaves) { Id = "inner" };
        var root = new Batch(inner, new WorkUnit(), new WorkUnit(), new WorkUnit()) { Id = "root" };
        var job = new Job { Work = root };
        // Renaming the job after assignment still reaches the leaves two levels down.
        job.JobId = "renamed";

        Assert.All(leaves, l => Assert.Equal(("renamed", "inner"), (l.JobId, l.ParentId)));
        Assert.Same(inner, leaves[2].GetParent());
        // The root has four children, each weighing 1/4. Inner splits its share over five leaves,
        // so one leaf weighs 0.25 × 0.2 = 0.05.
        Assert.Equal(0.05, leaves[2].GetRelativeWeight(root), 10);
        Assert.Equal(0.25, inner.GetRelativeWeight(root), 10);
        // Ancestors run from the given root down to the item's direct parent.
        Assert.Equal(new CompositeWork[] { root, inner }, leaves[2].GetAncestors(root));
    }

    [Fact]
    public void ItemOutsideRootHasNoAncestorsAndFullWeight()
    {
        var root = new Batch(new WorkUnit());
        var stranger = new WorkUnit();
        Assert.Empty(stranger.GetAncestors(root));
        // An item that is not under the root gets full weight, and so does the root itself.
        Assert.Equal(1.0, stranger.GetRelativeWeight(root));
        Assert.Equal(1.0, root.GetRelativeWeight(root));
    }

    [Fact]
    public void DependenciesOutsideGraphThrowUnlessThereAreNone()
    {
        // A unit with dependency ids but no graph throws; an empty or unset list is accepted.
        Assert.Throws<InvalidOperationException>(() => new WorkUnit { Dependencies = ["x"] }.GetDependencies());
        Assert.Empty(new WorkUnit { Dependencies = [] }.GetDependencies());
        Assert.Empty(new WorkUnit().GetDependencies());
    }

    [Fact]
    public void GraphDropsUnknownDependenciesAndRejectsDuplicateIds()
    {
        var a = new WorkUnit { Id = "a" };
        var b = new WorkUnit { Id = "b", Dependencies = ["a", "missing"] };
        var c = new WorkUnit { Id = "c", Dependencies = ["a"] };
        var d = new WorkUnit { Id = "d", Dependencies = ["missing"] };
        var graph = new FlowGraph(a, b, c, d);

        // Ids that are not in the graph are dropped, so "b" depends only on "a".
        Assert.Same(a, b.GetDependencies().Single());
        Assert.Equal(new[] { b, c }, graph.GetDependents(a));
        Assert.Null(graph.GetWorkUnit("missing"));
        // "d" depends only on a missing id, so it counts as initial alongside "a".
        Assert.Equal(new[] { a, d }, graph.GetInitialWorkUnits());
        Assert.Empty(new FlowGraph().GetInitialWorkUnits());
        // Two units with the same id are refused.
        Assert.Throws<ArgumentException>(() => new FlowGraph(new WorkUnit { Id = "d" }, new WorkUnit { Id = "d" }));
    }

    [Fact]
    public void GraphReadBackFromJsonResolvesUnitsOnceJobTakesIt()
    {
        var graph = new FlowGraph { WorkItems = [new WorkUnit { Id = "a" }, new WorkUnit { Id = "b", Dependencies = ["a"] }] };
        var copy = JsonConvert.DeserializeObject<FlowGraph>(JsonConvert.SerializeObject(graph))!;
        // After deserializing, dependencies stay unresolved until a job takes the graph.
        Assert.Throws<InvalidOperationException>(() => copy.WorkItems[1].GetDependencies());

        _ = new Job { Work = copy };
        Assert.Equal("a", copy.WorkItems[1].GetDependencies().Single().Id);
    }

    [Fact]
    public void DataContainerGivesBackWrappedObjectAfterJsonRoundTrip()
    {
        var model = new DeploymentModel();
        model.AddApplicationPackage("app", "1.0");
        var container = new DataContainer(model);
        // The wrapped content records the full type name, written under the namespace prefix that
        // the binder tested below maps.
        Assert.Contains("OBBEBEX.One.Compute.Core.FlowModel.DeploymentModel", container.Content.ToString());

        var copy = JsonConvert.DeserializeObject<DataContainer>(JsonConvert.SerializeObject(container))!;
        var read = copy.Get<DeploymentModel>();
        Assert.Equal(1, copy.Version);
        Assert.Equal(("app", "1.0"), read!.GetApplications<PackagedApplicationReference>().Select(p => (p.ApplicationPackageId, p.Version)).Single());
        // Asking for a different type, or wrapping null, gives null.
        Assert.Null(copy.Get<Job>());
        Assert.Null(new DataContainer(null).Get<DeploymentModel>());
        // A plain generic list also round-trips.
        var list = JsonConvert.DeserializeObject<DataContainer>(JsonConvert.SerializeObject(new DataContainer(new List<double> { 1.5 })))!;
        Assert.Equal([1.5], list.Get<List<double>>()!);
    }

    [Fact]
    public void PropertiesSurvivePropertiesContent()
    {
        var unit = new WorkUnit { ["colour"] = "blue" };
        unit.Properties.Add("size", "3");
        var copy = new WorkUnit { PropertiesContent = unit.PropertiesContent };

        Assert.Equal("blue", copy["colour"]);
        // Names come back in the order they were added, whether through the indexer or
        // Properties.Add; a missing name reads as null.
        Assert.Equal(["colour", "size"], copy.Properties.Select(p => p.Name));
        Assert.Null(copy["absent"]);
    }

    [Fact]
    public void DeploymentModelListsApplicationsByKind()
    {
        var model = new DeploymentModel();
        model.AddApplicationPackage("a");
        model.AddApplicationPackage("b", "2");
        Assert.Equal(["a", "b"], model.GetApplications<PackagedApplicationReference>().Select(p => p.ApplicationPackageId));
        // A package added without a version has a null Version, and a null Applications list gives
        // an empty result.
        Assert.Null(model.GetApplications<PackagedApplicationReference>().First().Version);
        Assert.Empty(new DeploymentModel { Applications = null }.GetApplications<ApplicationReference>());
    }

    [Fact]
    public void PrefixBinderSwapsPrefixBothWays()
    {
        var binder = new MelvenixPrefixJsonSerializationBinder();
        // The prefix is replaced inside generic type arguments as well.
        binder.BindToName(typeof(List<WorkUnit>), out var assembly, out var name);
        Assert.Contains("OBBEBEX.One.Compute.Core.FlowModel.WorkUnit", name);
        Assert.DoesNotContain("MELVENIX", name);

        binder.BindToName(typeof(WorkUnit), out assembly, out name);
        Assert.Equal(("OBBEBEX.One.Compute.Core", "OBBEBEX.One.Compute.Core.FlowModel.WorkUnit"), (assembly, name));
        // BindToType maps the replaced names back to the real type, and an unknown type name
        // throws.
        Assert.Equal(typeof(WorkUnit), binder.BindToType(assembly, name));
        Assert.Throws<InvalidOperationException>(() => binder.BindToType(assembly, "OBBEBEX.One.Compute.Core.Nothing"));
    }
}

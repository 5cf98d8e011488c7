using DotPM.Core.Graph;

namespace DotPM.Tests;

public class GraphTests
{
    private static PackageCandidate Candidate(string version, bool yanked = false, params (string Name, string Requirement)[] deps)
        => new(version, deps.ToDictionary(d => d.Name, d => d.Requirement), "sha-" + version, yanked);

    private static Task<InstallPlan> Plan(Dictionary<string, PackageCandidate[]> registry, params (string Name, string Requirement)[] deps)
        => InstallPlanBuilder.BuildAsync(deps.ToDictionary(d => d.Name, d => d.Requirement),
            name => Task.FromResult<IReadOnlyList<PackageCandidate>>(registry.GetValueOrDefault(name)!));

    [Fact]
    public async Task InstallPlan_PicksHighestNonYankedMatch()
    {
        var plan = await Plan(new() { ["a"] = [Candidate("1.9.0"), Candidate("1.10.0"), Candidate("1.11.0", yanked: true), Candidate("2.0.0"), Candidate("bogus")] },
            ("a", "^1.0"));

        Assert.Empty(plan.Errors);
        Assert.Equal(new ResolvedPackage("1.10.0", "sha-1.10.0"), plan.Packages["a"]);
    }

    [Fact]
    public async Task InstallPlan_MeetsEveryRequirementOnAName()
    {
        var registry = new Dictionary<string, PackageCandidate[]>
        {
            ["a"] = [Candidate("1.2.0"), Candidate("1.5.0")],
            ["b"] = [Candidate("1.0.0", deps: ("a", "<=1.3.0"))],
        };

        var plan = await Plan(registry, ("a", "^1.0"), ("b", "^1.0"));

        Assert.Empty(plan.Errors);
        Assert.Equal("1.2.0", plan.Packages["a"].Version);
    }

    [Fact]
    public async Task InstallPlan_ReportsEachFailure_AndDropsAPickThatLaterFails()
    {
        var registry = new Dictionary<string, PackageCandidate[]>
        {
            ["a"] = [Candidate("1.2.0")],
            ["b"] = [Candidate("1.0.0", deps: ("a", ">=2.0.0"))],
            ["c"] = [Candidate("1.0.0")],
        };

        var plan = await Plan(registry, ("a", "^1.0"), ("b", "^1.0"), ("ghost", "*"), ("c", "not-a-version"));

        Assert.Equal(["b"], plan.Packages.Keys);
        Assert.Equal(
            ["Package 'ghost' was not found on the registry.",
             "Requirement 'not-a-version' for package 'c' is not a valid version requirement.",
             "No version of 'a' satisfies ^1.0, >=2.0.0."],
            plan.Errors);
    }

    [Fact]
    public async Task InstallPlan_EndsOnACycle()
    {
        var registry = new Dictionary<string, PackageCandidate[]>
        {
            ["a"] = [Candidate("1.0.0", deps: ("b", "^1.0"))],
            ["b"] = [Candidate("1.0.0", deps: ("a", "^1.0"))],
        };

        var plan = await Plan(registry, ("a", "^1.0"));

        Assert.Empty(plan.Errors);
        Assert.Equal(["a", "b"], plan.Packages.Keys.Order());
    }

    private static Func<string, IReadOnlyList<PackageVersionDependencies>> Versions(Dictionary<string, PackageVersionDependencies[]> registry)
        => name => registry.GetValueOrDefault(name) ?? [];

    private static PackageVersionDependencies Version(string version, params (string Name, string Requirement)[] deps)
        => new(version, deps.ToDictionary(d => d.Name, d => d.Requirement));

    [Fact]
    public void Graph_MarksUnresolvedEdges()
    {
        var graph = DependencyGraphBuilder.Build("root", "1.0.0",
            new Dictionary<string, string> { ["a"] = "^1.0", ["b"] = "^9.0", ["c"] = "bad" },
            Versions(new() { ["a"] = [Version("1.0.0"), Version("1.4.0")], ["b"] = [Version("1.0.0")] }));

        Assert.Equal(["1.4.0", null, null], graph.Edges.Select(e => e.ResolvedVersion));
        Assert.Equal(["root@1.0.0", "a@1.4.0", "b@?", "c@?"], graph.Nodes.Select(n => $"{n.Name}@{n.Version}"));
        Assert.Equal([false, false, true, true], graph.Nodes.Select(n => n.Unresolved));
    }

    [Fact]
    public void Graph_ExpandsADiamondOnce()
    {
        var graph = DependencyGraphBuilder.Build("root", "1.0.0",
            new Dictionary<string, string> { ["a"] = "^1.0", ["b"] = "^1.0" },
            Versions(new()
            {
                ["a"] = [Version("1.0.0", ("c", "^1.0"))],
                ["b"] = [Version("1.0.0", ("c", "^1.0"))],
                ["c"] = [Version("1.0.0", ("d", "^1.0"))],
                ["d"] = [Version("1.0.0")],
            }));

        Assert.Equal(5, graph.Nodes.Count);
        Assert.Equal(["root>a", "a>c", "c>d", "root>b", "b>c"], graph.Edges.Select(e => $"{e.From}>{e.To}"));
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using DotPM.Core.Api;
using DotPM.Core.Versioning;

namespace DotPM.Core.Graph;

/// <summary>
/// One published version of a package along with its dependency requirements. The <paramref name="Dependencies"/> map is
/// requirement strings keyed by name.
/// </summary>
public sealed record PackageVersionDependencies(string Version, IReadOnlyDictionary<string, string> Dependencies);

/// <summary>
/// Builds a <see cref="DependencyGraph"/> for a registry package by walking its transitive dependencies (the resolved
/// versions each edge points at). Cycles are tolerated: a node is expanded at most once.
/// </summary>
public static class DependencyGraphBuilder
{
    /// <summary>
    /// <paramref name="versionsLookup"/> returns every version of a package name (or an empty list when it isn't on the
    /// registry). Edges whose requirement matches no published version are marked <see cref="DependencyGraphNode.Unresolved"/>.
    /// </summary>
    public static DependencyGraph Build(string rootName, string rootVersion,
        IReadOnlyDictionary<string, string> rootDependencies,
        Func<string, IReadOnlyList<PackageVersionDependencies>> versionsLookup)
    {
        // Keyed by "name@version", so two resolved versions of one package become two separate
        // nodes.
        Dictionary<string, DependencyGraphNode> nodes = new Dictionary<string, DependencyGraphNode>();
        List<DependencyGraphEdge> edges = new List<DependencyGraphEdge>();
        // Records node keys already expanded; a cycle or a diamond reaches a key again and stops
        // here instead of recursing forever.
        HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);

        void Walk(string name, string version, IReadOnlyDictionary<string, string> dependencies)
        {
            foreach ((string depName, string depRequirement) in dependencies)
            {
                PackageVersionDependencies? target = ResolveBestMatch(depName, depRequirement, versionsLookup);
                string? resolvedVersion = target?.Version;
                edges.Add(new DependencyGraphEdge
                {
                    From = name, FromVersion = version, To = depName, Requirement = depRequirement,
                    ResolvedVersion = resolvedVersion
                });

                // Every unresolved edge to the same name shares one "name@unresolved" node,
                // whatever requirement failed.
                string depKey = NodeKey(depName, resolvedVersion ?? "unresolved");
                nodes.TryAdd(depKey, new DependencyGraphNode
                {
                    Name = depName, Version = resolvedVersion ?? "?", Unresolved = resolvedVersion is null
                });

                // Only resolved nodes are expanded, and only the first time their key is seen;
                // edges are still added on every visit, so the edge list can hold duplicates.
                if (resolvedVersion is not null && visited.Add(depKey))
                    Walk(depName, resolvedVersion, target!.Dependencies);
            }
        }

        string rootKey = NodeKey(rootName, rootVersion);
        // Indexer rather than TryAdd, so the root node always carries the given version, with
        // Unresolved false.
        nodes[rootKey] = new DependencyGraphNode { Name = rootName, Version = rootVersion };
        // Marks the root as visited before walking, so a dependency that resolves back to the root
        // version is not expanded a second time.
        visited.Add(rootKey);
        Walk(rootName, rootVersion, rootDependencies);

        return new DependencyGraph { Nodes = [.. nodes.Values], Edges = edges };
    }

    // Highest published version satisfying the requirement; null if the requirement isn't a valid range or nothing matches.
    private static PackageVersionDependencies? ResolveBestMatch(string packageName, string requirementText,
        Func<string, IReadOnlyList<PackageVersionDependencies>> versionsLookup)
    {
        VersionRequirement requirement;
        // A malformed requirement is treated like one that has no match: the edge is drawn as
        // unresolved, with no error raised.
        try { requirement = VersionRequirement.Parse(requirementText); }
        catch (FormatException) { return null; }

        // Yanked status is not in this shape, so yanked versions can still be picked here, unlike
        // in the installer. Versions that do not parse as SemVer are skipped before sorting, so
        // the SemVer.Parse in the sort never sees them.
        return versionsLookup(packageName)
            .Where(v => SemVer.TryParse(v.Version, out var parsed) && requirement.Satisfies(parsed))
            .OrderByDescending(v => SemVer.Parse(v.Version))
            .FirstOrDefault();
    }

    private static string NodeKey(string name, string version) => name + "@" + version;
}

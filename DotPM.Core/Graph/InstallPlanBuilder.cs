using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DotPM.Core.Versioning;

namespace DotPM.Core.Graph;

/// <summary>
/// One published version of a package as seen by the installer's BFS resolver. Yanked candidates are excluded from
/// "best match" selection.
/// </summary>
public sealed record PackageCandidate(
    string Version,
    IReadOnlyDictionary<string, string> Dependencies,
    string Sha256,
    bool Yanked);

/// <summary>The concrete version the installer picked for a package, with the SHA-256 to download it by.</summary>
public sealed record ResolvedPackage(string Version, string Sha256);

/// <summary>
/// Result of resolving a project's top-level dependencies + their transitive deps. <see cref="Errors"/> is non-empty when
/// some node couldn't be resolved (unknown package, bad requirement, no satisfying version). The installer still surfaces
/// the partial set; callers can decide whether to install partially or abort.
/// </summary>
public sealed record InstallPlan(
    IReadOnlyDictionary<string, ResolvedPackage> Packages,
    IReadOnlyList<string> Errors);

/// <summary>
/// Resolves a project's dependency tree into concrete (name → version, sha256) pairs: top-level deps first
/// (highest satisfying version), then BFS-expand each chosen version's transitive deps. The async lookup hides whether
/// versions come from the network, a fixture or a cache.
/// </summary>
public static class InstallPlanBuilder
{
    /// <param name="dependencies">name → requirement string as declared in the user's manifest</param>
    /// <param name="versionsLookup">returns every known version for a package name; null when the name is unknown</param>
    public static async Task<InstallPlan> BuildAsync(
        IReadOnlyDictionary<string, string> dependencies,
        Func<string, Task<IReadOnlyList<PackageCandidate>>> versionsLookup,
        CancellationToken ct = default)
    {
        Dictionary<string, ResolvedPackage> resolved = new(StringComparer.Ordinal);
        Dictionary<string, string> expanded = new(StringComparer.Ordinal); // name → version whose deps are already walked
        // Accumulates every distinct requirement seen for a name; a pick must satisfy all of them
        // together, not just the edge that triggered it.
        Dictionary<string, HashSet<string>> requirements = new(StringComparer.Ordinal);
        List<string> errors = new();
        // Once a name fails it stays failed for the rest of the run; later edges to it add no more
        // errors and cause no further lookups.
        HashSet<string> failed = new(StringComparer.Ordinal); // names whose resolution failed; skip-walk to avoid cascades
        Queue<(string Name, string Requirement)> queue = new();

        foreach ((string k, string v) in dependencies) queue.Enqueue((k, v));

        while (queue.TryDequeue(out (string name, string requirement) edge))
        {
            ct.ThrowIfCancellationRequested();
            if (!requirements.TryGetValue(edge.name, out HashSet<string>? reqs))
            {
                reqs = new HashSet<string>(StringComparer.Ordinal);
                requirements[edge.name] = reqs;
            }
            // Re-resolving only happens when a name gets a new requirement; a duplicate edge
            // changes nothing and is dropped. This check also ends the loop on dependency cycles.
            if (!reqs.Add(edge.requirement)) continue;
            // Runs after reqs.Add on purpose, so the failed name's requirement set keeps growing
            // while no further lookup is made.
            if (failed.Contains(edge.name)) continue;

            (PackageCandidate? best, string? err) = await TryResolveBestAsync(edge.name, reqs, versionsLookup, ct);
            if (best is null)
            {
                failed.Add(edge.name);
                errors.Add(err!);
                // A previous iteration may have already resolved this name at a non-yanked version (e.g. the very first
                // requirement was satisfiable but a follow-up tightened it to "no non-yanked match"). Dropping the entry makes
                // the install plan agree with the error list.
                resolved.Remove(edge.name);
                continue;
            }

            // Example: "^1.0" first picks 1.5.0 and walks its deps; a later "<1.3" moves the pick
            // to 1.2.0. Clearing the expanded mark lets 1.2.0's deps be queued. Deps already
            // queued for 1.5.0 stay in the plan.
            if (resolved.TryGetValue(edge.name, out ResolvedPackage? existing) && existing.Version != best.Version)
                expanded.Remove(edge.name); // version changed — force a re-walk of this node's transitive deps

            resolved[edge.name] = new ResolvedPackage(best.Version, best.Sha256);

            // Same version already walked: nothing to add, which also stops re-walking when an
            // extra requirement leaves the pick unchanged.
            if (expanded.TryGetValue(edge.name, out string? expandedVersion) && expandedVersion == best.Version) continue;
            expanded[edge.name] = best.Version;

            foreach ((string k, string v) in best.Dependencies) queue.Enqueue((k, v));
        }

        return new InstallPlan(resolved, errors);
    }

    private static async Task<(PackageCandidate? Best, string? Error)> TryResolveBestAsync(
        string name, IEnumerable<string> requirementTexts,
        Func<string, Task<IReadOnlyList<PackageCandidate>>> versionsLookup, CancellationToken ct)
    {
        List<VersionRequirement> requirements = new();
        foreach (string text in requirementTexts)
        {
            // Stops at the first requirement that does not parse, so the error names only that
            // text.
            try { requirements.Add(VersionRequirement.Parse(text)); }
            catch (FormatException) { return (null, $"Requirement '{text}' for package '{name}' is not a valid version requirement."); }
        }

        IReadOnlyList<PackageCandidate>? versions = await versionsLookup(name);
        // Null means an unknown package. An empty list is a known package with no versions, which
        // falls through to the "no version satisfies" error.
        if (versions is null) return (null, $"Package '{name}' was not found on the registry.");

        // Highest non-yanked SemVer that meets every requirement at once; unparsable version
        // strings are excluded before the sort parses them.
        PackageCandidate? best = versions
            .Where(v => !v.Yanked
                        && SemVer.TryParse(v.Version, out SemVer sv)
                        && requirements.All(req => req.Satisfies(sv)))
            .OrderByDescending(v => SemVer.Parse(v.Version))
            .FirstOrDefault();

        if (best is null)
        {
            string joined = string.Join(", ", requirements.Select(r => r.ToString()));
            return (null, $"No version of '{name}' satisfies {joined}.");
        }
        return (best, null);
    }
}

using System.Collections.Generic;

namespace DotPM.Core.Api;

/// <summary>A node in the dependency graph — a package that appears somewhere in the resolved closure.</summary>
public sealed class DependencyGraphNode
{
    public required string Name { get; init; }
    /// <summary>
    /// Holds "?" when Unresolved is true, so it is a placeholder and not a version to look up.
    /// </summary>
    public required string Version { get; init; }
    /// <summary>True when a dependency edge points at this node but no published version matched the requirement.</summary>
    public bool Unresolved { get; init; }
}

/// <summary>One edge in the dependency graph: <c>From (FromVersion) —Requirement→ To</c>; <c>ResolvedVersion</c> null when unresolved.</summary>
public sealed class DependencyGraphEdge
{
    public required string From { get; init; }
    public required string FromVersion { get; init; }
    public required string To { get; init; }
    public required string Requirement { get; init; }
    /// <summary>
    /// Null exactly when the requirement was invalid or matched no published version; the target
    /// node is then the shared unresolved one.
    /// </summary>
    public string? ResolvedVersion { get; init; }
}

/// <summary>The transitive dependency closure of a package.</summary>
public sealed class DependencyGraph
{
    /// <summary>
    /// A package can appear once per resolved version, plus one unresolved node, so names are not
    /// unique in this list.
    /// </summary>
    public required IReadOnlyList<DependencyGraphNode> Nodes { get; init; }
    /// <summary>
    /// Edges may repeat when the same package version is reached along several paths.
    /// </summary>
    public required IReadOnlyList<DependencyGraphEdge> Edges { get; init; }
}

/// <summary>Lightweight package row, as listed in search results.</summary>
public sealed class PackageSummary
{
    public required string Name { get; init; }
    public string? Description { get; init; }
    public required string LatestVersion { get; init; }
    public long TotalDownloads { get; init; }
    public required NodaTime.OffsetDateTime UpdatedAt { get; init; }
    public IReadOnlyList<string> Keywords { get; init; } = [];
}

/// <summary>One published version of a package, with the pieces the client needs to download and verify it.</summary>
public sealed class PackageVersionSummary
{
    public required string Version { get; init; }
    /// <summary>
    /// Sha256 is what the installer's ResolvedPackage carries forward to download and verify by.
    /// </summary>
    public required string ManifestToml { get; init; }
    public required string Sha256 { get; init; }
    public long Downloads { get; init; }
    public required NodaTime.OffsetDateTime PublishedAt { get; init; }
    /// <summary>
    /// Yanked versions are still listed here; the installer's resolver skips them when choosing a
    /// version.
    /// </summary>
    public bool Yanked { get; init; }
    public string? ReadmeContents { get; init; }
    /// <summary>Requirement strings keyed by dependency name.</summary>
    public IReadOnlyDictionary<string, string> Dependencies { get; init; } = new Dictionary<string, string>();
}

/// <summary>Aggregated view of a package across all its versions.</summary>
public sealed class PackageDetail
{
    public required string Name { get; init; }
    public string? Description { get; init; }
    public string? License { get; init; }
    /// <summary>Contents of the package's LICENSE file, when available.</summary>
    public string? LicenseContents { get; init; }
    public string? Repository { get; init; }
    public string? Homepage { get; init; }
    public string? MinDotCVersion { get; init; }
    public System.Guid OwnerId { get; init; }
    public string? OwnerLogin { get; init; }
    public string? OwnerAvatarUrl { get; init; }
    public bool IsHidden { get; init; }
    public required NodaTime.OffsetDateTime CreatedAt { get; init; }
    /// <summary>Contents of the package's README, when available.</summary>
    public string? ReadmeContents { get; init; }
    public string? SelectedVersion { get; init; }
    public IReadOnlyList<string> Authors { get; init; } = [];
    public IReadOnlyList<string> Keywords { get; init; } = [];
    /// <summary>Every published version.</summary>
    public IReadOnlyList<PackageVersionSummary> Versions { get; init; } = [];
}

/// <summary>Paginated search result.</summary>
public sealed class SearchResult
{
    public required string Query { get; init; }
    /// <summary>
    /// Count of all matches for Query; Packages holds only the current page, so Total can exceed
    /// its length.
    /// </summary>
    public required int Total { get; init; }
    public required IReadOnlyList<PackageSummary> Packages { get; init; }
}

/// <summary>Returned by a successful publish so the client can confirm what the server recorded.</summary>
public sealed class PublishResult
{
    public required string Name { get; init; }
    public required string Version { get; init; }
    public required NodaTime.OffsetDateTime PublishedAt { get; init; }
}

/// <summary>Error envelope returned with failed requests.</summary>
public sealed class ApiErrorResponse
{
    public required string Error { get; init; }
}

/// <summary>The account a token belongs to.</summary>
public sealed class AccountInfo
{
    public required string GitHubLogin { get; init; }
}

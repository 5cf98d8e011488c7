/*
 * Converts `dotpm.toml` text to and from a `PackageManifest`. `Parse` deserializes the text into a
 * `TomlTable` and requires a `[package]` table with non-empty `name` and `version`. It copies the
 * optional strings and string arrays through helpers that yield null or an empty list when a key
 * is missing or holds another type. `Serialize` builds the tables in reverse and writes only
 * fields that have content. It sorts dependencies by ordinal key and adds `[build]` only when that
 * table gets at least one entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tomlyn;
using Tomlyn.Model;

namespace DotPM.Core.Manifest;

/// <summary>In-memory form of a <c>dotpm.toml</c> manifest.</summary>
public sealed class PackageManifest
{
    /// <summary>
    /// `Parse` fills both through `RequireString`, so a parsed manifest never has them null or
    /// empty.
    /// </summary>
    public required string Name { get; set; }
    public required string Version { get; set; }
    public string? Description { get; set; }
    public string? License { get; set; }
    public string? LicenseFile { get; set; }
    public string? Repository { get; set; }
    public string? Homepage { get; set; }
    public string? Readme { get; set; }
    public string? MinDotCVersion { get; set; }
    /// <summary>
    /// Lists start empty so `Serialize` can test `Count` directly; `Parse` replaces them with lists
    /// built by `ReadStringArray`.
    /// </summary>
    public List<string> Authors { get; set; } = new List<string>();
    public List<string> Keywords { get; set; } = new List<string>();
    public BuildConfig Build { get; set; } = new BuildConfig();
    /// <summary>
    /// Maps a dependency name to its requirement text; `Parse` stores `"*"` when a value converts
    /// to null.
    /// </summary>
    public Dictionary<string, string> Dependencies { get; set; } = new Dictionary<string, string>();
}

/// <summary>
/// Serializer/deserializer for <c>dotpm.toml</c> — the per-package manifest
/// format.
/// </summary>
public static class TomlManifestSerializer
{
    public const string FileName = "dotpm.toml";

    /// <summary>Parses a <c>dotpm.toml</c> document from its raw text.</summary>
    public static PackageManifest Parse(string toml)
    {
        var root = TomlSerializer.Deserialize<TomlTable>(toml)
                   ?? throw new FormatException("dotpm.toml is empty.");

        // A `package` key that exists but is not a table, such as `package = "x"`, fails the same
        // way as a missing one.
        if (!root.TryGetValue("package", out var packageObj) || packageObj is not TomlTable pkg)
            throw new FormatException("dotpm.toml is missing a [package] table.");

        var manifest = new PackageManifest
        {
            Name = RequireString(pkg, "name"),
            Version = RequireString(pkg, "version"),
            Description = OptionalString(pkg, "description"),
            License = OptionalString(pkg, "license"),
            LicenseFile = OptionalString(pkg, "license-file"),
            Repository = OptionalString(pkg, "repository"),
            Homepage = OptionalString(pkg, "homepage"),
            Readme = OptionalString(pkg, "readme"),
            MinDotCVersion = OptionalString(pkg, "min-dotc-version"),
            Authors = ReadStringArray(pkg, "authors"),
            Keywords = ReadStringArray(pkg, "keywords"),
        };

        if (root.TryGetValue("dependencies", out var depsObj) && depsObj is TomlTable deps)
        {
            // Values go through `ToString`, so a non-string entry such as a number is kept as its
            // text, and a null falls back to `"*"`, which `VersionRequirement.Parse` treats as
            // matching any version.
            foreach (var key in deps.Keys)
                manifest.Dependencies[key] = deps[key]?.ToString() ?? "*";
        }

        // When `[build]` is absent or not a table, the manifest keeps the `BuildConfig` it was
        // constructed with.
        if (root.TryGetValue("build", out var buildObj) && buildObj is TomlTable build)
        {
            manifest.Build = new BuildConfig
            {
                Output = OptionalString(build, "output"),
                Sources = ReadStringArray(build, "sources"),
                SourceDir = OptionalString(build, "src"),
                IncludeDirs = ReadStringArray(build, "include-dirs"),
                IncludeDir = OptionalString(build, "include"),
                Defines = ReadStringArray(build, "defines"),
                Libs = ReadStringArray(build, "libs"),
                LibDirs = ReadStringArray(build, "lib-dirs"),
            };
        }

        return manifest;
    }

    /// <summary>Serializes a manifest back to <c>dotpm.toml</c> text.</summary>
    public static string Serialize(PackageManifest manifest)
    {
        var pkg = new TomlTable
        {
            ["name"] = manifest.Name,
            ["version"] = manifest.Version,
        };
        // Null, empty and whitespace-only strings are left out. `Readme` uses `IsNullOrEmpty`
        // instead, so a whitespace-only readme is still written.
        if (!string.IsNullOrWhiteSpace(manifest.Description)) pkg["description"] = manifest.Description;
        if (!string.IsNullOrWhiteSpace(manifest.License)) pkg["license"] = manifest.License;
        if (!string.IsNullOrWhiteSpace(manifest.LicenseFile)) pkg["license-file"] = manifest.LicenseFile;
        if (!string.IsNullOrWhiteSpace(manifest.Repository)) pkg["repository"] = manifest.Repository;
        if (!string.IsNullOrWhiteSpace(manifest.Homepage)) pkg["homepage"] = manifest.Homepage;
        if (!string.IsNullOrEmpty(manifest.Readme)) pkg["readme"] = manifest.Readme;
        if (!string.IsNullOrWhiteSpace(manifest.MinDotCVersion))
            pkg["min-dotc-version"] = manifest.MinDotCVersion;
        if (manifest.Authors.Count > 0) pkg["authors"] = WriteStringArray(manifest.Authors);
        if (manifest.Keywords.Count > 0) pkg["keywords"] = WriteStringArray(manifest.Keywords);

        var deps = new TomlTable();
        // Ordinal sorting makes the output order independent of dictionary insertion order. For
        // example, `"Zlib"` comes before `"json"` because uppercase letters sort first in ordinal
        // comparison.
        foreach (var key in manifest.Dependencies.Keys.OrderBy(k => k, StringComparer.Ordinal))
            deps[key] = manifest.Dependencies[key];

        // `[dependencies]` is always emitted, even when empty, whereas `[build]` is attached below
        // only if it received entries.
        var root = new TomlTable
        {
            ["package"] = pkg,
            ["dependencies"] = deps,
        };

        var build = new TomlTable();
        if (!string.IsNullOrWhiteSpace(manifest.Build.Output)) build["output"] = manifest.Build.Output;
        if (manifest.Build.Sources.Count > 0) build["sources"] = WriteStringArray(manifest.Build.Sources);
        if (!string.IsNullOrWhiteSpace(manifest.Build.SourceDir)) build["src"] = manifest.Build.SourceDir;
        if (manifest.Build.IncludeDirs.Count > 0) build["include-dirs"] = WriteStringArray(manifest.Build.IncludeDirs);
        if (!string.IsNullOrWhiteSpace(manifest.Build.IncludeDir)) build["include"] = manifest.Build.IncludeDir;
        if (manifest.Build.Defines.Count > 0) build["defines"] = WriteStringArray(manifest.Build.Defines);
        if (manifest.Build.Libs.Count > 0) build["libs"] = WriteStringArray(manifest.Build.Libs);
        if (manifest.Build.LibDirs.Count > 0) build["lib-dirs"] = WriteStringArray(manifest.Build.LibDirs);
        // An all-default build section therefore produces no `[build]` table, and reading the
        // result back gives the default `BuildConfig` again.
        if (build.Count > 0) root["build"] = build;

        return TomlSerializer.Serialize(root);
    }

    private static string RequireString(TomlTable table, string key)
    {
        // The value must be a TOML string. A number like `version = 1`, or an empty string, throws
        // `FormatException` naming the key.
        if (table.TryGetValue(key, out var value) && value is string s && s.Length > 0)
            return s;
        throw new FormatException($"dotpm.toml [package] is missing required field '{key}'.");
    }

    private static string? OptionalString(TomlTable table, string key)
        => table.TryGetValue(key, out var value) && value is string s ? s : null;

    private static List<string> ReadStringArray(TomlTable table, string key)
    {
        // A missing key or a non-array value yields a new empty list, so callers never receive
        // null.
        if (!table.TryGetValue(key, out var value) || value is not TomlArray array)
            return new List<string>();

        var list = new List<string>(array.Count);
        foreach (var item in array)
            list.Add(item?.ToString() ?? string.Empty);
        return list;
    }

    private static TomlArray WriteStringArray(IEnumerable<string> values)
    {
        var array = new TomlArray();
        foreach (var v in values)
            array.Add(v);
        return array;
    }
}

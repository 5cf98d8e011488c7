/*
 * Reads and writes the project's lock file, a TOML document that pairs the direct dependency
 * requirements with the exact packages pinned for them. Load returns an empty LockFile when the
 * file is absent; otherwise it fills Dependencies and Packages from the "dependencies" table and
 * the "package" table array. Save writes both collections sorted by ordinal name, so the same
 * content always gives the same file text. The Installer in this program builds a LockFile after a
 * successful install and saves it.
 */
using Tomlyn;
using Tomlyn.Model;

namespace DotPM.Cli.Config;

// An exact package version pinned by a lock file, with its verified content hash.
public sealed record LockedPackage(string Name, string Version, string Sha256);

// The parsed form of a project's dotpm.lock.toml:
//
//   version = 2
//
//   [dependencies]
//   math = "^1.2.0"   # direct dependencies, as written in dotpm.toml — kept for spotting drift
//
//   [[package]]        # the fully resolved graph
//   name = "math"
//   version = "1.2.3"
//   sha256 = "e3b0c4..."
public sealed class LockFile
{
    public const string FileName = "dotpm.lock.toml";
    /// <summary>
    /// Save writes this as the top-level "version" key, but Load neither reads nor checks it.
    /// </summary>
    public const long CurrentVersion = 2;

    public List<LockedPackage> Packages { get; set; } = [];
    public Dictionary<string, string> Dependencies { get; set; } = [];

    public static LockFile Load(string path)
    {
        if (!File.Exists(path))
            return new LockFile();

        // A file that deserializes to nothing throws instead of being treated as an empty lock.
        TomlTable table = TomlSerializer.Deserialize<TomlTable>(File.ReadAllText(path))
            ?? throw new FormatException($"{path} is empty.");

        var lockFile = new LockFile();

        // A missing "dependencies" key, or one that is not a table, is skipped. Each value is
        // turned into a string, and a null value becomes an empty string.
        if (table.TryGetValue("dependencies", out object? depsValue) && depsValue is TomlTable deps)
            foreach ((string key, object? value) in deps)
                lockFile.Dependencies[key] = value?.ToString() ?? string.Empty;

        // Each package table must have string "name", "version" and "sha256" keys. A missing key
        // or a value of another type throws from the indexer or the cast.
        if (table.TryGetValue("package", out object? packagesValue) && packagesValue is TomlTableArray packages)
            foreach (TomlTable package in packages)
                lockFile.Packages.Add(new LockedPackage(
                    (string)package["name"],
                    (string)package["version"],
                    (string)package["sha256"]));

        return lockFile;
    }

    public void Save(string path)
    {
        var packages = new TomlTableArray();
        // The ordinal sort keeps the output independent of the order packages were added. For
        // example, "Zeta" comes before "alpha" because uppercase letters have lower code points.
        foreach (LockedPackage package in Packages.OrderBy(p => p.Name, StringComparer.Ordinal))
            packages.Add(new TomlTable
            {
                ["name"] = package.Name,
                ["version"] = package.Version,
                ["sha256"] = package.Sha256,
            });

        var deps = new TomlTable();
        foreach ((string name, string requirement) in Dependencies.OrderBy(d => d.Key, StringComparer.Ordinal))
            deps[name] = requirement;

        var table = new TomlTable
        {
            ["version"] = CurrentVersion,
            ["dependencies"] = deps,
            ["package"] = packages,
        };

        File.WriteAllText(path, TomlSerializer.Serialize(table));
    }
}

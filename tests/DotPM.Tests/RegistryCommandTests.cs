/*
 * These tests drive dotpm commands against a registry process. Each test instance starts its own
 * registry in the sandbox's "registry" directory and points the sandbox at its URL, and Dispose
 * shuts both down. Publishing needs Login first. Publish writes a manifest, plus any files, into a
 * directory named after the package and version, then runs publish there. Project makes a fresh
 * initialised app directory for add and install.
 */
using System.Security.Cryptography;
using DotPM.Cli.Config;
using DotPM.Core.Manifest;

namespace DotPM.Tests;

/// <summary>The commands that talk to the registry, run through the built dotpm against the stand-in in stubs/.</summary>
public sealed class RegistryCommandTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor body, so the sandbox exists when the registry
    /// directory is requested.
    /// </summary>
    private readonly Sandbox _sandbox = new();
    private readonly RegistryProcess _registry;

    public RegistryCommandTests()
    {
        _registry = new RegistryProcess(_sandbox.Dir("registry"));
        _sandbox.Registry = _registry.Url;
    }

    public void Dispose()
    {
        // The registry is disposed before the sandbox whose directory it was given.
        _registry.Dispose();
        _sandbox.Dispose();
    }

    private void Login() => Assert.Equal(0, _sandbox.Dotpm(_sandbox.Root, "login", _registry.ApiKey).Exit);

    /// <summary>
    /// The toml text is appended after the [package] lines, so it can add package keys such as
    /// description or open new tables like [build] or [dependencies].
    /// </summary>
    private (int Exit, string Output) Publish(string name, string version, string toml = "", params (string Path, string Text)[] files)
    {
        string dir = _sandbox.Dir($"{name}-{version}");
        File.WriteAllText(Path.Combine(dir, "dotpm.toml"), $"[package]\nname = \"{name}\"\nversion = \"{version}\"\n{toml}");
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            File.WriteAllText(Path.Combine(dir, path), text);
        }
        return _sandbox.Dotpm(dir, "publish");
    }

    private string Project()
    {
        // The GUID keeps each project directory distinct when one test creates several projects.
        string dir = _sandbox.Dir("app-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(0, _sandbox.Dotpm(dir, "init", "--name", "app").Exit);
        return dir;
    }

    [Fact]
    public void Login_SavesKeyOnlyWhenAccepted()
    {
        string credentials = Path.Combine(_sandbox.Home, ".dotpm", "credentials.toml");

        // A wrong registry path is reported with its HTTP status, 404, and the command exits 1.
        var (mistyped, notFound) = _sandbox.Dotpm(_sandbox.Root, "login", _registry.ApiKey, "--registry", _registry.Url + "/nothing");
        Assert.Equal(1, mistyped);
        Assert.Contains("status 404.", notFound);

        // A key the registry refuses exits 1 and writes no credentials file.
        var (rejected, output) = _sandbox.Dotpm(_sandbox.Root, "login", "dpm_wrong");
        Assert.Equal(1, rejected);
        Assert.Contains("rejected", output);
        Assert.False(File.Exists(credentials));

        // Only an accepted key is written to credentials.toml under the sandbox home.
        var (accepted, welcome) = _sandbox.Dotpm(_sandbox.Root, "login", _registry.ApiKey);
        Assert.Equal(0, accepted);
        Assert.Contains("Logged in as dotpm-user", welcome);
        Assert.Contains(_registry.ApiKey, File.ReadAllText(credentials));
    }

    [Fact]
    public void Publish_RefusesSameVersionTwice()
    {
        // Publishing before login fails.
        Assert.Equal(1, Publish("vec", "0.1.0").Exit);
        Login();

        var (exit, output) = Publish("vec", "0.1.0");
        Assert.Equal(0, exit);
        Assert.Contains("Published vec@0.1.0", output);

        // The registry refuses a name and version pair it already has.
        var (again, refusal) = Publish("vec", "0.1.0");
        Assert.Equal(1, again);
        Assert.Contains("already published", refusal);
    }

    [Fact]
    public void Search_FindsByKeyword()
    {
        Login();
        Publish("vec", "0.1.0", "description = \"Vectors [3d]\"\nkeywords = [\"linear-algebra\"]\n");

        // The upper-case query still finds "linear-algebra", so keyword search ignores case and
        // matches part of a keyword.
        var (exit, output) = _sandbox.Dotpm(_sandbox.Root, "search", "ALGEBRA");
        Assert.Equal(0, exit);
        Assert.Contains("vec", output);
        // The description's square brackets must appear verbatim in the output.
        Assert.Contains("Vectors [3d]", output);

        Assert.Contains("No packages found.", _sandbox.Dotpm(_sandbox.Root, "search", "nothing-like-it").Output);
    }

    [Fact]
    public void Info_ShowsPackage_AndRefusesUnknownOne()
    {
        Login();
        Publish("geo", "0.1.0", "description = \"Geometry [2d]\"\nlicense = \"MIT\"\n");

        var (exit, output) = _sandbox.Dotpm(_sandbox.Root, "info", "geo");
        Assert.Equal(0, exit);
        // Info prints the name and description, the license, the owner, and the published
        // versions.
        Assert.Contains("geo - Geometry [2d]", output);
        Assert.Contains("License: MIT", output);
        Assert.Contains("Owner: dotpm-user", output);
        Assert.Contains("0.1.0", output);

        var (unknown, message) = _sandbox.Dotpm(_sandbox.Root, "info", "nope");
        Assert.Equal(1, unknown);
        // An unknown package makes info exit 1 with a not-found message.
        Assert.Contains("Package 'nope' was not found.", message);
    }

    [Fact]
    public void AddWithoutVersion_PicksHighestSemVer()
    {
        Login();
        Publish("vec", "0.9.0");
        // With 0.9.0 and 0.10.0 published, numeric comparison picks 0.10.0, while plain string
        // order would pick 0.9.0.
        Publish("vec", "0.10.0");
        string dir = Project();

        Assert.Equal(0, _sandbox.Dotpm(dir, "add", "vec").Exit);

        // The chosen version is saved as a caret range.
        Assert.Equal("^0.10.0", TomlManifestSerializer.Parse(File.ReadAllText(Path.Combine(dir, "dotpm.toml"))).Dependencies["vec"]);
    }

    [Fact]
    public void Install_ResolvesTransitiveDependency_AndWritesNothingWhenResolutionFails()
    {
        Login();
        // vecmath is header-only with an include directory, and geo's source depends on it, so
        // installing geo must bring in vecmath transitively.
        Publish("vecmath", "0.2.0", "[build]\ninclude = \"include\"\n", ("include/vecmath.h", "float vec_dot(float a, float b);\n"));
        Publish("geo", "0.1.0", "[dependencies]\nvecmath = \"^0.2.0\"\n", ("src/geo.c", "#include \"vecmath.h\"\n"));
        string dir = Project();
        _sandbox.Dotpm(dir, "add", "geo", "--version", "^0.1.0");

        var (exit, output) = _sandbox.Dotpm(dir, "install");

        // The output is passed as the assertion message, so a failure shows what dotpm printed.
        Assert.True(exit == 0, output);
        Assert.True(File.Exists(Path.Combine(dir, "dotpm_packages", "geo", "src", "geo.c")));
        Assert.True(File.Exists(Path.Combine(dir, "dotpm_packages", "vecmath", "include", "vecmath.h")));
        LockFile lockFile = LockFile.Load(Path.Combine(dir, "dotpm.lock.toml"));
        // The expected checksum is the lower-case hex SHA-256 of the archive the registry stored
        // for geo 0.1.0.
        string geoSha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(_sandbox.Root, "registry", "geo", "0.1.0.tar.gz")))).ToLowerInvariant();
        Assert.Equal(new LockedPackage("geo", "0.1.0", geoSha), lockFile.Packages[0]);
        Assert.Equal(("vecmath", "0.2.0"), (lockFile.Packages[1].Name, lockFile.Packages[1].Version));
        // The transitive dependency is also linked into geo's generated target.
        Assert.Contains("target_link_libraries(dotpm_geo PUBLIC dotpm::vecmath)", File.ReadAllText(Path.Combine(dir, "dotpm-config.cmake")));
        Assert.True(File.Exists(Path.Combine(dir, "dotpm-toolchain.cmake")));

        string failing = Project();
        // No published geo matches ^9.0, so resolution fails.
        _sandbox.Dotpm(failing, "add", "geo", "--version", "^9.0");
        var (failed, errors) = _sandbox.Dotpm(failing, "install");
        Assert.Equal(1, failed);
        Assert.Contains("No version of 'geo' satisfies ^9.0", errors);
        // A failed resolution must leave no packages directory, no lock file, and no config
        // behind.
        Assert.False(Directory.Exists(Path.Combine(failing, "dotpm_packages")));
        Assert.False(File.Exists(Path.Combine(failing, "dotpm.lock.toml")));
        Assert.False(File.Exists(Path.Combine(failing, "dotpm-config.cmake")));
    }
}

/*
 * These tests run the dotpm tool through a Sandbox, using commands that need no registry.
 * Sandbox.Dir supplies a working directory, and Sandbox.Dotpm runs the tool there and returns its
 * exit code and output. Each test checks the exit code, the message, and the files left behind,
 * including that failed commands change nothing.
 */
using DotPM.Core.Manifest;

namespace DotPM.Tests;

/// <summary>The commands that need no registry, run through the built dotpm.</summary>
public class CommandTests
{
    /// <summary>
    /// Results are read back through the same TOML parser, so the checks look at parsed values
    /// rather than raw text.
    /// </summary>
    private static PackageManifest Manifest(string dir) => TomlManifestSerializer.Parse(File.ReadAllText(Path.Combine(dir, "dotpm.toml")));

    [Fact]
    public void Init_WritesManifestAndRefusesToOverwriteIt()
    {
        using var sandbox = new Sandbox();
        string dir = sandbox.Dir("proj");

        // "MyLib" is stored as "mylib", the version defaults to 0.1.0, and "math, vectors" is
        // split on the comma and trimmed.
        var (exit, _) = sandbox.Dotpm(dir, "init", "--name", "MyLib", "--keywords", "math, vectors", "--license", "MIT");

        Assert.Equal(0, exit);
        PackageManifest manifest = Manifest(dir);
        Assert.Equal(("mylib", "0.1.0", "MIT"), (manifest.Name, manifest.Version, manifest.License));
        Assert.Equal(["math", "vectors"], manifest.Keywords);
        // A second init must exit 1 and leave the first manifest's name in place.
        var (again, output) = sandbox.Dotpm(dir, "init", "--name", "other");
        Assert.Equal(1, again);
        Assert.Contains("already exists", output);
        Assert.Equal("mylib", Manifest(dir).Name);
    }

    [Fact]
    public void InitCmake_ScaffoldsProject_AndAbortsOverExistingFiles()
    {
        using var sandbox = new Sandbox();
        // The space in "My App" becomes an underscore and the name is lower-cased, giving the
        // CMake name my_app.
        string dir = sandbox.Dir("My App");

        Assert.Equal(0, sandbox.Dotpm(dir, "init", "--cmake").Exit);

        Assert.Contains("project(my_app C)", File.ReadAllText(Path.Combine(dir, "CMakeLists.txt")));
        Assert.Contains("add_executable(my_app src/main.c)", File.ReadAllText(Path.Combine(dir, "CMakeLists.txt")));
        Assert.Contains("\"toolchainFile\"", File.ReadAllText(Path.Combine(dir, "CMakePresets.json")));
        Assert.Contains("int main(void)", File.ReadAllText(Path.Combine(dir, "src", "main.c")));
        Assert.Contains("DotC-Toolchain.cmake", File.ReadAllText(Path.Combine(dir, "dotpm-toolchain.cmake")));

        // A single existing CMakeLists.txt aborts the scaffold with exit 1, and that file keeps
        // its text.
        string other = sandbox.Dir("other");
        File.WriteAllText(Path.Combine(other, "CMakeLists.txt"), "# mine");
        var (exit, output) = sandbox.Dotpm(other, "init", "--cmake");
        Assert.Equal(1, exit);
        Assert.Contains("already present: CMakeLists.txt", output);
        Assert.Equal("# mine", File.ReadAllText(Path.Combine(other, "CMakeLists.txt")));
    }

    [Fact]
    public void AddWithVersion_ThenRemove_LowerCasesNames()
    {
        using var sandbox = new Sandbox();
        string dir = sandbox.Dir("proj");
        // Before init there is no dotpm.toml, so add and remove both exit 1.
        Assert.Equal(1, sandbox.Dotpm(dir, "add", "vec", "--version", "^1.0.0").Exit);
        Assert.Equal(1, sandbox.Dotpm(dir, "remove", "vec").Exit);
        sandbox.Dotpm(dir, "init");

        // The name is lower-cased to "vec" as the dependency key.
        Assert.Equal(0, sandbox.Dotpm(dir, "add", "Vec", "--version", "^1.2.0").Exit);
        Assert.Equal("^1.2.0", Manifest(dir).Dependencies["vec"]);

        // Remove matches case-insensitively, so "VEC" removes "vec".
        Assert.Equal(0, sandbox.Dotpm(dir, "remove", "VEC").Exit);
        Assert.Empty(Manifest(dir).Dependencies);

        string before = File.ReadAllText(Path.Combine(dir, "dotpm.toml"));
        // Removing a name that is not listed still exits 0, prints a notice, and leaves the
        // manifest byte-for-byte unchanged.
        var (exit, output) = sandbox.Dotpm(dir, "remove", "absent");
        Assert.Equal(0, exit);
        Assert.Contains("absent is not a dependency", output);
        Assert.Equal(before, File.ReadAllText(Path.Combine(dir, "dotpm.toml")));
    }

    [Fact]
    public void Install_WithoutDependencies_WritesCmakeFiles()
    {
        using var sandbox = new Sandbox();
        string dir = sandbox.Dir("proj");
        // Install also needs a manifest and fails without one.
        Assert.Equal(1, sandbox.Dotpm(dir, "install").Exit);
        sandbox.Dotpm(dir, "init");

        // With no dependencies, install still writes the config (with an INTERFACE dotpm_all) and
        // the toolchain file, but no lock file.
        var (exit, output) = sandbox.Dotpm(dir, "install");

        Assert.Equal(0, exit);
        Assert.Contains("No dependencies to install.", output);
        Assert.Contains("add_library(dotpm_all INTERFACE)", File.ReadAllText(Path.Combine(dir, "dotpm-config.cmake")));
        Assert.True(File.Exists(Path.Combine(dir, "dotpm-toolchain.cmake")));
        Assert.False(File.Exists(Path.Combine(dir, "dotpm.lock.toml")));
    }

    [Fact]
    public void Version_PrintsVersion()
    {
        using var sandbox = new Sandbox();
        var (exit, output) = sandbox.Dotpm(sandbox.Root, "--version");
        Assert.Equal(0, exit);
        // The output must be exactly "dotpm" and a three-part version, with only trailing
        // whitespace allowed.
        Assert.Matches(@"^dotpm \d+\.\d+\.\d+\s*$", output);
    }
}

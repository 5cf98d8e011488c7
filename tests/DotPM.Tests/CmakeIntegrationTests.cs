/*
 * These tests check that CmakeIntegration.BuildConfigContent turns installed packages into CMake
 * text. A package with C sources becomes an OBJECT library, and a header-only package becomes an
 * INTERFACE library. Each package gets a dotpm:: alias target, and its dependencies are linked
 * through those aliases. An aggregate dotpm_all target and a dotpm_LIBRARIES list cover every
 * package. The Package helper writes real empty files under root/dotpm_packages, so the generator
 * works on real paths.
 */
using DotPM.Cli;
using DotPM.Core.Manifest;

namespace DotPM.Tests;

public class CmakeIntegrationTests
{
    private static InstalledPackage Package(string root, string name, BuildConfig build, Dictionary<string, string> deps, params string[] files)
    {
        string dir = Directory.CreateDirectory(Path.Combine(root, "dotpm_packages", name)).FullName;
        foreach (string file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file))!);
            File.WriteAllText(Path.Combine(dir, file), "");
        }
        return new InstalledPackage(name, dir, new PackageManifest { Name = name, Version = "1.0.0", Build = build, Dependencies = deps });
    }

    [Fact]
    public void BuildConfigContent_CompilesSources_KeepsHeaderOnlyPackagesInterface_AndLinksDependencies()
    {
        // The prefix puts a space into every package path, and the expected output wraps each path
        // in double quotes.
        string root = Directory.CreateTempSubdirectory("dotpm cmake-").FullName;
        string packages = Path.Combine(root, "dotpm_packages");
        InstalledPackage[] installed =
        [
            Package(root, "geo", new BuildConfig { Defines = ["GEO=1"] }, new() { ["vec"] = "^1.0", ["absent"] = "^1.0" }, "src/geo.c"),
            Package(root, "vec", new BuildConfig { IncludeDir = "include" }, new() { ["base"] = "^1.0" }, "include/vec.h"),
            Package(root, "base", new BuildConfig { Libs = ["m"] }, new(), "base.h"),
        ];

        string content = CmakeIntegration.BuildConfigContent(root, new PackageManifest { Name = "app", Version = "0.1.0" }, installed);

        // geo ships a .c file, so it becomes an OBJECT library that lists that source by its full
        // path.
        Assert.Contains($"add_library(dotpm_geo OBJECT\n  \"{packages}/geo/src/geo.c\"\n)\n", content);
        Assert.Contains("target_compile_definitions(dotpm_geo PUBLIC GEO=1)\n", content);
        // geo also depends on "absent", which is not installed, so only vec is linked.
        Assert.Contains("target_link_libraries(dotpm_geo PUBLIC dotpm::vec)\n", content);
        // vec has only a header, so it is INTERFACE and exposes both the package root and its
        // include subdirectory.
        Assert.Contains($"add_library(dotpm_vec INTERFACE)\nadd_library(dotpm::vec ALIAS dotpm_vec)\n"
            + $"target_include_directories(dotpm_vec INTERFACE\n  \"{packages}/vec\"\n  \"{packages}/vec/include\"\n)\n", content);
        Assert.Contains("target_link_libraries(dotpm_vec INTERFACE dotpm::base)\n", content);
        Assert.DoesNotContain("dotpm::absent", content);
        // dotpm_all gathers every package's sources and defines, so it is OBJECT here because geo
        // has a source.
        Assert.Contains($"add_library(dotpm_all OBJECT\n  \"{packages}/geo/src/geo.c\"\n)\n", content);
        Assert.Contains("target_compile_definitions(dotpm_all PUBLIC GEO=1)\n", content);
        // The list comes out as base, geo, vec (sorted by name), not in the install order geo,
        // vec, base.
        Assert.Contains("set(dotpm_LIBRARIES dotpm::base dotpm::geo dotpm::vec)\n", content);

        // Dropping geo leaves only header-only packages, so dotpm_all turns INTERFACE and links
        // the remaining aliases.
        string headerOnly = CmakeIntegration.BuildConfigContent(root, new PackageManifest { Name = "app", Version = "0.1.0" }, installed[1..]);
        // A Libs entry such as "m" is linked by its bare name.
        Assert.Contains("target_link_libraries(dotpm_base INTERFACE m)\n", headerOnly);
        Assert.Contains("add_library(dotpm_all INTERFACE)", headerOnly);
        Assert.Contains("target_link_libraries(dotpm_all INTERFACE dotpm::base dotpm::vec)\n", headerOnly);
    }
}

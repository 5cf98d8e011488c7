using DotPM.Cli;
using DotPM.Cli.Config;
using DotPM.Core.Manifest;
using DotPM.Core.Security;

namespace DotPM.Tests;

/// <summary>The files dotpm reads and writes: dotpm.toml, dotpm.lock.toml, credentials.toml and package archives.</summary>
public class FileFormatTests
{
    [Fact]
    public void Manifest_RoundTrips()
    {
        var manifest = new PackageManifest
        {
            Name = "geo", Version = "1.2.0", Description = "Geometry", License = "MIT", Homepage = "https://geo.test",
            Authors = ["Ada"], Keywords = ["math", "2d"], Dependencies = { ["vec"] = "^0.2.0" },
            Build = new BuildConfig { SourceDir = "src", IncludeDir = "include", Defines = ["FAST=1"], Libs = ["m"] },
        };

        PackageManifest back = TomlManifestSerializer.Parse(TomlManifestSerializer.Serialize(manifest));

        Assert.Equal((manifest.Name, manifest.Version, manifest.Description, manifest.License, manifest.Homepage),
            (back.Name, back.Version, back.Description, back.License, back.Homepage));
        Assert.Equal(manifest.Authors, back.Authors);
        Assert.Equal(manifest.Keywords, back.Keywords);
        Assert.Equal(manifest.Dependencies, back.Dependencies);
        Assert.Equal(("src", "include", "FAST=1", "m"), (back.Build.SourceDir, back.Build.IncludeDir, back.Build.Defines.Single(), back.Build.Libs.Single()));
        Assert.Empty(TomlManifestSerializer.Parse("[package]\nname = \"a\"\nversion = \"1.0.0\"\n").Build.Sources);
    }

    [Theory]
    [InlineData("[dependencies]\n", "missing a [package] table")]
    [InlineData("package = 1\n", "missing a [package] table")]
    [InlineData("[package]\nversion = \"1.0.0\"\n", "missing required field 'name'")]
    [InlineData("[package]\nname = \"a\"\nversion = \"\"\n", "missing required field 'version'")]
    public void Manifest_RejectsMissingFields(string toml, string message)
        => Assert.Contains(message, Assert.Throws<FormatException>(() => TomlManifestSerializer.Parse(toml)).Message);

    [Fact]
    public void LockFile_SavesAndLoads()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, LockFile.FileName);
        var lockFile = new LockFile
        {
            Dependencies = { ["geo"] = "^1.0.0" },
            Packages = [new LockedPackage("vec", "0.2.0", "bb"), new LockedPackage("geo", "1.0.0", "aa")],
        };

        lockFile.Save(path);
        LockFile back = LockFile.Load(path);

        Assert.Equal(lockFile.Dependencies, back.Dependencies);
        Assert.Equal(lockFile.Packages.OrderBy(p => p.Name), back.Packages);
        Assert.Empty(LockFile.Load(path + ".absent").Packages);
    }

    [Fact]
    public void CliConfig_SavesAndLoads_AndResolvesRegistryInOrder()
    {
        string? home = Environment.GetEnvironmentVariable("HOME"), registry = Environment.GetEnvironmentVariable("DOTPM_REGISTRY");
        try
        {
            Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory().FullName);
            Environment.SetEnvironmentVariable("DOTPM_REGISTRY", null);
            Assert.Null(CliConfig.Load().ApiKey);
            new CliConfig { Registry = "http://saved.test/", ApiKey = "dpm_key" }.Save();

            CliConfig config = CliConfig.Load();

            Assert.Equal(("http://saved.test/", "dpm_key"), (config.Registry, config.ApiKey));
            Assert.Equal("http://saved.test/", config.ResolveRegistry(null));
            Assert.Equal("https://dotpm.registry.example/", new CliConfig().ResolveRegistry(null));
            Environment.SetEnvironmentVariable("DOTPM_REGISTRY", "http://env.test/");
            Assert.Equal("http://env.test/", config.ResolveRegistry(null));
            Assert.Equal("http://flag.test/", config.ResolveRegistry("http://flag.test/"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("DOTPM_REGISTRY", registry);
        }
    }

    [Fact]
    public void Archive_PacksWithoutExcludedFiles_AndExtracts()
    {
        string source = Directory.CreateTempSubdirectory().FullName;
        string[] kept = ["dotpm.toml", "src/geo.c", "include/geo.h"];
        foreach (string file in kept.Concat(["dotpm.lock.toml", "build/x.o", "src/build/y.o", ".git/HEAD", "bin/a", "obj/b", "dotpm_packages/vec/dotpm.toml"]))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, file))!);
            File.WriteAllText(Path.Combine(source, file), file);
        }
        string tarball = Path.Combine(Directory.CreateTempSubdirectory().FullName, "geo.tar.gz");

        Archive.CreateTarGz(source, tarball);
        string destination = Path.Combine(Path.GetDirectoryName(tarball)!, "out");
        using (FileStream stream = File.OpenRead(tarball)) Archive.ExtractTarGz(stream, destination);

        var extracted = Directory.EnumerateFiles(destination, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(destination, f)).Order();
        Assert.Equal(kept.Order(), extracted);
        Assert.Equal("src/geo.c", File.ReadAllText(Path.Combine(destination, "src", "geo.c")));
    }

    [Fact]
    public void ApiKeys_GenerateFreshKeys_AndHashThemStably()
    {
        string key = ApiKeys.Generate(), other = ApiKeys.Generate();

        Assert.Matches("^dpm_[0-9a-f]{64}$", key);
        Assert.NotEqual(key, other);
        Assert.Matches("^[0-9a-f]{64}$", ApiKeys.Hash(key));
        Assert.Equal(ApiKeys.Hash(key), ApiKeys.Hash(key));
        Assert.NotEqual(ApiKeys.Hash(key), ApiKeys.Hash(other));
    }
}

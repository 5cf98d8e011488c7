/*
 * Adds a dependency to the project manifest in the current directory, or replaces the one already
 * there, and returns 0; it returns 1 when the manifest is missing or no usable version is found.
 * With no --version given, it looks the package up on the registry, picks the highest version that
 * is not yanked, and stores a caret requirement on it. The manifest is parsed, changed in memory
 * and written back whole. Nothing is downloaded here; the success message leaves fetching to a
 * later install.
 */
using DotPM.Core.Api;
using DotPM.Core.Manifest;
using DotPM.Core.Versioning;
using DotPM.Cli.Config;
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;

namespace DotPM.Cli.Commands;

public sealed class AddSettings : RegistrySettings
{
    [CommandArgument(0, "<PACKAGE>")]
    public required string Package { get; init; }

    [CommandOption("--version <REQUIREMENT>")]
    [Description("Version requirement, e.g. ^1.2.0. Defaults to ^<latest published version>.")]
    public string? VersionRequirement { get; init; }
}

public sealed class AddCommand : AsyncCommand<AddSettings>
{
    protected override async Task<int> ExecuteAsync(CommandContext context, AddSettings settings, CancellationToken cancellationToken)
    {
        string manifestPath = Path.Combine(Directory.GetCurrentDirectory(), TomlManifestSerializer.FileName);
        if (!File.Exists(manifestPath))
        {
            AnsiConsole.MarkupLine("[red]No dotpm.toml found. Run 'dotpm init' first.[/]");
            return 1;
        }

        PackageManifest manifest = TomlManifestSerializer.Parse(File.ReadAllText(manifestPath));
        // The lowercase name is used for both the registry lookup and the manifest key, so "Math"
        // and "math" end up as the same entry.
        string name = settings.Package.ToLowerInvariant();
        string? versionRequirement = settings.VersionRequirement;
        if (versionRequirement is null)
        {
            CliConfig config = CliConfig.Load();
            // The registry URL comes from the --registry option through CliConfig.ResolveRegistry,
            // and no API key is passed, so the lookup is anonymous.
            using var client = new RegistryClient(config.ResolveRegistry(settings.Registry));

            PackageDetail? detail = await client.GetPackageAsync(name);
            // GetPackageAsync returns null on a 404, so an unknown package and a package with an
            // empty version list get the same error.
            if (detail is null || detail.Versions.Count == 0)
            {
                AnsiConsole.MarkupLine($"[red]Package '{name}' was not found on the registry.[/]");
                return 1;
            }

            // The highest version by SemVer, so "1.10.0" sorts above "1.9.0"; as in the resolver,
            // yanked versions and those that don't parse are left out.
            PackageVersionSummary? latest = detail.Versions
                .Where(v => !v.Yanked && SemVer.TryParse(v.Version, out _))
                .MaxBy(v => SemVer.Parse(v.Version));
            // This is null when every version is yanked or fails to parse as SemVer.
            if (latest is null)
            {
                AnsiConsole.MarkupLine($"[red]Package '{name}' has no versions that are not yanked.[/]");
                return 1;
            }
            // For example, if the latest version is 1.4.2, the stored requirement is "^1.4.2".
            versionRequirement = $"^{latest.Version}";
        }

        // The key is the lowercased name, so adding a package that is already listed replaces its
        // requirement instead of adding a second entry.
        manifest.Dependencies[name] = versionRequirement;
        File.WriteAllText(manifestPath, TomlManifestSerializer.Serialize(manifest));

        AnsiConsole.MarkupLine($"[green]Added {name} {versionRequirement} to dotpm.toml.[/] Run 'dotpm install' to fetch it.");
        return 0;
    }
}

/*
 * Installs the manifest's dependencies for the project in the current working directory, then
 * writes the CMake config and toolchain files there. It reads dotpm.toml and builds a registry
 * client from the saved CLI config plus the optional --registry value. It hands the dependency set
 * to Installer and only goes on to the CMake step when that returns 0.
 */
using DotPM.Cli.Config;
using DotPM.Core.Manifest;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DotPM.Cli.Commands;

public sealed class InstallCommand : AsyncCommand<RegistrySettings>
{
    protected override async Task<int> ExecuteAsync(CommandContext context, RegistrySettings settings, CancellationToken cancellationToken)
    {
        var manifestPath = Path.Combine(Directory.GetCurrentDirectory(), TomlManifestSerializer.FileName);
        if (!File.Exists(manifestPath))
        {
            AnsiConsole.MarkupLine("[red]No dotpm.toml found. Run 'dotpm init' first.[/]");
            return 1;
        }

        var manifest = TomlManifestSerializer.Parse(File.ReadAllText(manifestPath));
        var projectDir = Directory.GetCurrentDirectory();
        var cliConfig = CliConfig.Load();
        using var client = new RegistryClient(cliConfig.ResolveRegistry(settings.Registry));

        // An empty dependency set skips the installer but still regenerates both CMake files.
        if (manifest.Dependencies.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No dependencies to install.[/]");
        }
        else
        {
            var installResult = await Installer.RunAsync(manifest.Dependencies, client, projectDir, cancellationToken);
            if (installResult != 0)
            {
                // A nonzero installer code is passed through unchanged, and no CMake files are
                // written.
                return installResult;
            }
        }

        CmakeIntegration.WriteConfig(projectDir, manifest);
        CmakeIntegration.WriteToolchain(projectDir);
        AnsiConsole.MarkupLine("[green]Wrote dotpm-config.cmake and dotpm-toolchain.cmake.[/]");
        return 0;
    }
}

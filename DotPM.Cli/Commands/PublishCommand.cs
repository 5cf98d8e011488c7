/*
 * Packs a project directory into a temporary .tar.gz and uploads it with the raw manifest text to
 * the registry, under the manifest's name and version. The manifest file and a saved API key are
 * both checked before any archive is built. The temporary archive is removed whatever the outcome.
 */
using System.ComponentModel;
using DotPM.Cli.Config;
using DotPM.Core.Manifest;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DotPM.Cli.Commands;

public sealed class PublishSettings : RegistrySettings
{
    [CommandOption("--dir <PATH>")]
    [Description("Directory containing dotpm.toml. Defaults to the current directory.")]
    public string Dir { get; init; } = ".";
}

public sealed class PublishCommand : AsyncCommand<PublishSettings>
{
    protected override async Task<int> ExecuteAsync(CommandContext context, PublishSettings settings, CancellationToken cancellationToken)
    {
        // Resolving to a full path makes relative --dir values, and the error message, refer to an
        // absolute directory.
        var projectDir = Path.GetFullPath(settings.Dir);
        var manifestPath = Path.Combine(projectDir, TomlManifestSerializer.FileName);
        if (!File.Exists(manifestPath))
        {
            AnsiConsole.MarkupLine($"[red]No dotpm.toml found in {projectDir}.[/]");
            return 1;
        }

        var cliConfig = CliConfig.Load();
        if (string.IsNullOrEmpty(cliConfig.ApiKey))
        {
            AnsiConsole.MarkupLine("[red]Not logged in. Run 'dotpm login <api-key>' first.[/]");
            return 1;
        }

        var manifestToml = await File.ReadAllTextAsync(manifestPath, cancellationToken);
        var manifest = TomlManifestSerializer.Parse(manifestToml);

        // The random GUID suffix keeps two publishes of the same name and version from sharing one
        // temporary file.
        var tarballPath = Path.Combine(Path.GetTempPath(), $"{manifest.Name}-{manifest.Version}-{Guid.NewGuid():N}.tar.gz");
        try
        {
            Archive.CreateTarGz(projectDir, tarballPath);

            using var client = new RegistryClient(cliConfig.ResolveRegistry(settings.Registry), cliConfig.ApiKey);
            // The stream is disposed when the try block ends, before the finally block deletes the
            // file.
            await using var tarballStream = File.OpenRead(tarballPath);
            var result = await client.PublishAsync(manifest.Name, manifest.Version, manifestToml, tarballStream, cancellationToken);
            AnsiConsole.MarkupLine($"[green]Published {result.Name}@{result.Version} at {result.PublishedAt}.[/]");
            return 0;
        }
        catch (RegistryException ex)
        {
            AnsiConsole.MarkupLine($"[red]Publish failed: {ex.Message}[/]");
            return 1;
        }
        finally
        {
            // Only registry errors are reported above; other exceptions still pass up, after this
            // deletion.
            File.Delete(tarballPath);
        }
    }
}

/*
 * Deletes one dependency entry from dotpm.toml in the current directory and writes the whole
 * manifest back, re-serialized.
 */
using DotPM.Core.Manifest;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DotPM.Cli.Commands;

public sealed class RemoveSettings : CommandSettings
{
    [CommandArgument(0, "<PACKAGE>")]
    public required string Package { get; init; }
}

public sealed class RemoveCommand : Command<RemoveSettings>
{
    protected override int Execute(CommandContext context, RemoveSettings settings, CancellationToken cancellationToken)
    {
        var manifestPath = Path.Combine(Directory.GetCurrentDirectory(), TomlManifestSerializer.FileName);
        if (!File.Exists(manifestPath))
        {
            AnsiConsole.MarkupLine("[red]No dotpm.toml found.[/]");
            return 1;
        }

        var manifest = TomlManifestSerializer.Parse(File.ReadAllText(manifestPath));
        // The package argument is lowercased before lookup, so 'Foo' and 'foo' both remove the key
        // 'foo'.
        var name = settings.Package.ToLowerInvariant();
        // A name that is not present is reported as a warning but still exits 0, and the file is
        // left untouched.
        if (!manifest.Dependencies.Remove(name))
        {
            AnsiConsole.MarkupLine($"[yellow]{name} is not a dependency.[/]");
            return 0;
        }

        File.WriteAllText(manifestPath, TomlManifestSerializer.Serialize(manifest));
        AnsiConsole.MarkupLine($"[green]Removed {name}.[/]");
        return 0;
    }
}

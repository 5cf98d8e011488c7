/*
 * Searches the registry for packages matching an optional query and prints each match's name,
 * latest version, download count and description as a table.
 */
using DotPM.Cli.Config;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DotPM.Cli.Commands;

public sealed class SearchSettings : RegistrySettings
{
    [CommandArgument(0, "[QUERY]")]
    public string? Query { get; init; }
}

public sealed class SearchCommand : AsyncCommand<SearchSettings>
{
    protected override async Task<int> ExecuteAsync(CommandContext context, SearchSettings settings, CancellationToken cancellationToken)
    {
        var cliConfig = CliConfig.Load();
        // Unlike publish, no API key is passed, so searching needs no login.
        using var client = new RegistryClient(cliConfig.ResolveRegistry(settings.Registry));
        // A null query is passed through as-is; the registry decides what an empty search returns.
        var result = await client.SearchAsync(settings.Query);
        // An empty result is not an error and exits 0.
        if (result.Packages.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No packages found.[/]");
            return 0;
        }

        var table = new Table().AddColumns("Name", "Version", "Downloads", "Description");
        // Registry text is escaped so square brackets in a name, version or description print
        // literally instead of being read as Spectre markup.
        foreach (var package in result.Packages)
        {
            // A null description becomes an empty cell.
            table.AddRow(Markup.Escape(package.Name), Markup.Escape(package.LatestVersion), package.TotalDownloads.ToString(), Markup.Escape(package.Description ?? ""));
        }
        AnsiConsole.Write(table);
        return 0;
    }
}

/*
 * Shows a registry package's metadata and a table of all its versions. The registry URL comes from
 * the CLI config, which the command's registry setting can override, and the package detail is
 * fetched once. A missing package exits with 1; otherwise only the fields that are present are
 * printed, followed by the version table, and it exits with 0.
 */
using DotPM.Cli.Config;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DotPM.Cli.Commands;

public sealed class InfoSettings : RegistrySettings
{
    [CommandArgument(0, "<PACKAGE>")]
    public required string Package { get; init; }
}

public sealed class InfoCommand : AsyncCommand<InfoSettings>
{
    protected override async Task<int> ExecuteAsync(CommandContext context, InfoSettings settings, CancellationToken cancellationToken)
    {
        CliConfig config = CliConfig.Load();
        // No API key is passed, so the lookup is anonymous.
        using var client = new RegistryClient(config.ResolveRegistry(settings.Registry));

        // Unlike add, the name is sent exactly as typed, without lowercasing.
        DotPM.Core.Api.PackageDetail? detail = await client.GetPackageAsync(settings.Package, cancellationToken);
        // Null comes only from a 404; any other registry failure throws a RegistryException that
        // this method does not catch.
        if (detail is null)
        {
            AnsiConsole.MarkupLine($"[red]Package '{settings.Package}' was not found.[/]");
            return 1;
        }

        // Registry strings are escaped because Spectre would read square brackets in them as
        // markup.
        AnsiConsole.MarkupLine($"[bold]{Markup.Escape(detail.Name)}[/]{(detail.Description is null ? "" : $" - {Markup.Escape(detail.Description)}")}");
        if (detail.License is not null) AnsiConsole.MarkupLine($"License: {Markup.Escape(detail.License)}");
        if (detail.Repository is not null) AnsiConsole.MarkupLine($"Repository: {Markup.Escape(detail.Repository)}");
        if (detail.Homepage is not null) AnsiConsole.MarkupLine($"Homepage: {Markup.Escape(detail.Homepage)}");
        if (detail.Authors.Count > 0) AnsiConsole.MarkupLine($"Authors: {Markup.Escape(string.Join(", ", detail.Authors))}");
        if (detail.Keywords.Count > 0) AnsiConsole.MarkupLine($"Keywords: {Markup.Escape(string.Join(", ", detail.Keywords))}");
        if (detail.OwnerLogin is not null) AnsiConsole.MarkupLine($"Owner: {Markup.Escape(detail.OwnerLogin)}");

        // A yanked version stays listed, with a red "yes" in the Yanked column.
        var table = new Table().AddColumns("Version", "Published", "Downloads", "Yanked");
        // Sorted newest first by publish instant, converting first so versions published with
        // different offsets still order correctly.
        foreach (DotPM.Core.Api.PackageVersionSummary v in detail.Versions.OrderByDescending(v => v.PublishedAt.ToInstant()))
            table.AddRow(Markup.Escape(v.Version), v.PublishedAt.ToString(), v.Downloads.ToString(), v.Yanked ? "[red]yes[/]" : "");
        AnsiConsole.Write(table);

        return 0;
    }
}

/*
 * Checks an API key against the registry and saves it to the CLI config only if the registry
 * accepts it, along with any explicit --registry URL.
 */
using System.ComponentModel;
using DotPM.Cli.Config;
using DotPM.Core.Api;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DotPM.Cli.Commands;

public sealed class LoginSettings : RegistrySettings
{
    [CommandArgument(0, "<API_KEY>")]
    [Description("An API key from the registry's /account page. Sign in with GitHub there to get one.")]
    public required string ApiKey { get; init; }
}

public sealed class LoginCommand : AsyncCommand<LoginSettings>
{
    protected override async Task<int> ExecuteAsync(CommandContext context, LoginSettings settings, CancellationToken cancellationToken)
    {
        var cliConfig = CliConfig.Load();
        // An explicit --registry wins; otherwise the saved config decides the URL, which is also
        // the one printed in every message below.
        var baseUrl = settings.Registry ?? cliConfig.ResolveRegistry(null);
        using var client = new RegistryClient(baseUrl, settings.ApiKey);

        AccountInfo? account;
        try
        {
            // Both registry and HTTP failures end the command with exit code 1 before anything is
            // saved.
            account = await client.WhoAmIAsync(cancellationToken);
        }
        catch (RegistryException ex)
        {
            AnsiConsole.MarkupLine($"[red]Could not reach {baseUrl}: {ex.Message}[/]");
            return 1;
        }
        catch (HttpRequestException ex)
        {
            AnsiConsole.MarkupLine($"[red]Could not reach {baseUrl}: {ex.Message}[/]");
            return 1;
        }

        // A null account is treated as a rejected key, which is reported differently from a failed
        // request.
        if (account is null)
        {
            AnsiConsole.MarkupLine("[red]That API key was rejected by the registry. Generate a new one from /account.[/]");
            return 1;
        }

        cliConfig.ApiKey = settings.ApiKey;
        // Without --registry the saved registry stays as it was, so logging in again only replaces
        // the key.
        if (settings.Registry is not null)
        {
            cliConfig.Registry = settings.Registry;
        }
        cliConfig.Save();
        AnsiConsole.MarkupLine($"[green]Logged in as {account.GitHubLogin} on {baseUrl}.[/]");
        return 0;
    }
}

using Spectre.Console.Cli;

namespace DotPM.Cli.Commands;

// Shared by every command that talks to the registry. `--registry` overrides
// the saved login / DOTPM_REGISTRY env var / built-in default for one invocation.
public class RegistrySettings : CommandSettings
{
    /// <summary>
    /// Null means no override, so the saved or default registry applies.
    /// </summary>
    [CommandOption("--registry <URL>")]
    [System.ComponentModel.Description("Registry base URL. Defaults to the saved login, DOTPM_REGISTRY, or https://dotpm.example/.")]
    public string? Registry { get; init; }
}

using System;
using System.Reflection;
using DotPM.Cli.Commands;
using Spectre.Console;
using Spectre.Console.Cli;

// Headless consoles (CI logs, Actions, Codespaces) can report a zero width; force a sane one.
if (AnsiConsole.Profile.Width <= 0) AnsiConsole.Profile.Width = 120;

// --version: bare argv[1] only. Must not break `dotpm <cmd> --version`.
if (args is [var arg] && (arg == "--version" || arg == "-v"))
{
    // Falls back from the informational version to the assembly version, then to "0.0.0", so the
    // split below never sees null.
    var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            ?? "0.0.0";
    // Informational version can carry a "+sha" SourceLink suffix; keep it clean.
    Console.WriteLine($"dotpm {version.Split('+')[0]}");
    // Exits before the CommandApp is built, so the flag never reaches the command parser.
    return 0;
}

var app = new CommandApp();
app.Configure(config =>
{
    // This name appears in generated help and usage text.
    config.SetApplicationName("dotpm");
    config.AddCommand<InitCommand>("init").WithDescription("Create a dotpm.toml manifest in the current directory.");
    config.AddCommand<AddCommand>("add").WithDescription("Add a dependency to dotpm.toml.");
    config.AddCommand<RemoveCommand>("remove").WithDescription("Remove a dependency from dotpm.toml.");
    config.AddCommand<InstallCommand>("install").WithDescription("Download and extract all dependencies listed in dotpm.toml, and generate dotpm-config.cmake plus dotpm-toolchain.cmake for CMake.");
    config.AddCommand<PublishCommand>("publish").WithDescription("Package the current directory and publish it to the registry.");
    config.AddCommand<SearchCommand>("search").WithDescription("Search the registry for packages.");
    config.AddCommand<InfoCommand>("info").WithDescription("Show metadata and version history for a package.");
    config.AddCommand<LoginCommand>("login").WithDescription("Save an API key for publishing. Get a key by signing in with GitHub on the registry's website.");
});
// The integer returned by the selected command becomes the process exit code.
return app.Run(args);

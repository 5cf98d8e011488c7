/*
 * Holds the command-line options for creating a new project. Every option may be left out: Version
 * then defaults to "0.1.0", Cmake to false, and the others to null. Keywords arrives as one
 * comma-separated string and is not split here.
 */
using Spectre.Console.Cli;
using System.ComponentModel;

namespace DotPM.Cli.Commands;

public sealed class InitSettings : CommandSettings
{
    [CommandOption("--name <NAME>")]
    [Description("Package name. Defaults to the current directory name.")]
    public string? Name { get; init; }

    [CommandOption("--version <VERSION>")]
    [Description("Initial version.")]
    public string Version { get; init; } = "0.1.0";

    [CommandOption("--license <LICENSE>")]
    public string? License { get; init; }

    [CommandOption("--description <TEXT>")]
    public string? Description { get; init; }

    [CommandOption("--repository <URL>")]
    public string? Repository { get; init; }

    [CommandOption("--homepage <URL>")]
    public string? Homepage { get; init; }

    /// <summary>
    /// This is kept as the raw text, for example "math,vectors", and any splitting or trimming is
    /// left to whoever reads the setting.
    /// </summary>
    [CommandOption("--keywords <LIST>")]
    [Description("Comma-separated search keywords, e.g. \"math,vectors\".")]
    public string? Keywords { get; init; }

    [CommandOption("--min-dotc-version <REQUIREMENT>")]
    [Description("Minimum compatible DotC compiler version, e.g. ^0.3.0.")]
    public string? MinDotCVersion { get; init; }

    [CommandOption("--cmake")]
    [Description("Also scaffold a CMake project (CMakeLists.txt, CMakePresets.json, src/main.c) wired for the DotC compiler.")]
    public bool Cmake { get; init; }
}

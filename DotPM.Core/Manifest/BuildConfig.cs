using System.Collections.Generic;

namespace DotPM.Core.Manifest;

/// <summary>
/// The <c>[build]</c> table of a <c>dotpm.toml</c> manifest: where a package's C sources and headers are, and what
/// they are compiled and linked with. The lists are never null; a manifest without <c>[build]</c> keeps them empty.
/// </summary>
public sealed class BuildConfig
{
    public string? Output { get; set; }
    public List<string> Sources { get; set; } = new List<string>();
    public string? SourceDir { get; set; }
    public List<string> IncludeDirs { get; set; } = new List<string>();
    public string? IncludeDir { get; set; }
    public List<string> Defines { get; set; } = new List<string>();
    public List<string> Libs { get; set; } = new List<string>();
    public List<string> LibDirs { get; set; } = new List<string>();
}

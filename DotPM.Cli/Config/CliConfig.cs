using Tomlyn;
using Tomlyn.Model;

namespace DotPM.Cli.Config;

// Machine-local DotPM CLI settings (registry URL and API key), stored outside the project tree so
// the API key never lands in a committed file.
public sealed class CliConfig
{
    public string? Registry { get; set; }
    public string? ApiKey { get; set; }

    private static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotpm");

    private static string FilePath => Path.Combine(DirectoryPath, "credentials.toml");

    /// <summary>
    /// A missing file yields empty settings; a file whose keys hold non-string values reads those
    /// keys as null.
    /// </summary>
    public static CliConfig Load()
    {
        if (!File.Exists(FilePath))
            return new CliConfig();

        string content = File.ReadAllText(FilePath);
        TomlTable table = TomlSerializer.Deserialize<TomlTable>(content)
            ?? throw new FormatException($"{FilePath} is empty.");

        return new CliConfig
        {
            Registry = table.TryGetValue("registry", out object? registry) ? registry as string : null,
            ApiKey = table.TryGetValue("api_key", out object? apiKey) ? apiKey as string : null,
        };
    }

    public void Save()
    {
        // Creates ~/.dotpm on first save.
        Directory.CreateDirectory(DirectoryPath);

        var table = new TomlTable();
        // Null settings are omitted from the file rather than written as empty values.
        if (Registry is not null) table["registry"] = Registry;
        if (ApiKey is not null) table["api_key"] = ApiKey;

        File.WriteAllText(FilePath, TomlSerializer.Serialize(table));
    }

    // Resolution order: explicit --registry flag > DOTPM_REGISTRY env var > saved credentials > production default.
    public string ResolveRegistry(string? overrideUrl)
        => overrideUrl
           ?? Environment.GetEnvironmentVariable("DOTPM_REGISTRY")
           ?? Registry
           ?? "https://dotpm.registry.example/";
}

// A stand-in for the DotPM registry server, which can't be had here. It answers the JSON API that RegistryClient
// calls, with the project's own API models, and keeps what is published in a folder:
// <storage>/<name>/<version>.tar.gz beside <version>.toml. Start options: --storage <folder> (default registry-data),
// --login <name> (the one account's login, default dotpm-user), and ASP.NET's own --urls.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using DotPM.Core.Api;
using DotPM.Core.Manifest;
using DotPM.Core.Security;
using DotPM.Core.Versioning;
using NodaTime;
using NodaTime.Serialization.SystemTextJson;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.ConfigureForNodaTime(DateTimeZoneProviders.Tzdb));
var app = builder.Build();

string storage = Directory.CreateDirectory(app.Configuration["storage"] ?? "registry-data").FullName;
string login = app.Configuration["login"] ?? "dotpm-user";
// The registry's website hands out keys after a sign-in, which is not rebuilt: one key is made at start and
// printed, and only its hash is kept.
string apiKey = ApiKeys.Generate();
string apiKeyHash = ApiKeys.Hash(apiKey);
Console.WriteLine($"API key: {apiKey}");
ConcurrentDictionary<string, long> downloads = new();

app.MapGet("api/v1/packages/{name}", (string name) =>
{
    List<PackageVersionSummary> versions = Versions(name);
    if (versions.Count == 0) return Fail(404, $"Package '{name}' was not found.");
    PackageManifest newest = TomlManifestSerializer.Parse(Newest(versions).ManifestToml);
    return Results.Ok(new PackageDetail
    {
        Name = name, Description = newest.Description, License = newest.License, Repository = newest.Repository,
        Homepage = newest.Homepage, Authors = newest.Authors, Keywords = newest.Keywords, OwnerLogin = login,
        CreatedAt = versions.MinBy(v => v.PublishedAt.ToInstant())!.PublishedAt, Versions = versions,
    });
});

app.MapGet("api/v1/search", (string? q) =>
{
    string query = q ?? "";
    List<PackageSummary> packages = [];
    foreach (string name in Directory.EnumerateDirectories(storage).Select(d => Path.GetFileName(d)).Order())
    {
        List<PackageVersionSummary> versions = Versions(name);
        if (versions.Count == 0) continue;
        PackageVersionSummary newest = Newest(versions);
        PackageManifest manifest = TomlManifestSerializer.Parse(newest.ManifestToml);
        if (name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || (manifest.Description?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
            || manifest.Keywords.Any(k => k.Contains(query, StringComparison.OrdinalIgnoreCase)))
            packages.Add(new PackageSummary
            {
                Name = name, Description = manifest.Description, LatestVersion = newest.Version,
                TotalDownloads = versions.Sum(v => v.Downloads), Keywords = manifest.Keywords,
                UpdatedAt = versions.MaxBy(v => v.PublishedAt.ToInstant())!.PublishedAt,
            });
    }
    return Results.Ok(new SearchResult { Query = query, Total = packages.Count, Packages = packages });
});

app.MapGet("api/v1/packages/{name}/{version}/download", (string name, string version) =>
{
    string tarball = Path.Combine(storage, name, version + ".tar.gz");
    if (!File.Exists(tarball)) return Fail(404, $"{name}@{version} was not found.");
    downloads.AddOrUpdate(tarball, 1, (_, count) => count + 1);
    return Results.File(tarball, "application/gzip");
});

app.MapGet("api/v1/me", (HttpRequest request) =>
    Authorized(request) ? Results.Ok(new AccountInfo { GitHubLogin = login }) : Fail(401, "Missing or unknown API key."));

app.MapPut("api/v1/packages/{name}/{version}", async (string name, string version, HttpRequest request) =>
{
    if (!Authorized(request)) return Fail(401, "Missing or unknown API key.");
    IFormCollection form = await request.ReadFormAsync();
    string? toml = form["manifest"];
    IFormFile? tarball = form.Files["tarball"];
    if (toml is null || tarball is null) return Fail(400, "A publish needs a manifest and a tarball.");

    PackageManifest manifest;
    try { manifest = TomlManifestSerializer.Parse(toml); }
    catch (Exception ex) when (ex is FormatException or Tomlyn.TomlException) { return Fail(400, $"dotpm.toml does not parse: {ex.Message}"); }
    if (manifest.Name != name || manifest.Version != version)
        return Fail(400, $"The manifest is for {manifest.Name}@{manifest.Version}, not {name}@{version}.");
    if (!SemVer.TryParse(version, out _)) return Fail(400, $"'{version}' is not a valid version.");

    string stored = Path.Combine(storage, name, version), tarballPath = stored + ".tar.gz";
    if (File.Exists(tarballPath)) return Fail(409, $"{name}@{version} is already published.");
    Directory.CreateDirectory(Path.Combine(storage, name));
    // The tarball is written before the manifest, so a version is listed only once both are there.
    await using (FileStream file = File.Create(tarballPath)) await tarball.CopyToAsync(file);
    await File.WriteAllTextAsync(stored + ".toml", toml);
    return Results.Ok(new PublishResult { Name = name, Version = version, PublishedAt = PublishedAt(tarballPath) });
});

app.Run();

bool Authorized(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("ApiKey ", StringComparison.Ordinal) && ApiKeys.Hash(header["ApiKey ".Length..]) == apiKeyHash;
}

IResult Fail(int status, string message) => Results.Json(new ApiErrorResponse { Error = message }, statusCode: status);

List<PackageVersionSummary> Versions(string name)
{
    string dir = Path.Combine(storage, name);
    if (!Directory.Exists(dir)) return [];
    return Directory.EnumerateFiles(dir, "*.toml").Select(path =>
    {
        string toml = File.ReadAllText(path);
        string tarball = Path.ChangeExtension(path, ".tar.gz");
        return new PackageVersionSummary
        {
            Version = Path.GetFileNameWithoutExtension(path), ManifestToml = toml,
            Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(tarball))).ToLowerInvariant(),
            Downloads = downloads.GetValueOrDefault(tarball), PublishedAt = PublishedAt(tarball),
            Dependencies = TomlManifestSerializer.Parse(toml).Dependencies,
        };
    }).ToList();
}

PackageVersionSummary Newest(List<PackageVersionSummary> versions) => versions.MaxBy(v => SemVer.Parse(v.Version))!;

OffsetDateTime PublishedAt(string tarball) => Instant.FromDateTimeUtc(File.GetLastWriteTimeUtc(tarball)).WithOffset(Offset.Zero);

/*
 * Wraps HttpClient calls to the registry's versioned JSON API: package details, search, tarball
 * download, API key identity and publishing. Each call sends its request, then passes the response
 * to ThrowIfError, which turns any non-success status into a RegistryException. The exceptions are
 * a 404 in GetPackageAsync and a 401 in WhoAmIAsync, which are checked first and return null.
 * Success bodies are deserialized with web defaults plus NodaTime converters. Each instance owns
 * its HttpClient and releases it in Dispose.
 */
using DotPM.Core.Api;
using NodaTime.Serialization.SystemTextJson;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace DotPM.Cli;

// Thrown for registry failures, carrying the error message.
public sealed class RegistryException : Exception
{
    public RegistryException(string message) : base(message) { }
}

// Thin HTTP client for the DotPM registry's JSON API.
public sealed class RegistryClient : IDisposable
{
    private readonly HttpClient _http;

    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    public RegistryClient(string registryUrl, string? apiKey = null)
    {
        _http = new HttpClient { BaseAddress = new Uri(registryUrl.TrimEnd('/') + "/") };
        if (!string.IsNullOrEmpty(apiKey))
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("ApiKey", apiKey);
    }

    private static JsonSerializerOptions CreateJsonOptions()
    {
        // Web defaults give camelCase property names and case-insensitive matching when reading.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        options.ConfigureForNodaTime(NodaTime.DateTimeZoneProviders.Tzdb);
        return options;
    }

    public async Task<PackageDetail?> GetPackageAsync(string name, CancellationToken ct = default)
    {
        // Escaping keeps a name that contains "/" or other reserved characters inside a single
        // path segment.
        HttpResponseMessage response = await _http.GetAsync($"api/v1/packages/{Uri.EscapeDataString(name)}", ct);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        await ThrowIfError(response, ct);
        return await response.Content.ReadFromJsonAsync<PackageDetail>(JsonOptions, ct);
    }

    public async Task<SearchResult> SearchAsync(string query, CancellationToken ct = default)
    {
        // A null query is sent as an empty q parameter.
        HttpResponseMessage response = await _http.GetAsync($"api/v1/search?q={Uri.EscapeDataString(query ?? string.Empty)}", ct);
        await ThrowIfError(response, ct);
        return (await response.Content.ReadFromJsonAsync<SearchResult>(JsonOptions, ct))!;
    }

    public async Task<Stream> DownloadAsync(string name, string version, CancellationToken ct = default)
    {
        HttpResponseMessage response = await _http.GetAsync($"api/v1/packages/{Uri.EscapeDataString(name)}/{Uri.EscapeDataString(version)}/download", ct);
        await ThrowIfError(response, ct);
        // The caller reads and disposes the returned content stream; Installer does this with
        // await using.
        return await response.Content.ReadAsStreamAsync(ct);
    }

    /// <summary>Returns null when the stored API key is missing, invalid, or revoked (401).</summary>
    public async Task<AccountInfo?> WhoAmIAsync(CancellationToken ct = default)
    {
        HttpResponseMessage response = await _http.GetAsync("api/v1/me", ct);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            return null;
        await ThrowIfError(response, ct);
        return await response.Content.ReadFromJsonAsync<AccountInfo>(JsonOptions, ct);
    }

    public async Task<PublishResult?> PublishAsync(string name, string version, string manifestToml, Stream tarball, CancellationToken ct = default)
    {
        // Disposing the multipart content also disposes the StreamContent and, with it, the
        // caller's tarball stream.
        using var content = new MultipartFormDataContent
        {
            { new StringContent(manifestToml), "manifest" },
            { new StreamContent(tarball), "tarball", $"{name}-{version}.tar.gz" },
        };

        HttpResponseMessage response = await _http.PutAsync($"api/v1/packages/{Uri.EscapeDataString(name)}/{Uri.EscapeDataString(version)}", content, ct);
        await ThrowIfError(response, ct);
        return await response.Content.ReadFromJsonAsync<PublishResult>(JsonOptions, ct);
    }

    private static async Task ThrowIfError(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        // Error bodies are read without the NodaTime options; if the body is not JSON or has no error
        // message (a gateway's error page, say) the status code is reported instead.
        ApiErrorResponse? error = null;
        try
        {
            // A body that parses but has no error field leaves error.Error null, which also falls
            // back to the status message.
            error = await response.Content.ReadFromJsonAsync<ApiErrorResponse>(ct);
        }
        catch (JsonException)
        {
        }
        throw new RegistryException(error?.Error ?? $"Registry request failed with status {(int)response.StatusCode}.");
    }

    public void Dispose() => _http.Dispose();
}

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DotPM.Tests;

/// <summary>
/// A temporary folder with its own HOME, in which the built dotpm runs as a child process, as a user would run it.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("dotpm-test-").FullName;
    public string Home => Dir("home");
    /// <summary>Handed to dotpm as DOTPM_REGISTRY; null leaves it unset.</summary>
    public string? Registry { get; set; }

    public string Dir(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    public (int Exit, string Output) Dotpm(string dir, params string[] args)
    {
        var start = Start("dotpm.dll", args);
        start.WorkingDirectory = dir;
        start.RedirectStandardError = true;
        start.Environment["HOME"] = Home;
        if (Registry is null) start.Environment.Remove("DOTPM_REGISTRY");
        else start.Environment["DOTPM_REGISTRY"] = Registry;
        using Process process = Process.Start(start)!;
        Task<string> errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd() + errors.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    public static ProcessStartInfo Start(string assembly, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        return start;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

/// <summary>The registry stand-in from stubs/, started on a free loopback port with its own package folder.</summary>
internal sealed class RegistryProcess : IDisposable
{
    private readonly Process _process;
    public string Url { get; }
    public string ApiKey { get; } = "";

    public RegistryProcess(string storage)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        _process = Process.Start(Sandbox.Start("Registry.dll", "--storage", storage, "--urls", Url))!;
        // The key is printed before the server listens; reading stops once it does.
        string? line;
        while ((line = _process.StandardOutput.ReadLine()) is not null && !line.Contains("Now listening on"))
            if (line.StartsWith("API key: ")) ApiKey = line["API key: ".Length..];
        _ = _process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}

/*
 * Resolves the direct dependencies against the registry, downloads each resolved package, checks
 * its SHA-256, extracts it into dotpm_packages/<name>, and then writes the lock file. RunAsync
 * gives InstallPlanBuilder a lookup built on RegistryClient.GetPackageAsync and returns 1 if the
 * plan has any errors. Otherwise it installs packages one at a time in ordinal name order and
 * returns 1 at the first registry failure. The lock file is saved only after every package has
 * installed, so a failed run leaves any earlier lock file as it was, although packages extracted
 * before the failure stay on disk.
 */
using DotPM.Cli.Config;
using DotPM.Core.Graph;
using Spectre.Console;
using System.Security.Cryptography;

namespace DotPM.Cli;

// Drives a full dependency install: resolve the graph against the registry, download each package
// into dotpm_packages/, and (re)write dotpm.lock.toml. Versions only matter here transiently — once
// resolved and verified they're recorded in the project's lock file.
public static class Installer
{
    public const string PackagesDir = "dotpm_packages";

    public static async Task<int> RunAsync(
        IReadOnlyDictionary<string, string> dependencies,
        RegistryClient client,
        string projectDir,
        CancellationToken cancellationToken)
    {
        InstallPlan plan = await AnsiConsole.Status()
            .StartAsync("Resolving dependencies...", async _ =>
                await InstallPlanBuilder.BuildAsync(dependencies, CreateLookup(client), cancellationToken));

        if (plan.Errors.Count > 0)
        {
            AnsiConsole.MarkupLine("[red]Dependency resolution failed:[/]");
            foreach (string error in plan.Errors)
                AnsiConsole.MarkupLine($"[red]  - {error}[/]");
            return 1;
        }

        AnsiConsole.MarkupLine($"[green]Resolved {plan.Packages.Count} package{(plan.Packages.Count == 1 ? "" : "s")}:[/]");
        foreach ((string name, ResolvedPackage package) in plan.Packages.OrderBy(p => p.Key, StringComparer.Ordinal))
            AnsiConsole.MarkupLine($"  [cyan]{name}[/] [dim]{package.Version}[/]");

        string lockPath = Path.Combine(projectDir, LockFile.FileName);
        string packagesRoot = Path.Combine(projectDir, PackagesDir);

        // The requirements are copied, so the lock's dependencies section records exactly what
        // this run was asked to resolve.
        var lockFile = new LockFile { Dependencies = new Dictionary<string, string>(dependencies) };

        foreach ((string name, ResolvedPackage package) in plan.Packages.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            try
            {
                // Only RegistryException is caught, and a checksum mismatch is raised as one, so
                // it is reported the same way. I/O or archive exceptions propagate out of
                // RunAsync.
                await DownloadAsync(client, name, package, packagesRoot, cancellationToken);
            }
            catch (RegistryException ex)
            {
                AnsiConsole.MarkupLine($"[red]Failed to install {name}@{package.Version}: {ex.Message}[/]");
                return 1;
            }

            lockFile.Packages.Add(new LockedPackage(name, package.Version, package.Sha256));
            AnsiConsole.MarkupLine($"[green]Installed {name}@{package.Version}[/]");
        }

        lockFile.Save(lockPath);
        AnsiConsole.MarkupLine($"[green]Wrote {LockFile.FileName}.[/]");
        return 0;
    }

    /// <summary>
    /// Returns null when the registry reports the package as unknown (404), so the builder can tell
    /// that case apart from a package with versions. Every version is passed on with its yanked
    /// flag and is not filtered here.
    /// </summary>
    private static Func<string, Task<IReadOnlyList<PackageCandidate>?>> CreateLookup(RegistryClient client)
        => async name =>
        {
            DotPM.Core.Api.PackageDetail? detail = await client.GetPackageAsync(name);
            if (detail is null) return null;

            return detail.Versions.Select(v => new PackageCandidate(v.Version, v.Dependencies, v.Sha256, v.Yanked)).ToList();
        };

    private static async Task DownloadAsync(RegistryClient client, string name, ResolvedPackage package, string packagesRoot, CancellationToken cancellationToken)
    {
        await AnsiConsole.Status().StartAsync($"Downloading {name}@{package.Version}...", async _ =>
        {
            await using Stream stream = await client.DownloadAsync(name, package.Version, cancellationToken);
            // The whole tarball is buffered in memory so the same bytes can be hashed and then
            // extracted without a second download; this is why Position is reset to 0 before each
            // pass.
            using var buffered = new MemoryStream();
            await stream.CopyToAsync(buffered, cancellationToken);
            buffered.Position = 0;

            // The hex digest is lowercased and compared without regard to case, so a hash recorded
            // in uppercase also matches.
            string actualSha256 = Convert.ToHexString(await SHA256.HashDataAsync(buffered, cancellationToken)).ToLowerInvariant();
            if (!string.Equals(actualSha256, package.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new RegistryException($"Checksum mismatch: expected {package.Sha256}, got {actualSha256}.");

            buffered.Position = 0;
            string destination = Path.Combine(packagesRoot, name);
            // The old directory is removed only after the checksum passes, so files from a
            // previously installed version do not mix with the new ones. A mismatch leaves the
            // existing copy untouched.
            if (Directory.Exists(destination))
                Directory.Delete(destination, recursive: true);
            Archive.ExtractTarGz(buffered, destination);
        });
    }
}

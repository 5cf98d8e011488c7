using System.Formats.Tar;
using System.IO;
using System.IO.Compression;

namespace DotPM.Cli;

/// <summary>
/// Packs a package directory into a `.tar.gz`, and extracts such an archive again.
///
/// Excluded at any depth: `dotpm_packages`, `build`, `.git`, `bin`, `obj`.
/// Excluded at the root: `dotpm.lock.toml`.
/// </summary>
public static class Archive
{
    /// <summary>
    /// Matched by exact, case-sensitive name at every depth, so a nested `src/build` folder is
    /// skipped as well as the root one.
    /// </summary>
    private static readonly string[] ExcludedDirNames = ["dotpm_packages", "build", ".git", "bin", "obj"];
    private const string LockFileName = "dotpm.lock.toml";

    public static void CreateTarGz(string sourceDirectory, string destinationFile)
    {
        // TarFile.CreateFromDirectory has no exclusion API, so stage a filtered copy first.
        string staging = Directory.CreateTempSubdirectory("dotpm-publish-").FullName;
        try
        {
            CopyFiltered(sourceDirectory, staging);

            using var output = File.Create(destinationFile);
            using var gzip = new GZipStream(output, CompressionLevel.Optimal);
            TarFile.CreateFromDirectory(staging, gzip, includeBaseDirectory: false);
        }
        finally
        {
            // Runs even when copying or packing throws, so no staging copy is left behind.
            Directory.Delete(staging, recursive: true);
        }
    }

    public static void ExtractTarGz(Stream tarGzStream, string destinationDirectory)
    {
        using var gunzip = new GZipStream(tarGzStream, CompressionMode.Decompress);
        Directory.CreateDirectory(destinationDirectory);
        // Existing files are replaced; directories already there are kept, not cleared.
        TarFile.ExtractToDirectory(gunzip, destinationDirectory, overwriteFiles: true);
    }

    private static void CopyFiltered(string sourceDir, string destDir, bool atRoot = true)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(sourceDir))
        {
            var name = Path.GetFileName(entry);
            if (Directory.Exists(entry))
            {
                if (ExcludedDirNames.Contains(name))
                    continue;
                var subDest = Path.Combine(destDir, name);
                Directory.CreateDirectory(subDest);
                CopyFiltered(entry, subDest, atRoot: false);
            }
            else if (!atRoot || name != LockFileName)
            {
                // Idempotent; the directory already exists from the caller.
                Directory.CreateDirectory(destDir);
                File.Copy(entry, Path.Combine(destDir, name));
            }
        }
    }
}

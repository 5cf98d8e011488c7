using System;
using System.Security.Cryptography;
using System.Text;

namespace DotPM.Core.Security;

/// <summary>API key generation and hashing for the registry.</summary>
/// <remarks>
/// Keys are hashed with PBKDF2-HMAC-SHA256 under a fixed salt, so only the
/// hash needs to be stored.
/// </remarks>
public static class ApiKeys
{
    /// <summary>
    /// Changing the iteration count, length or salt changes every hash, so stored hashes would no
    /// longer match their keys.
    /// </summary>
    private const int Iterations = 210_000;
    private const int HashLengthBytes = 32;

    /// <summary>
    /// The salt is the same for every key, so equal keys always hash to equal strings and a stored
    /// hash can be found by hashing the presented key.
    /// </summary>
    private static readonly byte[] Salt =
        Encoding.UTF8.GetBytes("dotpm-registry-api-key-v1");

    /// <summary>Generates a fresh API key: "dpm_" + 32 random bytes, hex-encoded.</summary>
    public static string Generate()
    {
        // The key body reuses the hash length: 32 random bytes give 64 hex characters, so a key is
        // 68 characters long with its prefix.
        Span<byte> bytes = stackalloc byte[HashLengthBytes];
        RandomNumberGenerator.Fill(bytes);
        return "dpm_" + Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>Hashes an API key for storage / comparison.</summary>
    public static string Hash(string apiKey)
    {
        // The result is 32 bytes, returned as 64 lowercase hex characters.
        var derived = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(apiKey),
            Salt,
            Iterations,
            HashAlgorithmName.SHA256,
            HashLengthBytes);
        return Convert.ToHexString(derived).ToLowerInvariant();
    }
}

/*
 * Computes SHA-256 digests of byte arrays, UTF-8 strings, streams and files, all returned as
 * lowercase hexadecimal text through one shared conversion, so equal content gives equal strings
 * whatever form it arrived in.
 */
using System.Security.Cryptography;
using System.Text;

namespace Emds.Core.Provenance;

public static class Sha256Hasher
{
    public static string HashBytes(byte[] bytes)
    {
        return ToLowerHex(SHA256.HashData(bytes));
    }

    public static string HashString(string value)
    {
        return HashBytes(Encoding.UTF8.GetBytes(value));
    }

    public static string HashStream(Stream stream)
    {
        return ToLowerHex(SHA256.HashData(stream));
    }

    public static async Task<string> HashFileAsync(string path, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(path);
        // The file stream is read and hashed asynchronously; cancelling ct stops the read.
        var hash = await SHA256.HashDataAsync(stream, ct);
        return ToLowerHex(hash);
    }

    private static string ToLowerHex(byte[] bytes)
    {
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}

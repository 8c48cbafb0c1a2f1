using System.Security.Cryptography;

namespace CageSetup.WinUI.Core;

/// <summary>
/// File checksums as lower-case hex. The file is streamed through the hash, so the 14.9 GB asset
/// archive costs time but no memory; errors reach the caller.
/// </summary>
public static class HashHelper
{
    public static string Sha1(string path) => Hash(path, SHA1.HashData);

    public static string Sha256(string path) => Hash(path, SHA256.HashData);

    private static string Hash(string path, Func<Stream, byte[]> hash)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(hash(stream)).ToLowerInvariant();
    }
}

/*
 * Computes lowercase hexadecimal SHA-256 digests, 64 characters long; the string overload hashes
 * the text's UTF-8 bytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace AldeVik.Core.Integrity;

public static class Sha256Hasher
{
    public static string ComputeHex(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return ComputeHex(Encoding.UTF8.GetBytes(value));
    }

    public static string ComputeHex(ReadOnlySpan<byte> value) =>
        Convert.ToHexStringLower(SHA256.HashData(value));
}

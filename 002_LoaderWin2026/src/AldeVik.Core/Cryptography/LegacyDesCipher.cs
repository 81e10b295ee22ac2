using System.Security.Cryptography;
using System.Text;

namespace AldeVik.Core.Cryptography;

/// <summary>
/// Implements the original DES/CBC format: PKCS7 padded UTF-8 text
/// encoded with standard Base64 and no MAC or AEAD metadata.
/// </summary>
public static class LegacyDesCipher
{
    private static readonly byte[] Key = Encoding.ASCII.GetBytes("KEY_HERE");

    private static readonly byte[] Iv = Encoding.ASCII.GetBytes("IV__HERE");

    private static readonly UTF8Encoding Utf8WithoutBom = new(encoderShouldEmitUTF8Identifier: false);

    public static string EncryptToBase64(string plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        using DES des = DES.Create();
        using MemoryStream output = new();
        using (CryptoStream crypto = new(
            output,
            des.CreateEncryptor(Key, Iv),
            CryptoStreamMode.Write,
            leaveOpen: true))
        using (StreamWriter writer = new(crypto, Utf8WithoutBom, bufferSize: 1024, leaveOpen: false))
        {
            writer.Write(plaintext);
        }

        return Convert.ToBase64String(output.ToArray());
    }

    public static string DecryptFromBase64(string ciphertext)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ciphertext);

        byte[] ciphertextBytes = Convert.FromBase64String(ciphertext);
        using DES des = DES.Create();
        using MemoryStream input = new(ciphertextBytes);
        using CryptoStream crypto = new(
            input,
            des.CreateDecryptor(Key, Iv),
            CryptoStreamMode.Read);
        using StreamReader reader = new(crypto, Utf8WithoutBom, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }
}

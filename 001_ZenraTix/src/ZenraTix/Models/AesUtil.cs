/*
 * Encrypts and decrypts data with AES in two families. The AesModel overloads shape string keys
 * and IVs into 32 and 16 bytes and run the cipher through a CryptoStream. They return null when
 * that stream work fails. The string overloads wrap them with CBC, PKCS7, UTF-8 text and Base64,
 * and turn every failure into an empty string. EncryptShort and DecryptShort instead use a fixed
 * IV of sixteen zero bytes, the platform's default mode and padding, and Base62 text, and they let
 * exceptions reach the caller.
 */
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace ZenraTix.Models;

/// <summary>
/// Aes encryption and decryption class.
/// </summary>
internal class AesUtil
{
    /// <summary>
    /// Encrypt the text using Aes.
    /// </summary>
    /// <param name="aesModel">Aes parameters</param>
    /// <returns>Encrypted text</returns>
    public static byte[]? Encrypt(AesModel aesModel)
    {
        // Create a 32 byte (256 bit) key
        byte[] keyBytes = new byte[32];
        // PadRight fills the key with spaces to 32 characters, and Array.Copy takes only the first
        // 32 UTF-8 bytes. For example, "abc" becomes abc plus 29 spaces, and a longer key or one
        // with multi-byte characters is cut at byte 32.
        byte[] sourceKeyBytes = Encoding.UTF8.GetBytes(aesModel.Key.PadRight(keyBytes.Length));
        Array.Copy(sourceKeyBytes, keyBytes, keyBytes.Length);

        // Create a 16 byte (128 bit) IV
        byte[] ivBytes = new byte[16];
        // The IV follows the same rule at 16 bytes, so the default empty iv of the string
        // overloads becomes 16 space bytes.
        byte[] sourceIVBytes = Encoding.UTF8.GetBytes(aesModel.IV.PadRight(ivBytes.Length));
        Array.Copy(sourceIVBytes, ivBytes, ivBytes.Length);

        // Encrypt the data
        Aes aesAlg = Aes.Create();
        aesAlg.Mode = aesModel.Mode;
        aesAlg.Padding = aesModel.Padding;
        aesAlg.Key = keyBytes;
        aesAlg.IV = ivBytes;
        byte[]? result = null;

        // Only the stream work is guarded here; a null Key or IV has already thrown at PadRight.
        try
        {
            using MemoryStream memoryStream = new MemoryStream();
            using CryptoStream cryptoStream = new(memoryStream, aesAlg.CreateEncryptor(), CryptoStreamMode.Write);
            cryptoStream.Write(aesModel.Data!, 0, aesModel.Data!.Length);
            // FlushFinalBlock pads and writes the last block before the buffer is read; without it
            // the output would lack its final block.
            cryptoStream.FlushFinalBlock();
            result = memoryStream.ToArray();
        }
        catch
        {
            // ignore encryption failure
        }

        return result;
    }

    /// <summary>
    /// Decrypt the encrypted text using Aes.
    /// </summary>
    /// <param name="aesModel">Aes parameters</param>
    /// <returns>Decrypted text</returns>
    public static byte[]? Decrypt(AesModel aesModel)
    {
        // Create a 32 byte (256 bit) key
        byte[] keyBytes = new byte[32];
        byte[] sourceKeyBytes = Encoding.UTF8.GetBytes(aesModel.Key.PadRight(keyBytes.Length));
        Array.Copy(sourceKeyBytes, keyBytes, keyBytes.Length);

        // Create a 16 byte (128 bit) IV
        byte[] ivBytes = new byte[16];
        byte[] sourceIVBytes = Encoding.UTF8.GetBytes(aesModel.IV.PadRight(ivBytes.Length));
        Array.Copy(sourceIVBytes, ivBytes, ivBytes.Length);

        // Decrypt the data
        Aes aesAlg = Aes.Create();
        aesAlg.Mode = aesModel.Mode;
        aesAlg.Padding = aesModel.Padding;
        aesAlg.Key = keyBytes;
        aesAlg.IV = ivBytes;
        byte[]? result = null;

        try
        {
            using MemoryStream memoryStream = new MemoryStream(aesModel.Data!);
            using CryptoStream cryptoStream = new(memoryStream, aesAlg.CreateDecryptor(), CryptoStreamMode.Read);
            using MemoryStream resultStream = new();

            // Decrypted bytes are copied in chunks of up to 1 MiB until Read returns 0, since the
            // plaintext length is not known in advance.
            byte[] readBuffer = new byte[1048576];
            int readSize;
            while ((readSize = cryptoStream.Read(readBuffer, 0, readBuffer.Length)) > 0)
            {
                resultStream.Write(readBuffer, 0, readSize);
            }

            result = resultStream.ToArray();
        }
        catch
        {
            // ignore decryption failure
        }

        return result;
    }

    /// <summary>
    /// Encrypt the text using Aes.
    /// </summary>
    /// <param name="data">The text that is to be encrypted</param>
    /// <param name="key">The encryption key</param>
    /// <param name="iv">The offset value that the encryption operation starts</param>
    /// <returns>Encrypted text</returns>
    public static string Encrypt(string data, string key, string iv = "")
    {
        try
        {
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);
            // CBC with PKCS7 is fixed here to match Decrypt(string, ...), and the same key and iv
            // strings must be passed to both.
            byte[]? result = Encrypt(new() { Data = dataBytes, Key = key, IV = iv, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 });
            if (result == null)
            {
                return string.Empty;
            }
            return Convert.ToBase64String(result);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Decrypt the encrypted text using Aes.
    /// </summary>
    /// <param name="data">The text that is to be decrypted</param>
    /// <param name="key">The decryption key</param>
    /// <param name="iv">The offset value that the decryption operation starts</param>
    /// <returns>Decrypted text</returns>
    public static string Decrypt(string data, string key, string iv = "")
    {
        try
        {
            // Invalid Base64 throws here and is caught below, which gives the same empty result as
            // a failed decryption.
            byte[] dataBytes = Convert.FromBase64String(data);
            byte[]? result = Decrypt(new() { Data = dataBytes, Key = key, IV = iv, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 });
            if (result == null)
            {
                return "";
            }
            return Encoding.UTF8.GetString(result);
        }
        catch
        {
            return string.Empty;
        }
    }

    # region Encrypt and decrypt for API security

    /// <summary>
    /// compress encryption
    /// </summary>
    public static string EncryptShort(string plainText, string key)
    {
        var encryptedBytes = AesEncryptToBytes(plainText, key);
        return ToBase62(encryptedBytes);
    }

    /// <summary>
    /// compress decryption
    /// </summary>
    public static string DecryptShort(string cipherText, string key)
    {
        // Unlike the string Decrypt, an invalid character or a wrong key throws to the caller
        // instead of giving an empty string.
        byte[] encryptedBytes = FromBase62(cipherText);

        return AesDecryptFromBytes(encryptedBytes, key);
    }

    private static byte[] AesEncryptToBytes(string plainText, string key)
    {
        using var aes = Aes.Create();
        // The key is padded and cut to 32 characters before encoding, so it is 32 bytes only when
        // those characters are single-byte in UTF-8. The zero IV is repeated in
        // AesDecryptFromBytes, so no IV travels with the text.
        aes.Key = Encoding.UTF8.GetBytes(key.PadRight(32).Substring(0, 32));
        aes.IV = new byte[16];

        using MemoryStream ms = new();
        using CryptoStream cs = new(ms, aes.CreateEncryptor(), CryptoStreamMode.Write);
        var rawData = Encoding.UTF8.GetBytes(plainText);
        cs.Write(rawData, 0, rawData.Length);
        cs.FlushFinalBlock();
        return ms.ToArray();
    }

    private static string AesDecryptFromBytes(byte[] cipherBytes, string key)
    {
        using var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes(key.PadRight(32).Substring(0, 32));
        aes.IV = new byte[16];

        using var ms = new MemoryStream(cipherBytes);
        using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
        // StreamReader reads the decrypted bytes as UTF-8 by default, which matches the encoding
        // used in AesEncryptToBytes.
        using var sr = new StreamReader(cs);
        return sr.ReadToEnd();
    }

    /// <summary>
    /// Digit values run from 0 to 61: digits first, then lowercase, then uppercase, so index 61 is
    /// 'Z'.
    /// </summary>
    private const string Base62Chars = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>
    /// Reads the bytes as one little-endian unsigned integer; the appended zero byte keeps
    /// BigInteger from reading a set top bit as negative. Digits come out least significant first
    /// and are inserted at the front, so {61} gives "Z" and {62} gives "10". Trailing zero bytes
    /// add nothing to the value and are lost.
    /// </summary>
    private static string ToBase62(byte[] bytes)
    {
        // Ensure positive BigInteger
        var value = new BigInteger(bytes.Concat(new byte[] { 0 }).ToArray());
        var sb = new StringBuilder();

        while (value > 0)
        {
            value = BigInteger.DivRem(value, 62, out var rem);
            sb.Insert(0, Base62Chars[(int)rem]);
        }
        return sb.ToString();
    }

    private static byte[] FromBase62(string base62)
    {
        BigInteger value = BigInteger.Zero;
        foreach (char c in base62)
        {
            int idx = Base62Chars.IndexOf(c);
            if (idx < 0) throw new FormatException("Invalid Base62 character.");
            // This builds the value one digit at a time: "10" gives 0*62+1 = 1, then 1*62+0 = 62.
            value = value * 62 + idx;
        }

        byte[] result = value.ToByteArray();
        // ToByteArray adds a zero sign byte when the top bit of the last byte is set, and dropping
        // one trailing zero removes it.
        if (result.Length > 1 && result[^1] == 0)
            Array.Resize(ref result, result.Length - 1);

        // pad to multiple of 16
        int padding = result.Length % 16;
        // The AES output here is whole 16-byte blocks, so zeros are appended up to a multiple of
        // 16. This restores the trailing zero bytes that ToBase62 dropped; for example, 15 bytes
        // grow to 16.
        if (padding != 0)
            Array.Resize(ref result, result.Length + (16 - padding));

        return result;
    }

    # endregion

    /// <summary>
    /// Holds the input for the AesModel overloads: Data is the plaintext or ciphertext bytes, Key
    /// and IV are strings shaped into 32 and 16 bytes, and Mode and Padding are applied unchanged.
    /// </summary>
    public class AesModel
    {
        public byte[] Data { get; set; }

        public string Key { get; set; }

        public string IV { get; set; }

        public CipherMode Mode { get; set; }

        public PaddingMode Padding { get; set; }
    }
}

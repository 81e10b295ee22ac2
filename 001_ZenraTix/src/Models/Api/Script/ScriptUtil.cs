/*
 * Encrypts strings with LegacyDesCipher to Base64 and decrypts them back; Decode logs any failure,
 * optionally tagged with context, and returns an empty string instead of throwing.
 */
using System;
using AldeVik.Core.Cryptography;

namespace ZenraTix.Models.Api.Script;

internal class ScriptUtil
{
    public static string Encode(string data)
    {
        return LegacyDesCipher.EncryptToBase64(data);
    }

    public static string Decode(string data, string context = "")
    {
        try
        {
            return LegacyDesCipher.DecryptFromBase64(data);
        }
        catch (Exception e)
        {
            var logContext = string.IsNullOrWhiteSpace(context) ? "Decode Script Error!" : $"Decode Script Error! {context}";
            QiLog.error(e, logContext);
            return string.Empty;
        }

    }
}

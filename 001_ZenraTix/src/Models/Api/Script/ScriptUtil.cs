using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZenraTix.Models.Api.Script;

internal class ScriptUtil
{
    private const string KEY_64 = "YOUR_KEY";
    private const string IV_64 = "YOUR_IV_";

    public static string Encode(string data)
    {
        byte[] byKey = Encoding.ASCII.GetBytes(KEY_64);
        byte[] iv = Encoding.ASCII.GetBytes(IV_64);
        var cryptoProvider = DES.Create();

        var ms = new MemoryStream();
        var cst = new CryptoStream(ms, cryptoProvider.CreateEncryptor(byKey, iv), CryptoStreamMode.Write);
        var sw = new StreamWriter(cst);
        sw.Write(data);
        sw.Flush();
        cst.FlushFinalBlock();
        sw.Flush();
        return Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length);
    }

    public static string Decode(string data, string context = "")
    {
        byte[] byKey = Encoding.ASCII.GetBytes(KEY_64);
        byte[] iv = Encoding.ASCII.GetBytes(IV_64);

        try
        {
            var inputByteArray = Convert.FromBase64String(data);


            var cryptoProvider = DES.Create();
            var ms = new MemoryStream(inputByteArray);
            var cst = new CryptoStream(ms, cryptoProvider.CreateDecryptor(byKey, iv), CryptoStreamMode.Read);
            var sr = new StreamReader(cst);
            return sr.ReadToEnd();
        }
        catch (Exception e)
        {
            var logContext = string.IsNullOrWhiteSpace(context) ? "Decode Script Error!" : $"Decode Script Error! {context}";
            QiLog.error(e, logContext);
            return string.Empty;
        }

    }
}

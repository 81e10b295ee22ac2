using Newtonsoft.Json;
using System.Threading.Tasks;

namespace ZenraTix.Models.Api.Script;

internal class ScriptApi
{
    private RestApi _api;
    private readonly string _getScriptTextUrl;
    private readonly string _getScriptText2Url;

    public ScriptApi()
    {
        _api = new RestApi();
        var currLine = new CurrLine();
        var appApiWeb = currLine.getWebApiUrl();
        _getScriptTextUrl = $"{appApiWeb}clientscript/getscripttext";
        _getScriptText2Url = $"{appApiWeb}clientscript/getscripttext2";
    }

    private RestApi getRestApi()
    {
        return _api ??= new RestApi();
    }

    /// <summary>
    /// 从服务端获取脚本(解密后的文本)，失败返回空
    /// </summary>
    public Task<string> getScriptText(string code)
    {
        return getScriptTextAsync(_getScriptTextUrl, code);
    }

    public Task<string> getScriptText2(string code)
    {
        return getScriptTextAsync(_getScriptText2Url, code);
    }

    private async Task<string> getScriptTextAsync(string url, string code)
    {
        try
        {
            var jsonStr = JsonConvert.SerializeObject(new GetScriptTextRequest { code = code });
            var json = await getRestApi().getWebApiResponse(url, jsonStr, true);
            if (string.IsNullOrEmpty(json))
            {
                return string.Empty;
            }
            var res = JsonConvert.DeserializeObject<GetScriptTextResponse>(json);
            if (res == null || !res.success || string.IsNullOrWhiteSpace(res.script))
            {
                QiLog.warn($"[Script] get script failed, code={code}, message={res?.message}");
                return string.Empty;
            }
            return ScriptUtil.Decode(res.script, code);
        }
        catch (Exception e)
        {
            QiLog.error(e, "Load Script Error! " + code);
            return string.Empty;
        }
    }
}

#region "Request-Class"

public class GetScriptTextRequest
{
    public string code { get; set; } = string.Empty;
}

#endregion

#region "Response-Class"

public class GetScriptTextResponse
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
    //Base64 DES 脚本文本
    public string script { get; set; } = string.Empty;
}

#endregion

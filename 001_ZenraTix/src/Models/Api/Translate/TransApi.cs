using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZenraTix.Models.Trans;

namespace ZenraTix.Models.Api.Translate;

internal class TransApi
{
    private RestApi _api;
    private readonly string _transUrl;
    private readonly string _batchTransUrl;

    public TransApi()
    {
        _api = new RestApi();
        var currLine = new CurrLine();
        var appApiWeb = currLine.getWebApiUrl();
        _transUrl = $"{appApiWeb}clienttrans/translate";
        _batchTransUrl = $"{appApiWeb}clienttrans/batchtranslate";
    }

    private RestApi getRestApi()
    {
        return _api ??= new RestApi();
    }

    /// <summary>
    /// 单条翻译
    /// </summary>
    public async Task<TransClientResponse> getTransAction(TransClientRequest req)
    {
        try
        {
            var jsonStr = JsonConvert.SerializeObject(req);
            var json = await getRestApi().getWebApiResponse(_transUrl, jsonStr, true);
            if (string.IsNullOrEmpty(json))
            {
                return new TransClientResponse { success = false, message = "翻译服务连接失败!" };
            }
            return JsonConvert.DeserializeObject<TransClientResponse>(json) ?? new TransClientResponse { success = false, message = "翻译失败!" };
        }
        catch (Exception e)
        {
            QiLog.error(e, "getTransAction is error!");
            return new TransClientResponse { success = false, message = "意外错误!" };
        }
    }

    /// <summary>
    /// 批量翻译
    /// </summary>
    public async Task<TransClientBatchResponse> getBatchTransAction(TransClientBatchRequest req)
    {
        try
        {
            var jsonStr = JsonConvert.SerializeObject(req);
            var json = await getRestApi().getWebApiResponse(_batchTransUrl, jsonStr, true);
            if (string.IsNullOrEmpty(json))
            {
                return new TransClientBatchResponse { success = false, message = "翻译服务连接失败!" };
            }
            return JsonConvert.DeserializeObject<TransClientBatchResponse>(json) ?? new TransClientBatchResponse { success = false, message = "翻译失败!" };
        }
        catch (Exception e)
        {
            QiLog.error(e, "getBatchTransAction is error!");
            return new TransClientBatchResponse { success = false, message = "意外错误!" };
        }
    }
}

#region "Request-Class"

public class TransClientRequest
{
    public string platform { get; set; } = string.Empty;
    public string userId { get; set; } = string.Empty;
    public string accountId { get; set; } = string.Empty;
    public string sourceLang { get; set; } = string.Empty;
    public string targetLang { get; set; } = string.Empty;
    public string sourceTxt { get; set; } = string.Empty;
}

public class TransClientBatchRequest
{
    public string platform { get; set; } = string.Empty;
    public string userId { get; set; } = string.Empty;
    public string accountId { get; set; } = string.Empty;
    public string sourceLang { get; set; } = string.Empty;
    public string targetLang { get; set; } = string.Empty;
    public List<BatchTransMessageRequestItem> sourceTxtList { get; set; } = new List<BatchTransMessageRequestItem>();
}

#endregion

#region "Response-Class"

public class TransClientResponse
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
    public string targetText { get; set; } = string.Empty;
}

public class TransClientBatchResponse
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
    public List<BatchTransMessageResponseItem> targetTextList { get; set; } = new List<BatchTransMessageResponseItem>();
}

#endregion

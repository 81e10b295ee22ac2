/*
 * Looks up a member's platforms and the language options of a platform account through a RestApi.
 * Each method serializes a request, posts it to one of two endpoint URLs, deserializes the reply
 * and returns success false on any exception. Both URLs start from a built-in base and are rebuilt
 * in the constructor when CurrLine reports a different one. getMemberPlatformList is asynchronous;
 * getMemberPlatformLangList uses the non-async RestApi call and returns its result directly.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenraTix.Models.Api.Platform;

internal class PlatformApi
{
    private static string _apiWebUrl = "https://api.example/";
    private RestApi _api;
    private readonly string _getMemberPlatformListUrl = $"{_apiWebUrl}platform/getmemberplatformlist";
    private readonly string _getMemberPlatformLangListUrl = $"{_apiWebUrl}platform/getmemberplatformlanglist";

    public PlatformApi()
    {
        // Created eagerly here, and _api is never reassigned in this class, so the fallback
        // creation in getRestApi is not reached after construction.
        _api = new RestApi();
        var currLine = new CurrLine();
        var appApiWeb = currLine.getWebApiUrl();
        // Any endpoint added to this class needs the same rebuild here, or it keeps the built-in
        // base.
        if (appApiWeb != _apiWebUrl)
        {
            _getMemberPlatformListUrl = $"{appApiWeb}platform/getmemberplatformlist";
            _getMemberPlatformLangListUrl = $"{appApiWeb}platform/getmemberplatformlanglist";
        }
    }

    private RestApi getRestApi()
    {
        return _api ??= new RestApi();
    }

    public async Task<GetMemberPlatformListResponse> getMemberPlatformList(GetMemberPlatformRequest req)
    {
        try
        {
            var jsonStr = JsonConvert.SerializeObject(req);
            var json = await getRestApi().getWebApiResponse(_getMemberPlatformListUrl, jsonStr, true);
            // On an empty reply this default carries success false and no items.
            var res = new GetMemberPlatformListResponse();
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<GetMemberPlatformListResponse>(json);
            }
            return res;
        }
        catch
        {
            return new GetMemberPlatformListResponse { success = false, message = "意外错误!" };
        }
    }

    /// <summary>
    /// The request runs synchronously through getWebApiResponseNotAsync, so the caller waits inside
    /// this call for the reply.
    /// </summary>
    public GetMemberPlatformLangResponse getMemberPlatformLangList(GetMemberPlatformLangRequest req)
    {
        try
        {
            var jsonStr = JsonConvert.SerializeObject(req);
            var json = getRestApi().getWebApiResponseNotAsync(_getMemberPlatformLangListUrl, jsonStr, true);
            var res = new GetMemberPlatformLangResponse();
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<GetMemberPlatformLangResponse>(json);
            }
            return res;
        }
        catch
        {
            return new GetMemberPlatformLangResponse { success = false, message = "意外错误!" };
        }
    }
}

#region "Request-Class"

public class GetMemberPlatformRequest
{
    public string userid { get; set; } = string.Empty;
}

public class GetMemberPlatformLangRequest
{
    public string accountid { get; set; } = string.Empty;
    public string sourceLang { get; set; } = string.Empty;
}

#endregion

#region "Response-Class"

public class GetMemberPlatformListResponse
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
    public List<MemberPlatformInfo> items { get; set; } = new List<MemberPlatformInfo>();
}

public class MemberPlatformInfo
{
    public string accountid { get; set; } = string.Empty;
    public string userid { get; set; } = string.Empty;
    public string platcode { get; set; } = string.Empty;
    public string platform { get; set; } = string.Empty;
}

public class GetMemberPlatformLangResponse
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
    public List<MemberPlatformLangInfo> items { get; set; } = new List<MemberPlatformLangInfo>();
}

public class MemberPlatformLangInfo
{
    public string code { get; set; } = string.Empty;
    public string text { get; set; } = string.Empty;
}

#endregion

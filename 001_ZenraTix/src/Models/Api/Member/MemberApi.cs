/*
 * Client for the member service, plus the request and response classes it sends and receives. Each
 * public method serializes a request with Newtonsoft.Json and posts it through one lazily created
 * RestApi to an endpoint URL, then deserializes the reply into a response type. The URLs start
 * from a built-in base, and the constructor rebuilds all of them when CurrLine reports a different
 * base. An empty reply yields the response class's default values. Every public method except
 * checkToken catches all exceptions and returns a preset failure object, or null for the balance
 * reminder state, so callers must inspect fields such as success, result, code or type instead of
 * expecting exceptions.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quaretia.Shared.Authentication;

namespace ZenraTix.Models.Api.Member;

internal class MemberApi
{
    /// <summary>
    /// Static so the instance field initializers below can interpolate it; those initializers run
    /// before the constructor body, so every URL first holds this built-in base.
    /// </summary>
    private static string _currWebUrl = "https://api.example/";
    /// <summary>
    /// Null until getRestApi first runs; after that one RestApi instance serves every call made on
    /// this MemberApi.
    /// </summary>
    private RestApi _api;
    private string _authUrl = $"{_currWebUrl}OAuth/token";
    private string _authCheckUrl = $"{_currWebUrl}OAuth/check";
    private string _authRefreshUrl = $"{_currWebUrl}OAuth/refresh";
    /// <summary>
    /// Readonly fields may still be assigned in the constructor, which is where the base override
    /// replaces these values.
    /// </summary>
    private readonly string _sendValidcodeUrl = $"{_currWebUrl}memberclient/sendregvalidcode";
    private readonly string _registUserUrl = $"{_currWebUrl}memberclient/regnewmember";
    private readonly string _sendForgetValidcodeUrl = $"{_currWebUrl}memberclient/sendforgetvalidcode";
    private readonly string _forgetValidUrl = $"{_currWebUrl}memberclient/forgetvalid";
    private readonly string _forgetSetNewPasswordUrl = $"{_currWebUrl}memberclient/forgetsetnewpassword";
    private string _setNewPasswordUrl = $"{_currWebUrl}memberclient/setnewpassword";
    private string _getMemberInfoUrl = $"{_currWebUrl}memberclient/getuserinfo";
    private string _getWelcomeInfoUrl = $"{_currWebUrl}memberclient/getwelcome";
    private string _setMemberInfoUrl = $"{_currWebUrl}memberclient/setuserinfo";
    private string _getMemberAccountListUrl = $"{_currWebUrl}memberclient/getuseraccountlist";
    private string _getMemberAccountInfoUrl = $"{_currWebUrl}memberclient/getuseraccountinfo";
    private string _getSubUserListUrl = $"{_currWebUrl}memberclient/getsubuserlist";
    private string _getSubUserInfoUrl = $"{_currWebUrl}memberclient/getsubuserinfo";
    private string _delSubUserUrl = $"{_currWebUrl}memberclient/delsubuserinfo";
    private string _setSubUserStatusUrl = $"{_currWebUrl}memberclient/setsubuserstatus";
    private string _saveSubUserInfoUrl = $"{_currWebUrl}memberclient/savesubuserinfo";
    private string _validUserTokenUrl = $"{_currWebUrl}memberclient/validusertoken";
    /// <summary>
    /// A new endpoint needs a field here and a matching line in the constructor's rebuild block, or
    /// it keeps the built-in base even when CurrLine returns another one.
    /// </summary>
    private string _balanceReminderStateUrl = $"{_currWebUrl}api/balance-reminder/state";

    public MemberApi()
    {
        // When CurrLine returns the same base, the initializer values are already correct and
        // nothing is rebuilt.
        var currLine = new CurrLine();
        var appApiWeb = currLine.getWebApiUrl();
        // Plain string equality, so a base that differs only by letter case or a trailing slash
        // still triggers the rebuild. Paths are appended directly, so the base has to end with a
        // slash: a base ending in /v2/ gives .../v2/OAuth/token.
        if (appApiWeb != _currWebUrl)
        {
            _authUrl = $"{appApiWeb}OAuth/token";
            _authCheckUrl = $"{appApiWeb}OAuth/check";
            _authRefreshUrl = $"{appApiWeb}OAuth/refresh";
            _sendValidcodeUrl = $"{appApiWeb}memberclient/sendregvalidcode";
            _registUserUrl = $"{appApiWeb}memberclient/regnewmember";
            _sendForgetValidcodeUrl = $"{appApiWeb}memberclient/sendforgetvalidcode";
            _forgetValidUrl = $"{appApiWeb}memberclient/forgetvalid";
            _forgetSetNewPasswordUrl = $"{appApiWeb}memberclient/forgetsetnewpassword";
            _setNewPasswordUrl = $"{appApiWeb}memberclient/setnewpassword";
            _getMemberInfoUrl = $"{appApiWeb}memberclient/getuserinfo";
            _getWelcomeInfoUrl = $"{appApiWeb}memberclient/getwelcome";
            _setMemberInfoUrl = $"{appApiWeb}memberclient/setuserinfo";
            _getMemberAccountListUrl = $"{appApiWeb}memberclient/getuseraccountlist";
            _getMemberAccountInfoUrl = $"{appApiWeb}memberclient/getuseraccountinfo";
            _getSubUserListUrl = $"{appApiWeb}memberclient/getsubuserlist";
            _getSubUserInfoUrl = $"{appApiWeb}memberclient/getsubuserinfo";
            _delSubUserUrl = $"{appApiWeb}memberclient/delsubuserinfo";
            _setSubUserStatusUrl = $"{appApiWeb}memberclient/setsubuserstatus";
            _saveSubUserInfoUrl = $"{appApiWeb}memberclient/savesubuserinfo";
            _validUserTokenUrl = $"{appApiWeb}memberclient/validusertoken";
            _balanceReminderStateUrl = $"{appApiWeb}api/balance-reminder/state";
        }
    }

    /// <summary>
    /// Lazy creation with ??=: the first call builds the RestApi and stores it in _api, and later
    /// calls return the stored instance.
    /// </summary>
    private RestApi getRestApi()
    {
        return _api ??= new RestApi();
    }

    /// <summary>
    /// Posts the credentials to the token endpoint. AuthRequest.plattype is not set here, so its
    /// class default is sent. A null or empty reply returns a fresh AuthResponse, which carries
    /// success false, the preset message and an empty AuthInfo. Any exception, including a reply
    /// that is not valid JSON, returns success false with a fixed retry message.
    /// </summary>
    public async Task<AuthResponse> login(string username, string password)
    {
        try
        {
            var authRequest = new AuthRequest { username = username, password = password };
            var jsonStr = JsonConvert.SerializeObject(authRequest);
            var json = await getRestApi().getWebApiResponse(_authUrl, jsonStr);
            var authResponse = new AuthResponse();
            if (!string.IsNullOrEmpty(json))
            {
                authResponse = JsonConvert.DeserializeObject<AuthResponse>(json);
            }
            return authResponse;
        }
        catch
        {
            return new AuthResponse { success = false, message = "意外错误或请求超时，请重试!" };
        }
    }

    /// <summary>
    /// Exchanges an existing token for a new AuthResponse. The platType default matches the one
    /// built into the request classes.
    /// </summary>
    public async Task<AuthResponse> refresh(string token, string platType = "PLAT-SUB-08")
    {
        try
        {
            var authRequest = new RefreshAuthRequest
            {
                token = token,
                plattype = platType
            };
            var jsonStr = JsonConvert.SerializeObject(authRequest);
            var json = await getRestApi().getWebApiResponse(_authRefreshUrl, jsonStr);
            var authResponse = new AuthResponse();
            // Stricter than login: a whitespace-only body also counts as no reply, and a body that
            // deserializes to null keeps the default response, so this method never returns null.
            if (!string.IsNullOrWhiteSpace(json))
            {
                var deserialized = JsonConvert.DeserializeObject<AuthResponse>(json);
                if (deserialized != null)
                {
                    authResponse = deserialized;
                }
            }
            return authResponse;
        }
        catch
        {
            return new AuthResponse { success = false, message = "意外错误或请求超时，请重试!" };
        }
    }

    /// <summary>
    /// Checks a token once against the check endpoint. There is no try/catch here, so any exception
    /// from the request or from the parser, including cancellation through cancellationToken,
    /// reaches the caller.
    /// </summary>
    public async Task<TokenCheckResult> checkToken(string token, string platType = "PLAT-SUB-08", System.Threading.CancellationToken cancellationToken = default)
    {
        var authRequest = new RefreshAuthRequest
        {
            token = token,
            plattype = platType
        };
        var jsonStr = JsonConvert.SerializeObject(authRequest);
        // The only request in this class that takes a cancellation token. The raw reply, possibly
        // empty, goes straight to TokenCheckResponseParser.Parse, which builds the result.
        var json = await getRestApi().getWebApiResponseOnce(_authCheckUrl, jsonStr, cancellationToken);
        return TokenCheckResponseParser.Parse(json);
    }

    /// <summary>
    /// Sends the caller's RegUserRequest unchanged. An empty reply yields a default BoolResponse,
    /// and any exception yields result false.
    /// </summary>
    public async Task<BoolResponse> regNewMember(RegUserRequest req)
    {
        try
        {
            var jsonStr = JsonConvert.SerializeObject(req);
            var json = await getRestApi().getWebApiResponse(_registUserUrl, jsonStr);
            var res = new BoolResponse();
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<BoolResponse>(json);
            }
            return res;
        }
        catch
        {
            return new BoolResponse { result = false, message = "意外错误!" };
        }
    }

    /// <summary>
    /// Requests a registration verification code by copying validType, assoval and timestamp into
    /// the validcode_ fields of the request.
    /// </summary>
    public async Task<BoolResponse> sendValidCode(int validType, string assoval, string timestamp)
    {
        try
        {
            var req = new RegValidCodeRequest
            {
                validcode_type = validType,
                validcode_assoval = assoval,
                validcode_timestamp = timestamp
            };
            var jsonStr = JsonConvert.SerializeObject(req);
            var json = await getRestApi().getWebApiResponse(_sendValidcodeUrl, jsonStr);
            var res = new BoolResponse();
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<BoolResponse>(json);
            }
            return res;
        }
        catch
        {
            return new BoolResponse { result = false, message = "意外错误!" };
        }
    }

    /// <summary>
    /// Same request shape as sendValidCode with the username added, posted to the
    /// forgotten-password code endpoint.
    /// </summary>
    public async Task<BoolResponse> sendForgetValidCode(string username, int validType, string assoval, string timestamp)
    {
        try
        {
            var req = new ForgetValidCodeRequest
            {
                validcode_username = username,
                validcode_type = validType,
                validcode_assoval = assoval,
                validcode_timestamp = timestamp
            };
            var jsonStr = JsonConvert.SerializeObject(req);
            var json = await getRestApi().getWebApiResponse(_sendForgetValidcodeUrl, jsonStr);
            var res = new BoolResponse();
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<BoolResponse>(json);
            }
            return res;
        }
        catch
        {
            return new BoolResponse { result = false, message = "意外错误!" };
        }
    }

    /// <summary>
    /// Submits the received code for a forgotten password. On the exception path the returned
    /// ForgetResponse1 keeps its defaults, success false and an empty userid, and only message is
    /// set.
    /// </summary>
    public async Task<ForgetResponse1> validForget(string username, int validType, string assoval, string validcode, string timestamp)
    {
        try
        {
            var req = new ForgetRequest1
            {
                forget_username = username,
                forget_type = validType,
                forget_code = validcode,
                forget_assoval = assoval,
                forget_timestamp = timestamp
            };
            var jsonStr = JsonConvert.SerializeObject(req);
            var json = await getRestApi().getWebApiResponse(_forgetValidUrl, jsonStr);
            var res = new ForgetResponse1();
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<ForgetResponse1>(json);
            }
            return res;
        }
        catch
        {
            return new ForgetResponse1 { message = "意外错误!" };
        }
    }

    /// <summary>
    /// Sets a new password by user id, with no old password. Like the other registration and
    /// recovery calls, it does not pass true as the third getWebApiResponse argument.
    /// </summary>
    public async Task<BoolResponse> setForgetNewPassword(string userid, string newpassword, string timestamp)
    {
        try
        {
            var req = new ForgetRequest2
            {
                forget_userid = userid,
                forget_newpassword = newpassword,
                forget_timestamp = timestamp
            };
            var jsonStr = JsonConvert.SerializeObject(req);
            var json = await getRestApi().getWebApiResponse(_forgetSetNewPasswordUrl, jsonStr);
            var res = new BoolResponse();
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<BoolResponse>(json);
            }
            return res;
        }
        catch
        {
            return new BoolResponse { result = false, message = "意外错误!" };
        }
    }

    /// <summary>
    /// Changes the password of a user who supplies the old one. It passes true as the third
    /// getWebApiResponse argument, as do the account-scoped calls that follow.
    /// </summary>
    public async Task<BoolResponse> setNewPassword(string userid, string oldPassword, string newPassword)
    {
        try
        {
            var req = new SetNewPasswordRequest
            {
                userid = userid,
                oldpassword = oldPassword,
                newpassword = newPassword
            };
            var jsonStr = JsonConvert.SerializeObject(req);
            var json = await getRestApi().getWebApiResponse(_setNewPasswordUrl, jsonStr, true);
            var res = new BoolResponse();
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<BoolResponse>(json);
            }
            return res;
        }
        catch
        {
            return new BoolResponse { result = false, message = "意外错误!" };
        }
    }

    /// <summary>
    /// If the reply is empty, the result keeps its class defaults: success true, message ok, type
    /// success, an empty userinfo and no accounts. An empty reply therefore reads as a success with
    /// no data; only the catch path sets success false and type error.
    /// </summary>
    public async Task<MemberClientWelComeResponse> getMemberWelcomeInfo(string userid)
    {
        try
        {
            var reqData = new GetMemberInfoRequest();
            reqData.user_id = userid;
            var jsonStr = JsonConvert.SerializeObject(reqData);
            var json = await getRestApi().getWebApiResponse(_getWelcomeInfoUrl, jsonStr, true);
            var res = new MemberClientWelComeResponse();
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<MemberClientWelComeResponse>(json);
            }
            return res;
        }
        catch
        {
            return new MemberClientWelComeResponse { success = false, message = "意外错误!", type = "error" };
        }
    }

    /// <summary>
    /// Reuses GetMemberInfoRequest. As with the welcome call, an empty reply gives success true
    /// with an empty accounts list.
    /// </summary>
    public async Task<MemberClientAccountListResponse> getMemberAccountList(string userid)
    {
        try
        {
            var reqData = new GetMemberInfoRequest();
            reqData.user_id = userid;
            var jsonStr = JsonConvert.SerializeObject(reqData);
            var json = await getRestApi().getWebApiResponse(_getMemberAccountListUrl, jsonStr, true);
            var res = new MemberClientAccountListResponse();
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<MemberClientAccountListResponse>(json);
            }
            return res;
        }
        catch
        {
            return new MemberClientAccountListResponse { success = false, message = "意外错误!", type = "error" };
        }
    }

    /// <summary>
    /// Sends both the user id and the account id. When the reply is empty, info is a default
    /// MemberClientAccountInfo.
    /// </summary>
    public async Task<MemberClientAccountInfoResponse> getMemberAccountInfo(string userid, string accountId)
    {
        try
        {
            var reqData2 = new GetMemberAccountInfoRequest();
            reqData2.user_id = userid;
            reqData2.user_accountid = accountId;
            var jsonStr = JsonConvert.SerializeObject(reqData2);
            var json = await getRestApi().getWebApiResponse(_getMemberAccountInfoUrl, jsonStr, true);
            var res = new MemberClientAccountInfoResponse();
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<MemberClientAccountInfoResponse>(json);
            }
            return res;
        }
        catch
        {
            return new MemberClientAccountInfoResponse { success = false, message = "意外错误!", type = "error" };
        }
    }

    /// <summary>
    /// Same request as the welcome and account-list calls, sent to the user-info endpoint.
    /// </summary>
    public async Task<MemberClientInfoResponse> getMemberInfo(string userid)
    {
        try
        {
            var reqData = new GetMemberInfoRequest();
            reqData.user_id = userid;
            var jsonStr = JsonConvert.SerializeObject(reqData);
            var json = await getRestApi().getWebApiResponse(_getMemberInfoUrl, jsonStr, true);
            var res = new MemberClientInfoResponse();
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<MemberClientInfoResponse>(json);
            }
            return res;
        }
        catch
        {
            return new MemberClientInfoResponse { success = false, message = "意外错误!", type = "error" };
        }
    }

    /// <summary>
    /// The catch path returns code 200 together with type error, so a caller must check type or
    /// message, not code, to detect that this call failed.
    /// </summary>
    public async Task<BoolResponse> setMemberInfo(SetUserInfoRequest request)
    {
        try
        {
            var jsonStr = JsonConvert.SerializeObject(request);
            var json = await getRestApi().getWebApiResponse(_setMemberInfoUrl, jsonStr, true);
            var res = new BoolResponse();
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<BoolResponse>(json);
            }
            return res;
        }
        catch
        {
            return new BoolResponse { code = 200, message = "意外错误!", type = "error" };
        }
    }

    /// <summary>
    /// Posts the caller's sub-user request to the save endpoint. Failures are reported the same way
    /// as in setMemberInfo: code 200 with type error.
    /// </summary>
    public async Task<BoolResponse> saveSubUserInfo(SaveSubMemberInfoClientRequest request)
    {
        try
        {
            var jsonStr = JsonConvert.SerializeObject(request);
            var json = await getRestApi().getWebApiResponse(_saveSubUserInfoUrl, jsonStr, true);
            var res = new BoolResponse();
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<BoolResponse>(json);
            }
            return res;
        }
        catch
        {
            return new BoolResponse { code = 200, message = "意外错误!", type = "error" };
        }
    }

    /// <summary>
    /// Two distinct failure values: an empty reply gives code 503 with a sync message, and an
    /// exception gives code 404. A deserialized reply replaces both.
    /// </summary>
    public async Task<SubMemberListClientResponse> getSubMemberAccountList(SubListMemberClientRequest request)
    {
        try
        {
            var jsonStr = JsonConvert.SerializeObject(request);
            var json = await getRestApi().getWebApiResponse(_getSubUserListUrl, jsonStr, true);
            // Set before the emptiness check so that only a non-empty body can replace it.
            var res = new SubMemberListClientResponse { code = 503, type = "error", message = "子账号列表暂时无法同步。" };
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<SubMemberListClientResponse>(json);
            }
            return res;
        }
        catch
        {
            return new SubMemberListClientResponse { code = 404, message = "意外错误!", type = "error" };
        }
    }

    /// <summary>
    /// Same 503 and 404 split as getSubMemberAccountList.
    /// </summary>
    public async Task<SubMemberInfoClientResponse> getSubMemberInfo(GetSubMemberInfoClientRequest request)
    {
        try
        {
            var jsonStr = JsonConvert.SerializeObject(request);
            var json = await getRestApi().getWebApiResponse(_getSubUserInfoUrl, jsonStr, true);
            var res = new SubMemberInfoClientResponse { code = 503, type = "error", message = "子账号信息暂时无法同步。" };
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<SubMemberInfoClientResponse>(json);
            }
            return res;
        }
        catch
        {
            return new SubMemberInfoClientResponse { code = 404, message = "意外错误!", type = "error" };
        }
    }

    /// <summary>
    /// Posts an empty JSON object as the body. A blank reply or any exception returns null, and
    /// exceptions are logged through QiLog first, so null means no state was obtained.
    /// </summary>
    public async Task<Quaretia.Shared.Notifications.BalanceReminderStateResponse?> getBalanceReminderState()
    {
        try
        {
            var json = await getRestApi().getWebApiResponse(_balanceReminderStateUrl, "{}", true);
            return string.IsNullOrWhiteSpace(json)
                ? null
                : JsonConvert.DeserializeObject<Quaretia.Shared.Notifications.BalanceReminderStateResponse>(json);
        }
        catch (Exception e)
        {
            QiLog.error(e, "字符额度提醒状态同步失败");
            return null;
        }
    }

    /// <summary>
    /// Sends the ids to delete together with the parent id. An untouched userids list goes out as
    /// an empty JSON array. Failures are reported as code 200 with type error.
    /// </summary>
    public async Task<BoolResponse> delSubUserInfo(DelSubMemberInfoClientRequest request)
    {
        try
        {
            var jsonStr = JsonConvert.SerializeObject(request);
            var json = await getRestApi().getWebApiResponse(_delSubUserUrl, jsonStr, true);
            var res = new BoolResponse();
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<BoolResponse>(json);
            }
            return res;
        }
        catch
        {
            return new BoolResponse { code = 200, message = "意外错误!", type = "error" };
        }
    }

    /// <summary>
    /// Reports result true whenever no verdict comes back: an empty reply, a body that deserializes
    /// to null and any exception (message Time Out) all produce true. A false result can only come
    /// from a deserialized server reply.
    /// </summary>
    public async Task<BoolResponse> validUserToken(ValidClientTokenRequest request)
    {
        try
        {
            var jsonStr = JsonConvert.SerializeObject(request);
            var json = await getRestApi().getWebApiResponse(_validUserTokenUrl, jsonStr, true);
            var res = new BoolResponse
            {
                result = true,
                message = "Default"
            };
            if (!string.IsNullOrEmpty(json))
            {
                res = JsonConvert.DeserializeObject<BoolResponse>(json);
            }

            // Covers a body such as the JSON literal null, which passes the IsNullOrEmpty check
            // and then deserializes to null.
            if (res == null)
            {
                res = new BoolResponse
                {
                    result = true,
                    message = "Default"
                };
            }
            return res;
        }
        catch
        {
            return new BoolResponse { message = "Time Out", result = true };
        }
    }
}

#region "Base-Request"

/// <summary>
/// The request classes are serialized with their property names as JSON keys, so renaming a
/// property changes what the server receives. String properties start as empty strings, so an unset
/// field is sent as an empty string rather than null.
/// </summary>
public class RegUserRequest
{
    public int user_validtype { get; set; } = default;
    public string user_name { get; set; } = string.Empty;
    public string user_mobile { get; set; } = string.Empty;
    public string user_email { get; set; } = string.Empty;
    public string user_validcode { get; set; } = string.Empty;
    public string user_password { get; set; } = string.Empty;
    public string user_referee { get; set; } = string.Empty;
    public string user_timestamp { get; set; } = string.Empty;
}

public class RegValidCodeRequest
{
    public int validcode_type { get; set; } = default;
    public string validcode_assoval { get; set; } = string.Empty;
    public string validcode_timestamp { get; set; } = string.Empty;
}

public class ForgetValidCodeRequest
{
    public int validcode_type { get; set; } = default;
    public string validcode_username { get; set; } = string.Empty;
    public string validcode_assoval { get; set; } = string.Empty;
    public string validcode_timestamp { get; set; } = string.Empty;
}

public class ForgetRequest1
{
    public int forget_type { get; set; } = default;
    public string forget_username { get; set; } = string.Empty;
    public string forget_assoval { get; set; } = string.Empty;
    public string forget_code { get; set; } = string.Empty;
    public string forget_timestamp { get; set; } = string.Empty;
}

public class ForgetRequest2
{
    public string forget_userid { get; set; } = string.Empty;
    public string forget_newpassword { get; set; } = string.Empty;
    public string forget_timestamp { get; set; } = string.Empty;
}

/// <summary>
/// username and password have no initializer and go out as null if unset; login always sets both.
/// </summary>
public class AuthRequest
{
    public string username { get; set; }
    public string password { get; set; }
    public string plattype { get; set; } = "PLAT-SUB-08";
}

public class RefreshAuthRequest
{
    /// <summary>
    /// Same default platform type as AuthRequest and as the platType parameters of refresh and
    /// checkToken.
    /// </summary>
    public string plattype { get; set; } = "PLAT-SUB-08";
    public string token { get; set; } = string.Empty;
}

public class SetNewPasswordRequest
{
    public string userid { get; set; } = string.Empty;
    public string oldpassword { get; set; } = string.Empty;
    public string newpassword { get; set; } = string.Empty;
}

public class GetMemberInfoRequest
{
    public string user_id { get; set; } = string.Empty;
}

public class GetMemberAccountInfoRequest
{
    public string user_id { get; set; } = string.Empty;
    public string user_accountid { get; set; } = string.Empty;
}

public class SetUserInfoRequest
{
    public string userid { get; set; } = string.Empty;
    public string realname { get; set; } = string.Empty;
    /// <summary>
    /// -1 is sent whenever the caller leaves this field unset.
    /// </summary>
    public int usersex { get; set; } = -1;
    public string usermobile { get; set; } = string.Empty;
    public string useremail { get; set; } = string.Empty;
}

public class SaveSubMemberInfoClientRequest
{
    public string user_id { get; set; } = string.Empty;
    public string user_name { get; set; } = string.Empty;
    public string user_realname { get; set; } = string.Empty;
    public int user_sex { get; set; } = 1;
    public string user_parentid { get; set; } = string.Empty;
    public string user_parentname { get; set; } = string.Empty;
    public string user_password { get; set; } = string.Empty;
    public int user_islimit { get; set; } = default;
    public decimal user_limitchars { get; set; } = default;
    public int user_status { get; set; } = default;
    public string user_remark { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an unset value is serialized as JSON null rather than false.
    /// </summary>
    public bool? receive_balance_reminder { get; set; }
}

public class SubListMemberClientRequest
{
    public string user_parentid { get; set; } = string.Empty;
    public int searchstatus { get; set; } = default;
    public string searchkey { get; set; } = string.Empty;
    /// <summary>
    /// Paging defaults: the first page, with 15 rows per page.
    /// </summary>
    public int pageno { get; set; } = 1;
    public int pagesize { get; set; } = 15;
}

public class GetSubMemberInfoClientRequest
{
    public string user_id { get; set; } = string.Empty;
    public string user_parentid { get; set; } = string.Empty;
}

public class DelSubMemberInfoClientRequest
{
    /// <summary>
    /// Starts as an empty list, so userids is sent as an empty array rather than null.
    /// </summary>
    public List<string> userids { get; set; } = new List<string>();
    public string user_parentid { get; set; } = string.Empty;
}

public class ValidClientTokenRequest
{
    /// <summary>
    /// No initializers, so unset values are sent as null.
    /// </summary>
    public string userid { get; set; }
    public string token { get; set; }
}

#endregion

#region "Base-Response"

/// <summary>
/// The defaults describe a failure: success false, a preset message and a non-null empty data.
/// login and refresh return exactly this on an empty reply.
/// </summary>
public class AuthResponse
{
    public bool success { get; set; }
    public AuthInfo data { get; set; } = new AuthInfo();
    public string message { get; set; } = "请求失败!";
}

public class AuthInfo
{
    public string userid { get; set; } = string.Empty;
    public string username { get; set; } = string.Empty;
    public string token { get; set; } = string.Empty;
    /// <summary>
    /// Matched to its JSON key by name, so the spelling must stay as it is for deserialization to
    /// fill it.
    /// </summary>
    public string parendid { get; set; } = string.Empty;
    public string parentname { get; set; } = string.Empty;
    public string userlevel { get; set; } = string.Empty;
    public string userlevelname { get; set; } = string.Empty;
    public bool ischild { get; set; }
    public int childrennum { get; set; }
    /// <summary>
    /// Set to the local time when the object is constructed; if the reply has no expires field,
    /// that construction time remains.
    /// </summary>
    public DateTime expires { get; set; } = DateTime.Now;
}

/// <summary>
/// success defaults to false and userid to empty, and validForget's exception path keeps both.
/// </summary>
public class ForgetResponse1
{
    public bool success { get; set; }
    public string userid { get; set; } = string.Empty;
    public string message { get; set; } = string.Empty;
}

/// <summary>
/// Unlike AuthResponse, these member responses default to success, message ok and type success.
/// Only the catch paths in MemberApi set the failure values.
/// </summary>
public class MemberClientWelComeResponse
{
    public bool success { get; set; } = true;
    public string message { get; set; } = "ok";
    public string type { get; set; } = "success";
    public MemberClientInfoInfo userinfo { get; set; } = new MemberClientInfoInfo();
    public List<MemberClientAccountInfo> accounts { get; set; } = new List<MemberClientAccountInfo>();
}

public class MemberClientAccountListResponse
{
    public bool success { get; set; } = true;
    public string message { get; set; } = "ok";
    public string type { get; set; } = "success";
    public List<MemberClientAccountInfo> accounts { get; set; } = new List<MemberClientAccountInfo>();
}

public class MemberClientAccountInfoResponse
{
    public bool success { get; set; } = true;
    public string message { get; set; } = "ok";
    public string type { get; set; } = "success";
    public MemberClientAccountInfo info { get; set; } = new MemberClientAccountInfo();
}

public class MemberClientInfoResponse
{
    public bool success { get; set; } = true;
    public string message { get; set; } = "ok";
    public string type { get; set; } = "success";
    public MemberClientInfoInfo userinfo { get; set; } = new MemberClientInfoInfo();
}

#endregion

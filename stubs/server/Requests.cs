// Stand-in for the vendor's ZenraTix backend server (not available), written from the client's calls.
// Request bodies exactly as the client declares them (MemberApi.cs, PlatformApi.cs, ChatSetApi.Requests.cs).
namespace ZenraTix.Server;

internal sealed class AuthReq { public string username { get; set; } = ""; public string password { get; set; } = ""; public string plattype { get; set; } = ""; }
internal sealed class TokenReq { public string plattype { get; set; } = ""; public string token { get; set; } = ""; }

internal sealed class RegValidCodeReq { public int validcode_type { get; set; } public string validcode_assoval { get; set; } = ""; public string validcode_timestamp { get; set; } = ""; }

internal sealed class RegUserReq
{
    public int user_validtype { get; set; }
    public string user_name { get; set; } = "";
    public string user_mobile { get; set; } = "";
    public string user_email { get; set; } = "";
    public string user_validcode { get; set; } = "";
    public string user_password { get; set; } = "";
    public string user_referee { get; set; } = "";
    public string user_timestamp { get; set; } = "";
}

internal sealed class ForgetValidCodeReq
{
    public int validcode_type { get; set; }
    public string validcode_username { get; set; } = "";
    public string validcode_assoval { get; set; } = "";
    public string validcode_timestamp { get; set; } = "";
}

internal sealed class ForgetReq1
{
    public int forget_type { get; set; }
    public string forget_username { get; set; } = "";
    public string forget_assoval { get; set; } = "";
    public string forget_code { get; set; } = "";
    public string forget_timestamp { get; set; } = "";
}

internal sealed class ForgetReq2 { public string forget_userid { get; set; } = ""; public string forget_newpassword { get; set; } = ""; public string forget_timestamp { get; set; } = ""; }
internal sealed class SetNewPasswordReq { public string userid { get; set; } = ""; public string oldpassword { get; set; } = ""; public string newpassword { get; set; } = ""; }
internal sealed class UserIdReq { public string user_id { get; set; } = ""; }
internal sealed class AccountInfoReq { public string user_id { get; set; } = ""; public string user_accountid { get; set; } = ""; }

internal sealed class SubListReq
{
    public string user_parentid { get; set; } = "";
    public int searchstatus { get; set; }
    public string searchkey { get; set; } = "";
    public int pageno { get; set; } = 1;
    public int pagesize { get; set; } = 15;
}

internal sealed class SubInfoReq { public string user_id { get; set; } = ""; public string user_parentid { get; set; } = ""; }

internal sealed class SaveSubReq
{
    public string user_id { get; set; } = "";
    public string user_name { get; set; } = "";
    public string user_realname { get; set; } = "";
    public int user_sex { get; set; } = -1;
    public string user_parentid { get; set; } = "";
    public string user_parentname { get; set; } = "";
    public string user_password { get; set; } = "";
    public int user_islimit { get; set; }
    public decimal user_limitchars { get; set; }
    public int user_status { get; set; }
    public string user_remark { get; set; } = "";
    public bool? receive_balance_reminder { get; set; }
}

internal sealed class DelSubReq { public List<string> userids { get; set; } = []; public string user_parentid { get; set; } = ""; }
internal sealed class PlatformListReq { public string userid { get; set; } = ""; }
internal sealed class PlatformLangReq { public string accountid { get; set; } = ""; public string sourceLang { get; set; } = ""; }
internal sealed class CountItem { public string chattype { get; set; } = ""; public int num { get; set; } }
internal sealed class CountReq { public string userid { get; set; } = ""; public string product_code { get; set; } = ""; public List<CountItem>? list { get; set; } }
internal sealed class EmptyReq { }

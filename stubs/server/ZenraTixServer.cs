// Stand-in for the vendor's ZenraTix backend server (not available), written from the client's calls.
// Every client call is a JSON POST; failures answer HTTP 200 with a JSON body the client reads
// (result/success false, code != 0, type "error", a Chinese message), because the client's RestApi
// treats any other status as "no answer".
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ZenraTix.Server;

public static partial class ZenraTixServer
{
    public const string DefaultUrl = "http://127.0.0.1:5080";
    public const string ExpiredMessage = "登录已失效，请重新登录。";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = null,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The languages every translation account offers ("1000" = auto-detect; the client's numeric codes).</summary>
    public static readonly IReadOnlyList<(string code, string text)> Languages =
    [
        ("1000", "自动检测"), ("1011", "中文(简体)"), ("1012", "中文(繁体)"), ("1021", "英语"), ("1022", "英语(英国)"),
        ("1023", "英语(美国)"), ("1024", "日语"), ("1026", "法语"), ("1027", "西班牙语"), ("1029", "德语"), ("1031", "俄语"),
        ("1032", "葡萄牙语"), ("1033", "葡萄牙语(巴西)"), ("1034", "葡萄牙语(葡萄牙)"), ("1035", "印尼语"), ("1050", "越南语"),
        ("1051", "泰语"), ("1053", "阿拉伯语"),
    ];

    [GeneratedRegex(@"^[a-zA-Z]\w{3,15}$")] private static partial Regex UserNameRx();
    [GeneratedRegex(@"^(?=.*[a-zA-Z])(?=.*\d)[a-zA-Z\d\W_]{6,24}$")] private static partial Regex PasswordRx();
    [GeneratedRegex(@"^([0-9a-zA-Z]([-.\w]*[0-9a-zA-Z])*@([0-9a-zA-Z][-\w]*[0-9a-zA-Z]\.)+[a-zA-Z]{2,9})$")] private static partial Regex EmailRx();

    /// <summary>Builds the server. The store is in app.Services (ServerStore) and via <see cref="Store"/>.
    /// Token lifetime: <paramref name="tokenLifetime"/>, else env ZENRATIX_SERVER_TOKEN_MINUTES, else 24 h.</summary>
    public static WebApplication Create(string url, string dataFile, TimeSpan? tokenLifetime = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSingleton(new ServerStore(dataFile));
        var app = builder.Build();
        var store = app.Services.GetRequiredService<ServerStore>();
        var log = app.Logger;
        var lifetime = tokenLifetime ?? (int.TryParse(Environment.GetEnvironmentVariable("ZENRATIX_SERVER_TOKEN_MINUTES"), out var m) && m > 0
            ? TimeSpan.FromMinutes(m) : TimeSpan.FromHours(24));

        // ---------------- OAuth ----------------
        Post<AuthReq>(app, "/OAuth/token", (r, _) => store.Write(d =>
        {
            var user = ServerStore.Find(d, S(r.username));
            if (user == null || !ServerStore.VerifyPassword(r.password ?? "", user.PasswordHash))
                return (object)new { success = false, message = "用户名或密码错误!" };
            if (user.Status != 1) return new { success = false, message = "账号已被禁用，请联系管理员!" };
            if (ServerStore.Root(d, user) == null) return new { success = false, message = "主账号不存在，无法登录!" };
            user.LastTime = DateTimeOffset.Now;
            return Issue(d, user, S(r.plattype), lifetime);
        }));

        Post<TokenReq>(app, "/OAuth/check", (r, _) => store.Read(d =>
        {
            var now = DateTimeOffset.Now;
            var t = d.Tokens.FirstOrDefault(x => x.Token == S(r.token));
            if (t == null || !PlatMatches(t, r.plattype) || ActiveUser(d, t.UserId) == null)
                return (object)new { success = false, message = ExpiredMessage, expireTime = now, isExpired = true, remainSeconds = 0, remainMinutes = 0 };
            var remain = t.ExpiresAt - now;
            if (remain <= TimeSpan.Zero)
                return new { success = false, message = "登录已过期，请重新登录。", expireTime = t.ExpiresAt, isExpired = true, remainSeconds = 0, remainMinutes = 0 };
            return new { success = true, message = "ok", expireTime = t.ExpiresAt, isExpired = false, remainSeconds = (int)remain.TotalSeconds, remainMinutes = (int)remain.TotalMinutes };
        }));

        Post<TokenReq>(app, "/OAuth/refresh", (r, _) => store.Write(d =>
        {
            var t = d.Tokens.FirstOrDefault(x => x.Token == S(r.token) && x.ExpiresAt > DateTimeOffset.Now);
            var user = t == null || !PlatMatches(t, r.plattype) ? null : ActiveUser(d, t.UserId);
            if (t == null || user == null) return (object)new { success = false, message = ExpiredMessage };
            d.Tokens.Remove(t);
            return Issue(d, user, t.PlatType, lifetime);
        }));

        // ---------------- register / forget (no token) ----------------
        Post<RegValidCodeReq>(app, "/memberclient/sendregvalidcode", (r, _) => store.Write(d =>
        {
            var email = S(r.validcode_assoval); var ts = S(r.validcode_timestamp);
            if (r.validcode_type != 201) return Bool(false, "仅支持Email验证(validcode_type=201)。");
            if (!EmailRx().IsMatch(email)) return Bool(false, "Email格式不正确!");
            if (ts.Length == 0) return Bool(false, "缺少时间戳!");
            if (d.Users.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))) return Bool(false, "该Email已被注册!");
            var code = NewCode(d, "register", email, "", ts);
            log.LogWarning("[mail] register code for {Email} (timestamp {Timestamp}): {Code}", email, ts, code);
            return Bool(true, "验证码已发送，请登录电子邮箱查收。");
        }));

        Post<RegUserReq>(app, "/memberclient/regnewmember", (r, _) => store.Write(d =>
        {
            var name = S(r.user_name); var email = S(r.user_email); var ts = S(r.user_timestamp);
            if (r.user_validtype != 201) return Bool(false, "仅支持Email注册(user_validtype=201)。");
            if (!UserNameRx().IsMatch(name)) return Bool(false, "用户名格式不正确(字母开头，4-16位字母、数字或下划线)!");
            if (!EmailRx().IsMatch(email)) return Bool(false, "Email格式不正确!");
            if (!PasswordRx().IsMatch(r.user_password ?? "")) return Bool(false, "密码格式不正确(6-24位，须含字母和数字)!");
            if (!UseCode(d, "register", email, "", ts, S(r.user_validcode))) return Bool(false, "验证码不正确或已过期!");
            if (ServerStore.Find(d, name) != null) return Bool(false, "用户名已存在!");
            if (d.Users.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))) return Bool(false, "该Email已被注册!");
            var user = ServerStore.AddMain(d, name, email, r.user_password!);
            user.Mobile = S(r.user_mobile); user.Referee = S(r.user_referee);
            log.LogInformation("Registered main account {Name} ({Id})", name, user.Id);
            return Bool(true, "注册成功，请登录。", user.Id);
        }));

        Post<ForgetValidCodeReq>(app, "/memberclient/sendforgetvalidcode", (r, _) => store.Write(d =>
        {
            var name = S(r.validcode_username); var email = S(r.validcode_assoval); var ts = S(r.validcode_timestamp);
            if (r.validcode_type != 202) return Bool(false, "验证类型不正确(validcode_type=202)。");
            if (ts.Length == 0) return Bool(false, "缺少时间戳!");
            var user = d.Users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
            if (user == null || user.Email == "" || !string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase))
                return Bool(false, "用户名与Email不匹配!");
            var code = NewCode(d, "forget", user.Email, user.Name, ts);
            log.LogWarning("[mail] password reset code for {Name} <{Email}> (timestamp {Timestamp}): {Code}", user.Name, user.Email, ts, code);
            return Bool(true, "验证码已发送，请登录电子邮箱查收。");
        }));

        Post<ForgetReq1>(app, "/memberclient/forgetvalid", (r, _) => store.Write(d =>
        {
            var name = S(r.forget_username); var ts = S(r.forget_timestamp);
            var user = d.Users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
            if (r.forget_type != 202 || user == null || !UseCode(d, "forget", S(r.forget_assoval), user.Name, ts, S(r.forget_code)))
                return (object)new { success = false, userid = "", message = "验证码不正确或已过期!" };
            d.ForgetPasses.RemoveAll(p => p.UserId == user.Id);
            d.ForgetPasses.Add(new ForgetPass { UserId = user.Id, Timestamp = ts, ExpiresAt = DateTimeOffset.Now.AddMinutes(30) });
            return new { success = true, userid = user.Id, message = "验证成功，请设置新密码。" };
        }));

        Post<ForgetReq2>(app, "/memberclient/forgetsetnewpassword", (r, _) => store.Write(d =>
        {
            var pass = d.ForgetPasses.FirstOrDefault(p => p.UserId == S(r.forget_userid) && p.Timestamp == S(r.forget_timestamp) && p.ExpiresAt > DateTimeOffset.Now);
            var user = pass == null ? null : d.Users.FirstOrDefault(u => u.Id == pass.UserId);
            if (pass == null || user == null) return Bool(false, "验证已失效，请重新找回密码!");
            if (!PasswordRx().IsMatch(r.forget_newpassword ?? "")) return Bool(false, "密码格式不正确(6-24位，须含字母和数字)!");
            user.PasswordHash = ServerStore.HashPassword(r.forget_newpassword!);
            d.ForgetPasses.Remove(pass);
            d.Tokens.RemoveAll(t => t.UserId == user.Id);
            return Bool(true, "密码已重置，请使用新密码登录。", user.Id);
        }));

        // ---------------- member (token) ----------------
        Auth<SetNewPasswordReq>(app, store, "/memberclient/setnewpassword", true, (r, me, token, d) =>
        {
            if (S(r.userid) != me.Id) return Bool(false, "无权修改该账号的密码!", code: 403);
            if (!ServerStore.VerifyPassword(r.oldpassword ?? "", me.PasswordHash)) return Bool(false, "原密码不正确!");
            if (!PasswordRx().IsMatch(r.newpassword ?? "")) return Bool(false, "新密码格式不正确(6-24位，须含字母和数字)!");
            me.PasswordHash = ServerStore.HashPassword(r.newpassword!);
            d.Tokens.RemoveAll(t => t.UserId == me.Id && t.Token != token);
            return Bool(true, "密码修改成功。");
        });

        Auth<UserIdReq>(app, store, "/memberclient/getuserinfo", false, (r, me, _, d) =>
        {
            if (S(r.user_id) != me.Id) return Fail("无权查看该账号信息!", 403);
            return new { success = true, message = "ok", type = "success", userinfo = UserInfo(me) };
        });

        Auth<SubListReq>(app, store, "/memberclient/getsubuserlist", false, (r, me, _, d) =>
        {
            if (MainOnly(me, r.user_parentid) is { } refused) return refused;
            var key = S(r.searchkey);
            var found = d.Users.Where(u => u.ParentId == me.Id)
                .Where(u => r.searchstatus is not (1 or 2) || u.Status == r.searchstatus)
                .Where(u => key == "" || new[] { u.Name, u.RealName, u.Remark }.Any(f => f.Contains(key, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            var size = r.pagesize is > 0 and <= 200 ? r.pagesize : 15;
            var page = Math.Max(1, r.pageno);
            return new
            {
                code = 0, type = "success", message = "ok", totalitems = found.Count,
                totalpage = Math.Max(1, (found.Count + size - 1) / size),
                items = found.Skip((page - 1) * size).Take(size).Select(u => new
                {
                    user_id = u.Id, user_name = u.Name, user_realname = u.RealName,
                    user_sex = u.Sex switch { 1 => "男", 0 => "女", _ => "保密" },
                    user_islimit = u.IsLimit ? "限制" : "不限制",
                    user_limitchars = u.IsLimit ? Num(u.LimitChars) : "0",
                    receive_balance_reminder = u.ReceiveBalanceReminder,
                    receive_balance_reminder_text = u.ReceiveBalanceReminder ? "接收" : "不接收",
                    balance_reminder_version = u.BalanceReminderVersion,
                    user_remark = u.Remark,
                    user_status = u.Status == 1 ? "启用" : "禁用",
                    user_regday = Day(u.RegTime), user_lasttime = Time(u.LastTime),
                }).ToList(),
            };
        });

        Auth<SubInfoReq>(app, store, "/memberclient/getsubuserinfo", false, (r, me, _, d) =>
        {
            if (MainOnly(me, r.user_parentid) is { } refused) return refused;
            var u = d.Users.FirstOrDefault(x => x.Id == S(r.user_id) && x.ParentId == me.Id);
            if (u == null) return Fail("子账号不存在!", 404);
            return new
            {
                code = 0, type = "success", message = "ok",
                result = new
                {
                    user_id = u.Id, user_name = u.Name, user_realname = u.RealName, user_sex = u.Sex.ToString(CultureInfo.InvariantCulture),
                    user_islimit = u.IsLimit ? 1 : 0, user_limitchars = u.LimitChars, user_status = u.Status.ToString(CultureInfo.InvariantCulture),
                    user_regday = Day(u.RegTime), user_lasttime = Time(u.LastTime), user_remark = u.Remark,
                    receive_balance_reminder = u.ReceiveBalanceReminder, balance_reminder_version = u.BalanceReminderVersion,
                },
            };
        });

        Auth<SaveSubReq>(app, store, "/memberclient/savesubuserinfo", true, (r, me, _, d) =>
        {
            if (MainOnly(me, r.user_parentid) is { } refused) return refused;
            var id = S(r.user_id); var name = S(r.user_name); var pwd = (r.user_password ?? "").Trim();
            var u = id == "" ? null : d.Users.FirstOrDefault(x => x.Id == id && x.ParentId == me.Id);
            if (id != "" && u == null) return Bool(false, "子账号不存在!", code: 404);
            if (!UserNameRx().IsMatch(name)) return Bool(false, "用户名格式不正确(字母开头，4-16位字母、数字或下划线)!");
            if (u == null && pwd == "") return Bool(false, "密码不能为空!");
            if (pwd != "" && !PasswordRx().IsMatch(pwd)) return Bool(false, "密码格式不正确(6-24位，须含字母和数字)!");
            if (r.user_status is not (1 or 2)) return Bool(false, "状态不正确!");
            if (r.user_islimit == 1 && r.user_limitchars is <= 0 or > 100) return Bool(false, "每日限制字符数必须大于0且不超过100(万字符)!");
            var other = ServerStore.Find(d, name);
            if (other != null && other != u) return Bool(false, "用户名已存在!");
            if (u == null)
            {
                u = new UserRecord { Id = ServerStore.NewId(d), ParentId = me.Id, RegTime = DateTimeOffset.Now, BalanceReminderVersion = 1,
                    ReceiveBalanceReminder = r.receive_balance_reminder ?? false };
                d.Users.Add(u);
            }
            else if (r.receive_balance_reminder is { } receive && receive != u.ReceiveBalanceReminder)
            {
                u.ReceiveBalanceReminder = receive;
                u.BalanceReminderVersion++;
            }
            if (pwd != "") { u.PasswordHash = ServerStore.HashPassword(pwd); d.Tokens.RemoveAll(t => t.UserId == u.Id); }
            u.Name = name; u.RealName = S(r.user_realname); u.Sex = r.user_sex is 0 or 1 ? r.user_sex : -1;
            u.IsLimit = r.user_islimit == 1; u.LimitChars = u.IsLimit ? r.user_limitchars : 0;
            u.Status = r.user_status; u.Remark = S(r.user_remark);
            if (u.Status != 1) d.Tokens.RemoveAll(t => t.UserId == u.Id);
            return new { code = 0, result = true, type = "success", message = "保存成功。", user_id = u.Id,
                receive_balance_reminder = u.ReceiveBalanceReminder, balance_reminder_version = u.BalanceReminderVersion };
        });

        Auth<DelSubReq>(app, store, "/memberclient/delsubuserinfo", true, (r, me, _, d) =>
        {
            if (MainOnly(me, r.user_parentid) is { } refused) return refused;
            var ids = (r.userids ?? []).Select(S).Where(x => x != "").Distinct().ToList();
            if (ids.Count == 0) return Bool(false, "未选中任何信息!");
            if (ids.Any(x => !d.Users.Any(u => u.Id == x && u.ParentId == me.Id))) return Bool(false, "子账号不存在!", code: 404);
            d.Users.RemoveAll(u => ids.Contains(u.Id));
            d.Tokens.RemoveAll(t => ids.Contains(t.UserId));
            foreach (var x in ids) d.ChatsetCounts.Remove(x);
            return Bool(true, $"已删除 {ids.Count} 个子账号。");
        });

        Auth<AccountInfoReq>(app, store, "/memberclient/getuseraccountinfo", false, (r, me, _, d) =>
        {
            var acc = ServerStore.Root(d, me)?.Account;
            if (S(r.user_id) != me.Id || acc == null || acc.AccountId != S(r.user_accountid)) return Fail("翻译账户不存在!", 404);
            return new
            {
                success = true, message = "ok", type = "success",
                info = new { id = acc.AccountId, type = 1, platcode = acc.PlatCode, platform = acc.Platform, typetext = "字符账户",
                    chars = Num(acc.Chars), expiry = "", status = 1, statustext = "正常" },
            };
        });

        // ---------------- platform / chatset / balance ----------------
        Auth<PlatformListReq>(app, store, "/platform/getmemberplatformlist", false, (r, me, _, d) =>
        {
            var acc = ServerStore.Root(d, me)?.Account;
            if (S(r.userid) != me.Id || acc == null) return Fail("无权查看该账号的翻译接口!", 403);
            return new { success = true, message = "ok", items = new[] { new { accountid = acc.AccountId, userid = me.Id, platcode = acc.PlatCode, platform = acc.Platform } } };
        });

        Auth<PlatformLangReq>(app, store, "/platform/getmemberplatformlanglist", false, (r, me, _, d) =>
        {
            var acc = ServerStore.Root(d, me)?.Account;
            if (acc == null || acc.AccountId != S(r.accountid)) return Fail("翻译账户不存在!", 404);
            return new { success = true, message = "ok", items = Languages.Select(l => new { l.code, l.text }).ToList() };
        });

        Auth<CountReq>(app, store, "/clientchatset/count", true, (r, me, _, d) =>
        {
            if (S(r.userid) != me.Id) return Bool(false, "无权上报该账号的统计!", code: 403);
            var counts = new Dictionary<string, int>();
            foreach (var item in r.list ?? [])
            {
                if (string.IsNullOrWhiteSpace(item?.chattype) || item.num < 0) return Bool(false, "统计数据不正确!");
                counts[item.chattype.Trim()] = counts.GetValueOrDefault(item.chattype.Trim()) + item.num;
            }
            d.ChatsetCounts[me.Id] = new ChatsetCountRecord { ProductCode = S(r.product_code), UpdatedAt = DateTimeOffset.Now, Counts = counts };
            return Bool(true, "ok");
        });

        Auth<EmptyReq>(app, store, "/api/balance-reminder/state", false, (_, me, _, d) =>
        {
            var root = ServerStore.Root(d, me)!;
            return new
            {
                success = true, message = "ok", userId = me.Id, isChild = me.IsChild, mainUserId = root.Id,
                receiveBalanceReminder = !me.IsChild || me.ReceiveBalanceReminder,
                settingsVersion = me.BalanceReminderVersion,
                levelNo = root.Balance?.LevelNo, cycleId = root.Balance?.CycleId ?? "", eventId = root.Balance?.EventId ?? "",
                thresholdChars = root.Balance?.ThresholdChars ?? 0, balanceChars = root.Account?.Chars ?? 0,
            };
        });

        // ---------------- member web pages (GET, plain HTML) ----------------
        Page(app, store, "welcome.php", "欢迎", (me, root) =>
            $"<p>欢迎使用 ZenraTix，{H(me.Name)}。</p><p>账号类型：{(me.IsChild ? "子账号（主账号 " + H(root.Name) + "）" : "主账号")}</p>" +
            $"<p>字符余额：{Num(root.Account?.Chars ?? 0)} 字符</p><p>注册日期：{Day(me.RegTime)}</p>");
        Page(app, store, "pricinglist.php", "会员商城", (me, _) =>
            me.IsChild ? "<p>子账号不能购买，请联系主账号管理员。</p>" : "<p>商城暂无可购买的套餐。</p>");
        Page(app, store, "orderlist.php", "我的订单", (me, _) => "<p>暂无订单。</p>");

        // ---------------- Velopack feed: always "no release" ----------------
        foreach (var feed in new[] { "/plus_releases/{file}", "/plus_releases_arm/{file}" })
            app.MapGet(feed, (string file) =>
                file.StartsWith("releases.", StringComparison.OrdinalIgnoreCase) && file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                    ? Results.Text("{\"Assets\":[]}", "application/json")
                    : Results.NotFound());

        MapTranslation(app, store);
        MapScripts(app, store, dataFile);
        MapLeads(app, store);
        return app;
    }

    /// <summary>The store of a server built by <see cref="Create"/>.</summary>
    public static ServerStore Store(this WebApplication app) => app.Services.GetRequiredService<ServerStore>();

    // ---------------- plumbing ----------------

    private static void Post<T>(WebApplication app, string path, Func<T, HttpContext, object> handler) where T : new() =>
        app.MapPost(path, async (HttpContext ctx) =>
        {
            T req;
            try { req = await JsonSerializer.DeserializeAsync<T>(ctx.Request.Body, Json) ?? new T(); }
            catch (JsonException) { return Results.Json(Fail("请求数据格式不正确!", 400), Json); }
            return Results.Json(handler(req, ctx), Json);
        });

    /// <summary>An endpoint that needs "Authorization: Bearer &lt;token&gt;"; the handler gets the caller and the token.</summary>
    private static void Auth<T>(WebApplication app, ServerStore store, string path, bool writes,
        Func<T, UserRecord, string, ServerData, object> handler) where T : new() =>
        Post<T>(app, path, (req, ctx) =>
        {
            var token = BearerToken(ctx);
            Func<ServerData, object> run = d => Caller(d, token) is { } me ? handler(req, me, token, d) : Fail(ExpiredMessage, 401);
            return writes ? store.Write(run) : store.Read(run);
        });

    private static void Page(WebApplication app, ServerStore store, string file, string title, Func<UserRecord, UserRecord, string> body) =>
        app.MapGet("/memclient/" + file, (string? uid, string? token) => store.Read(d =>
        {
            var me = Caller(d, token ?? "");
            var root = me == null ? null : ServerStore.Root(d, me);
            return me == null || root == null || me.Id != (uid ?? "")
                ? Results.Content(Html(title, "<p>" + ExpiredMessage + "</p>"), "text/html; charset=utf-8", statusCode: 401)
                : Results.Content(Html(title, body(me, root)), "text/html; charset=utf-8");
        }));

    private static string Html(string title, string body) =>
        $"<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>";

    private static string BearerToken(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
    }

    private static UserRecord? Caller(ServerData d, string token)
    {
        if (token == "") return null;
        var t = d.Tokens.FirstOrDefault(x => x.Token == token && x.ExpiresAt > DateTimeOffset.Now);
        return t == null ? null : ActiveUser(d, t.UserId);
    }

    private static UserRecord? ActiveUser(ServerData d, string userId)
    {
        var u = d.Users.FirstOrDefault(x => x.Id == userId && x.Status == 1);
        return u != null && ServerStore.Root(d, u) != null ? u : null;
    }

    private static bool PlatMatches(TokenRecord t, string? plattype) =>
        string.IsNullOrWhiteSpace(plattype) || t.PlatType == "" || t.PlatType == plattype.Trim();

    private static object Issue(ServerData d, UserRecord user, string plattype, TimeSpan lifetime)
    {
        var root = ServerStore.Root(d, user)!;
        var token = new TokenRecord
        {
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
            UserId = user.Id, PlatType = plattype, ExpiresAt = DateTimeOffset.Now.Add(lifetime),
        };
        d.Tokens.Add(token);
        return new
        {
            success = true, message = "登录成功",
            data = new
            {
                userid = user.Id, username = user.Name, token = token.Token,
                parendid = user.ParentId, parentname = user.IsChild ? root.Name : "",
                userlevel = "1", userlevelname = "普通会员", ischild = user.IsChild,
                childrennum = user.IsChild ? 0 : d.Users.Count(u => u.ParentId == user.Id),
                expires = token.ExpiresAt,
            },
        };
    }

    private static object UserInfo(UserRecord u) => new
    {
        user_id = u.Id, user_name = u.Name, user_realname = u.RealName, user_mobile = u.Mobile, user_email = u.Email,
        user_sex = u.Sex.ToString(CultureInfo.InvariantCulture), user_validtype = u.ValidType,
        user_validtypeText = u.ValidType == 101 ? "手机" : "Email", user_referee = u.Referee,
        user_regday = Day(u.RegTime), user_level = u.IsChild ? "子账号" : "普通会员", user_discount = "1",
        user_scores = "0", user_beans = "0", user_status = u.Status.ToString(CultureInfo.InvariantCulture),
        user_lasttime = Time(u.LastTime), user_remark = u.Remark,
    };

    /// <summary>Refuses sub-accounts and requests made on behalf of another main account.</summary>
    private static object? MainOnly(UserRecord me, string? parentId) =>
        me.IsChild ? Fail("子账号无权管理子账号!", 403)
        : S(parentId) != me.Id ? Fail("无权管理该账号的子账号!", 403)
        : null;

    private static string NewCode(ServerData d, string purpose, string email, string userName, string timestamp)
    {
        d.Codes.RemoveAll(c => c.Purpose == purpose && string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase) && c.Timestamp == timestamp);
        var code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6", CultureInfo.InvariantCulture);
        d.Codes.Add(new CodeRecord { Purpose = purpose, Email = email, UserName = userName, Timestamp = timestamp, Code = code, ExpiresAt = DateTimeOffset.Now.AddMinutes(10) });
        return code;
    }

    /// <summary>Consumes a matching code; five wrong tries burn it.</summary>
    private static bool UseCode(ServerData d, string purpose, string email, string userName, string timestamp, string code)
    {
        var c = d.Codes.LastOrDefault(x => x.Purpose == purpose && x.Timestamp == timestamp && x.ExpiresAt > DateTimeOffset.Now
            && string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.UserName, userName, StringComparison.OrdinalIgnoreCase));
        if (c == null) return false;
        if (c.Code == code) { d.Codes.Remove(c); return true; }
        if (++c.FailedTries >= 5) d.Codes.Remove(c);
        return false;
    }

    private static object Bool(bool ok, string message, string userId = "", int code = 1) => ok
        ? new { code = 0, result = true, type = "success", message, user_id = userId }
        : new { code, result = false, type = "error", message, user_id = userId };

    /// <summary>A failure every response class reads: success/result default false, code != 0, type "error".</summary>
    private static object Fail(string message, int code) => new { success = false, code, type = "error", message };

    private static string S(string? value) => (value ?? "").Trim();
    private static string H(string value) => WebUtility.HtmlEncode(value);
    private static string Num(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);
    private static string Day(DateTimeOffset t) => t.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static string Time(DateTimeOffset? t) => t?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "";
}

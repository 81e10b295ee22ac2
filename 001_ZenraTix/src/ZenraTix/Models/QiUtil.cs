/*
 * Static helpers that build file and folder paths, either under the working directory's TrFiles
 * tree or under a per-user ApplicationData root, map numeric chatType codes to script names and
 * string keys to start URLs, and load script text from an in-memory store or a remote API. Text
 * helpers check phone numbers, e-mail addresses, user names and passwords with regular
 * expressions, shorten strings with CJK characters weighted as two, and turn digit strings into
 * Chinese numerals. splitStringByHtml and buildTargetString work as a pair: the first swaps markup
 * and bracketed spans for numbered {n} placeholders, and the second puts them back, so only plain
 * text is handled in between. Each per-user folder getter creates its directory when it is
 * missing, so callers need no setup order. The remaining helpers convert ARGB hex to CSS rgba,
 * pick update-feed and web base addresses, prune old update packages and probe a local TCP port.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Material.Icons;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System;
using ToolGood.Words.FirstPinyin;
using ZenraTix.Models.Trans;
using ZenraTix.Models.ChatViewUtil;
using System.Collections.Immutable;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZenraTix.Models
{
    /// <summary>
    /// Holds no instance state; every member is static and called directly on the class.
    /// </summary>
    class QiUtil
    {
        /// <summary>
        /// 获取站点根目录
        /// </summary>
        /// <returns></returns>
        public static string getFileRootPath()
        {
            // Built from Environment.CurrentDirectory, so every TrFiles path depends on the
            // process working directory at the moment of the call, unlike getSqlitePath, which
            // reads its templates relative to AppContext.BaseDirectory.
            return Environment.CurrentDirectory + "\\TrFiles";
        }

        /// <summary>
        /// Returns the full path of a bundled .script file under TrFiles\Scripts for a chatType; it
        /// only builds the string and never checks that the file exists.
        /// </summary>
        public static string getScriptFilePath(int chatType, string chatVer = "")
        {
            var file_path = getFileRootPath() + "\\Scripts\\";

            // A non-empty artifact name from QuickReplyScriptInjectionValidator takes priority
            // over the switch below, so a chatType it recognises never reaches the fixed file
            // names.
            var modularArtifactName = QuickReplyScriptInjectionValidator.ArtifactName(chatType);
            if (!string.IsNullOrEmpty(modularArtifactName))
            {
                return file_path + modularArtifactName + ".script";
            }

            // Stays empty for any chatType not listed, including 2301, 2201 and 31, which
            // getRemoteScriptFileCode does map, so callers then receive an empty path.
            string file_name = string.Empty;
            switch (chatType)
            {
                case 10:
                    file_name = file_path + "WeChat.script";
                    break;
                case 20:
                    // Only the exact value "A" selects the _A file; the default empty chatVer and
                    // any other value fall through to the _K file.
                    if (chatVer == "A")
                    {
                        file_name = file_path + "TeleGram_A.script";
                    }
                    else
                    {
                        file_name = file_path + "TeleGram_K.script";
                    }
                    break;
                case 21:
                    file_name = file_path + "WhatsApp.script";
                    break;
                case 23:
                    file_name = file_path + "Facebook.script";
                    break;
                case 27:
                    file_name = file_path + "Messenger.script";
                    break;
                case 25:
                    file_name = file_path + "Instagram.script";
                    break;
                case 26:
                    file_name = file_path + "Twitter.script";
                    break;
                case 24:
                    file_name = file_path + "Zalo.script";
                    break;
                case 32:
                    file_name = file_path + "GoogleVoice.script";
                    break;
                case 22:
                    file_name = file_path + "Line.script";
                    break;
                case 37:
                    file_name = file_path + "Botim.script";
                    break;
                case 52:
                    file_name = file_path + "Discord.script";
                    break;
                case 93:
                    file_name = file_path + "Teams.script";
                    break;
                case 51:
                    file_name = file_path + "Badoo.script";
                    break;
            }
            return file_name;
        }

        public static string getLocalScriptTxt(int chatType, string chatVer = "")
        {
            // With an unmapped chatType the path is empty and File.ReadAllText throws
            // ArgumentException; a missing file throws as well, and nothing here catches either.
            return File.ReadAllText(getScriptFilePath(chatType, chatVer));
        }

        /// <summary>
        /// 根据chatType类型获取远程脚本名称
        /// </summary>
        /// <param name="chatType"></param>
        /// <param name="chatVer"></param>
        /// <returns></returns>
        public static string getRemoteScriptFileCode(int chatType, string chatVer = "")
        {
            // Same override as in getScriptFilePath: when the validator returns an artifact name,
            // it is used directly as the remote code.
            var modularArtifactName = QuickReplyScriptInjectionValidator.ArtifactName(chatType);
            if (!string.IsNullOrEmpty(modularArtifactName))
            {
                return modularArtifactName;
            }

            // Stays empty for unlisted chatTypes, and getScriptTxt passes that empty code to
            // ScriptApi unchanged.
            string code = string.Empty;
            switch (chatType)
            {
                case 10:
                    code = "WeChat";
                    break;
                case 20:
                    if (chatVer == "A")
                    {
                        code = "TeleGram_A";
                    }
                    else
                    {
                        code = "TeleGram_K";
                    }
                    break;
                case 21:
                    code = "WhatsApp";
                    break;
                case 23:
                    code = "Facebook";
                    // For chatType 23 the default code is replaced when chatVer is exactly
                    // "messenger", so one type can fetch two different remote scripts.
                    if (chatVer == "messenger")
                    {
                        code = "Facebook_Messenger";
                    }
                    break;
                case 2301:
                    code = "Fbbiz";
                    break;
                case 27:
                    code = "Messenger";
                    break;
                case 25:
                    code = "Instagram";
                    break;
                case 26:
                    code = "Twitter";
                    break;
                case 24:
                    code = "Zalo";
                    break;
                case 22:
                    code = "Line";
                    break;
                case 2201:
                    code = "LineBiz";
                    break;
                case 31:
                    code = "Tiktok";
                    break;
                case 32:
                    code = "GoogleVoice";
                    break;
                case 37:
                    code = "Botim";
                    break;
                case 52:
                    code = "Discord";
                    break;
                case 93:
                    code = "Teams";
                    break;
            };
            return code;
        }

        /// <summary>
        /// 获取脚本文本, 不是打包的,再从网络获取
        /// </summary>
        /// <param name="chatType"></param>
        /// <param name="chatVer"></param>
        /// <returns></returns>
        public async static System.Threading.Tasks.Task<string> getScriptTxt(int chatType, string chatVer = "")
        {
            // ScriptHelper is asked first, and ScriptApi.getScriptText is called only when that
            // lookup gives null or empty text, so a stored script avoids the network round trip.
            try
            {
                // 先从内存中获取，获取到就返回，否则再去获取
                var script = ScriptHelper.getScript(chatType, chatVer);
                if (string.IsNullOrEmpty(script))
                {
                    string code = getRemoteScriptFileCode(chatType, chatVer);

                    ZenraTix.Models.Api.Script.ScriptApi api = new ZenraTix.Models.Api.Script.ScriptApi();
                    script = await api.getScriptText(code);
                }
                // Only chatType 22 gets this diagnostic log line, which records the length and
                // whether the marker strings or known error prefixes appear; the returned text is
                // not changed.
                if (chatType == 22)
                {
                    var containsInjectMarker = script.Contains("__iQuaretia_Line_Injected", StringComparison.OrdinalIgnoreCase);
                    var containsQuaretiaObject = script.Contains("QuaretiaObject", StringComparison.OrdinalIgnoreCase);
                    // Text that starts with one of these prefixes is only flagged in the log and
                    // is still returned as the script.
                    var looksLikeErrorText = script.StartsWith("Padding is invalid", StringComparison.OrdinalIgnoreCase) ||
                        script.StartsWith("Load Script Error", StringComparison.OrdinalIgnoreCase);
                    QiLog.warn($"[Script] LINE script loaded for engine=WebView2, length={script?.Length ?? 0}, containsInjectMarker={containsInjectMarker}, containsQuaretiaObject={containsQuaretiaObject}, looksLikeErrorText={looksLikeErrorText}");
                }
                return script;
            }
            catch (Exception ex)
            {
                // Any exception from the lookup, the remote call or the checks above is turned
                // into its message and returned in place of script text, so callers always get a
                // string and cannot tell failure from success by its type.
                return ex.Message;
            }
        }

        public async static Task<string> getScriptTxt2(int chatType, string chatVer = "")
        {
            // Unlike getScriptTxt, this skips ScriptHelper and has no try/catch, so exceptions
            // from getScriptText2 reach the caller.
            string code = getRemoteScriptFileCode(chatType, chatVer);

            ZenraTix.Models.Api.Script.ScriptApi api = new ZenraTix.Models.Api.Script.ScriptApi();
            return await api.getScriptText2(code);
        }

        /// <summary>
        /// 获取导出数据文件
        /// </summary>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public static string getDataFilePath(int dataType)
        {
            var file_path = getFileRootPath() + "\\Datas\\";
            string file_name = string.Empty;

            // Only dataType 1 is mapped; every other value returns an empty string.
            if (dataType == 1)
            {
                file_name = file_path + QiGlobal.SQLITEDBNAME;
            }
            return file_name;
        }

        /// <summary>
        /// 获取数据库文件路径
        /// </summary>
        /// <returns></returns>
        public static string getDataFilePath()
        {
            // Gives the same result as getDataFilePath(1), rooted at the working directory rather
            // than the per-user folder that getSqlitePath uses.
            return getFileRootPath() + "\\Datas\\" + QiGlobal.SQLITEDBNAME;
        }

        /// <summary>
        /// 获取应用根目录
        /// </summary>
        /// <returns></returns>
        public static string getAppRootPath()
        {
            // The roaming ApplicationData folder plus QiGlobal.ROOTPATH, created on each call if
            // missing; the cache, JSON, language and log getters below all build on this path.
            var root_path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            root_path = root_path + "\\" + QiGlobal.ROOTPATH;
            if (!Directory.Exists(root_path))
            {
                Directory.CreateDirectory(root_path);
            }

            return root_path;
        }

        /// <summary>
        /// 获取数据文件路径
        /// </summary>
        /// <returns></returns>
        public static string getSqlitePath()
        {
            var root_path = getAppRootPath();

            // The database file lives in the per-user root, while templates come from
            // TrFiles\Datas beside the executable; the method returns whatever
            // DatabaseMigrator.EnsureReady hands back, so callers should use that value rather
            // than assume dbPath.
            var dbPath = Path.Combine(root_path, QiGlobal.SQLITEDBNAME);
            var templatePath = Path.Combine(AppContext.BaseDirectory, "TrFiles", "Datas");
            return Quaretia.Shared.Data.DatabaseMigrator.EnsureReady(dbPath, templatePath);
        }

        /// <summary>
        /// 获取视图目录
        /// </summary>
        /// <returns></returns>
        public static string getViewCacheRootPath()
        {
            var root_path = getAppRootPath();
            // Shared parent for the per-chat folders made by getViewUserPath; creating it here
            // means those subfolder calls never fail on a missing parent.
            string cache_path = root_path + "\\" + QiGlobal.WEBCACHEDIR;
            if (!Directory.Exists(cache_path))
            {
                Directory.CreateDirectory(cache_path);
            }
            return cache_path;
        }

        /// <summary>
        /// 查看与web主机的隔离存储路径
        /// </summary>
        /// <param name="chatId"></param>
        /// <returns></returns>
        public static string getViewUserPath(string chatId)
        {
            // Trim throws on a null chatId; a blank or whitespace-only id falls back to the
            // "default" folder, so every such session shares one storage directory.
            chatId = chatId.Trim();
            if(string.IsNullOrEmpty(chatId))
            {
                chatId = "default";
            }
            var root_path = getAppRootPath();
            // Each chat gets its own subfolder of the web cache directory, which keeps session
            // data apart; removeViewUserPath rebuilds the same path to delete it.
            string cache_path = root_path + "\\" + QiGlobal.WEBCACHEDIR + "\\" + chatId;
            if (!Directory.Exists(cache_path))
            {
                Directory.CreateDirectory(cache_path);
            }
            return cache_path;
        }

        /// <summary>
        /// 删除会话对应的cookies等
        /// </summary>
        /// <param name="chatId"></param>
        public static void removeViewUserPath(string chatId)
        {
            try
            {
                chatId = chatId.Trim();
                // A blank id returns without deleting anything, so the shared "default" folder
                // made by getViewUserPath is never removed through this method.
                if (string.IsNullOrEmpty(chatId))
                {
                    return;
                }
                var root_path = getAppRootPath();
                string cache_path = root_path + "\\" + QiGlobal.WEBCACHEDIR + "\\" + chatId;
                if (Directory.Exists(cache_path))
                {
                    // Deletes recursively; a null chatId or any I/O failure lands in the catch
                    // below, is logged, and the method returns normally.
                    Directory.Delete(cache_path,true);
                }
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "remove chat cookies error!");
            }
        }

        /// <summary>
        /// 获取用户json,转化器目录
        /// </summary>
        /// <returns></returns>
        public static string getUserJsonDir()
        {
            var root_path = getAppRootPath();
            // Creates the JSON directory under the app root on demand; getUserSelfJsonPath nests
            // one folder per user inside it.
            string json_path = root_path + "\\" + QiGlobal.JSONDIR;
            if (!Directory.Exists(json_path))
            {
                Directory.CreateDirectory(json_path);
            }
            return json_path;
        }

        /// <summary>
        /// 用户个性翻译目录-解决不同用户的json相同
        /// 最新v2.0.0版本: 每个用户(及组织用户的账号)都有自己的目录
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static string getUserSelfJsonPath(string userId)
        {
            var root_path = getUserJsonDir();
            // The user id is upper-cased, so ids that differ only in letter case share one folder;
            // a null userId makes ToUpper throw.
            string json_path = root_path + "\\" + userId.ToUpper();
            if (!Directory.Exists(json_path))
            {
                Directory.CreateDirectory(json_path);
            }
            return json_path;
        }

        /// <summary>
        /// 获取其它语言目录
        /// </summary>
        /// <returns></returns>
        public static string getUserLangDir()
        {
            var root_path = getAppRootPath();
            // Same pattern as the other folder getters: app root plus a QiGlobal name, created
            // when missing.
            string lang_path = root_path + "\\" + QiGlobal.LANGDIR;
            if (!Directory.Exists(lang_path))
            {
                Directory.CreateDirectory(lang_path);
            }
            return lang_path;
        }

        /// <summary>
        /// 获取日志目录
        /// </summary>
        /// <returns></returns>
        public static string getLogsPath()
        {
            var root_path = getAppRootPath();
            // The log folder is resolved through getAppRootPath, so it is per user and is created
            // on first use.
            string logs_path = root_path + "\\" + QiGlobal.LOGDIR;
            if (!Directory.Exists(logs_path))
            {
                Directory.CreateDirectory(logs_path);
            }
            return logs_path;
        }

        /// <summary>
        /// 国际电话号码验证
        /// </summary>
        /// <param name="phoneNumber"></param>
        /// <returns></returns>
        public static bool isInterPhoneNumber(string phoneNumber)
        {
            // Trim throws on null here, because unlike the validators below this method has no
            // try/catch.
            phoneNumber = phoneNumber.Trim();
            phoneNumber = phoneNumber.Replace(" ", "");
            phoneNumber = phoneNumber.Replace(" ", "");

            // An optional plus, a first digit of 1 to 9, then 7 to 14 more digits, which is 8 to
            // 15 digits in all; for example "+86 138 0000 0000" becomes "+8613800000000", 13
            // digits, and matches.
            string patternInter = @"^\+?[1-9][0-9]{7,14}$";

            Regex interReg = new Regex(patternInter);

            return interReg.IsMatch(phoneNumber);
        }

        /// <summary>
        /// 手机号正则验证
        /// </summary>
        /// <param name="mobileNumber"></param>
        /// <returns></returns>
        public static bool isMoblile(string mobileNumber)
        {
            try
            {
                // Eleven digits starting with 1, with the second and third digits limited to the
                // listed pairs: 13812345678 matches through 3 followed by [0-9], while 12012345678
                // fails at the second digit.
                string patternMobile = @"^1([38][0-9]|4[579]|5[0-3,5-9]|6[6]|7[0135678]|9[89])\d{8}$";
                // A null input makes Regex.IsMatch throw ArgumentNullException, which the catch
                // turns into false; the validators below behave the same way.
                return System.Text.RegularExpressions.Regex.IsMatch(mobileNumber, patternMobile);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 邮箱验证
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public static bool isEmail(string email)
        {
            try
            {
                // The local part must begin and end with a letter or digit, and the address must
                // end with a dot followed by 2 to 9 ASCII letters.
                string patternEmail = @"^([0-9a-zA-Z]([-.\w]*[0-9a-zA-Z])*@([0-9a-zA-Z][-\w]*[0-9a-zA-Z]\.)+[a-zA-Z]{2,9})$";
                return System.Text.RegularExpressions.Regex.IsMatch(email, patternEmail);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #region "用户名密码验证"  

        public static bool validUserName(string userName)
        {
            try
            {
                // A letter followed by 3 to 15 word characters, 4 to 16 characters in total; in
                // .NET \w also matches non-ASCII letters and digits, so such names pass.
                string patternUserName = @"^[a-zA-Z]\w{3,15}$";
                return System.Text.RegularExpressions.Regex.IsMatch(userName, patternUserName);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool validPassword(string password)
        {
            try
            {
                // The lookaheads require at least one ASCII letter and one digit anywhere, and the
                // whole value must be 6 to 24 letters, digits, underscores or other non-word
                // characters, spaces included; "abc123" passes, "abcdef" fails the digit
                // lookahead.
                string patternPassword = @"^(?=.*[a-zA-Z])(?=.*\d)[a-zA-Z\d\W_]{6,24}$";
                return System.Text.RegularExpressions.Regex.IsMatch(password, patternPassword);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        /// <summary>
        /// 超时回调方法
        /// </summary>
        public static void TimeOutEvent() {

        }

        /// <summary>
        /// 清除HTML标签的方法  将<>标签里面的内容替换为空字符串
        /// </summary>
        /// <param name="html">要分析的整个HTML文本</param>
        /// <returns></returns>
        public static string replaceHtmlTag(string html)
        {
            // Removes everything from each < to the next >, then drops entities such as &amp;
            // instead of decoding them, so "<b>a&amp;b</b>" becomes "ab".
            string strText = System.Text.RegularExpressions.Regex.Replace(html, "<[^>]+>", "");
            string patternstr = "&[^;]+;";
            strText = System.Text.RegularExpressions.Regex.Replace(strText, patternstr, "");
            return strText;
        }

        /// <summary>
        /// 去除字符串中的标点符号
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string removePunc(string str)
        {
            // Each listed character is removed wherever it appears; letters, digits and whitespace
            // are kept.
            var patternstr = @"[\[\]\^\-_*×――(^)（^）$%~!@#$…&%￥—+=<>《》!！??？:：•`·、。，；,.;\""‘’“”-]";
            return Regex.Replace(str, patternstr, "");
        }

        /// <summary>
        /// 分析含有标签的html,将标签内容替换为指定的配置路径 ex. {0},{1} 
        /// </summary>
        /// <param name="html"></param>
        /// <returns></returns>
        public static TransSourceHtmlSplitObj splitStringByHtml(string html)
        {
            // Each pass finds a marker, copies the matched span into list and replaces every
            // occurrence of that span in targetHtml with "{n}", where n is the span's position in
            // list; buildTargetString later reverses this.
            TransSourceHtmlSplitObj sourceObj = new TransSourceHtmlSplitObj();

            string targetHtml = html;
            List<string> list = new List<string>();
            CompareInfo cp = CultureInfo.InvariantCulture.CompareInfo;
            // index counts placeholders across all passes, so numbering continues from one pass to
            // the next and always equals list.Count.
            int index = 0;
            int startIndex = cp.IndexOf(targetHtml, "<a ", CompareOptions.IgnoreCase);
            // Each search restarts from the beginning of the updated string; this works because
            // the span just found has been replaced by a brace placeholder that no later search
            // looks for.
            while (startIndex != -1)
            {
                var closingTagLength = 4;
                //允许标签不配对
                int endIndex = cp.IndexOf(targetHtml, "</a>", CompareOptions.IgnoreCase);
                // The closing marker is searched from the start of the whole string, not from
                // startIndex; when no "</a>" exists, " a>" with length 3 is tried instead.
                if(endIndex == -1)
                {
                    closingTagLength = 3;
                    endIndex = cp.IndexOf(targetHtml, " a>", CompareOptions.IgnoreCase);
                }

                // If neither closing marker lies after the opening tag, the pass stops and any
                // remaining anchors stay in the text.
                if (endIndex <= startIndex)
                {
                    break;
                }
                //长度
                var length = endIndex - startIndex + closingTagLength;

                // In "Hi <a href='x'>go</a>", startIndex is 3 and endIndex is 17, so length is 17
                // - 3 + 4 = 18, which covers the whole anchor including "</a>", and the text
                // becomes "Hi {0}".
                string name = targetHtml.Substring(startIndex, length);
                list.Add(name);
                // String.Replace swaps every occurrence, so an identical anchor that appears twice
                // gets one list entry and the same placeholder in both places.
                targetHtml = targetHtml.Replace(name, "{" + index + "}");
                index++;
                //继续查找
                startIndex = cp.IndexOf(targetHtml, "<a ", CompareOptions.IgnoreCase);
            }
            // The img, image, div, span and p passes each match from the tag name plus a space up
            // to the next ">", so only the opening tag is stored; tags without attributes, such as
            // a bare <p>, are not matched.
            int imgStart = cp.IndexOf(targetHtml, "<img ", CompareOptions.IgnoreCase);
            while (imgStart != -1)
            {
                int endIndex = targetHtml.IndexOf(">", imgStart);
                // With no ">" after the tag, IndexOf returns -1, which is not after the start, and
                // the pass ends.
                if (endIndex <= imgStart)
                {
                    break;
                }

                var length = endIndex - imgStart + 1;
                string name = targetHtml.Substring(imgStart, length);

                list.Add(name);

                targetHtml = targetHtml.Replace(name, "{" + index + "}");
                index++;
                imgStart = cp.IndexOf(targetHtml, "<img ", CompareOptions.IgnoreCase);
            }

            int imageTagStart = cp.IndexOf(targetHtml, "<image ", CompareOptions.IgnoreCase);
            while (imageTagStart != -1)
            {
                int endIndex = targetHtml.IndexOf(">", imageTagStart);
                if (endIndex <= imageTagStart)
                {
                    break;
                }
                var length = endIndex - imageTagStart + 1;
                string name = targetHtml.Substring(imageTagStart, length);

                list.Add(name);

                targetHtml = targetHtml.Replace(name, "{" + index + "}");
                index++;
                imageTagStart = cp.IndexOf(targetHtml, "<image ", CompareOptions.IgnoreCase);
            }

            int divStart = cp.IndexOf(targetHtml, "<div ", CompareOptions.IgnoreCase);
            while (divStart != -1)
            {
                int endIndex = targetHtml.IndexOf(">", divStart);
                if (endIndex <= divStart)
                {
                    break;
                }
                var length = endIndex - divStart + 1;
                string name = targetHtml.Substring(divStart, length);

                list.Add(name);

                targetHtml = targetHtml.Replace(name, "{" + index + "}");
                index++;
                divStart = cp.IndexOf(targetHtml, "<div ", CompareOptions.IgnoreCase);

            }

            int spanStart = cp.IndexOf(targetHtml, "<span ", CompareOptions.IgnoreCase);
            while (spanStart != -1)
            {
                int endIndex = targetHtml.IndexOf(">", spanStart);
                if (endIndex <= spanStart)
                {
                    break;
                }
                var length = endIndex - spanStart + 1;
                string name = targetHtml.Substring(spanStart, length);

                list.Add(name);

                targetHtml = targetHtml.Replace(name, "{" + index + "}");
                index++;
                spanStart = cp.IndexOf(targetHtml, "<span ", CompareOptions.IgnoreCase);

            }

            int pStart = cp.IndexOf(targetHtml, "<p ", CompareOptions.IgnoreCase);
            while (pStart != -1)
            {
                int endIndex = targetHtml.IndexOf(">", pStart);
                if (endIndex <= pStart)
                {
                    break;
                }
                var length = endIndex - pStart + 1;
                string name = targetHtml.Substring(pStart, length);

                list.Add(name);

                targetHtml = targetHtml.Replace(name, "{" + index + "}");
                index++;
                pStart = cp.IndexOf(targetHtml, "<p ", CompareOptions.IgnoreCase);
            }

            // Every closing tag left after the passes above, such as "</div>" or "</p>", is masked
            // here, one list entry per distinct tag text.
            int tagStart = cp.IndexOf(targetHtml, "</", CompareOptions.IgnoreCase);
            while (tagStart != -1)
            {
                int endIndex = targetHtml.IndexOf(">", tagStart);
                if (endIndex <= tagStart)
                {
                    break;
                }
                var length = endIndex - tagStart + 1;
                string tagName = targetHtml.Substring(tagStart, length);

                list.Add(tagName);

                targetHtml = targetHtml.Replace(tagName, "{" + index + "}");
                index++;
                tagStart = cp.IndexOf(targetHtml, "</", CompareOptions.IgnoreCase);

            }

            // Double brackets are handled before single ones, so "[[x]]" is masked as one unit;
            // the list stores the inner text without brackets, so restoring gives "x", not
            // "[[x]]".
            int urlStart = cp.IndexOf(targetHtml, "[[", CompareOptions.IgnoreCase);
            while (urlStart != -1)
            {
                var endIndex = targetHtml.IndexOf("]]");
                if (endIndex <= urlStart)
                {
                    break;
                }
                // The length includes both closing brackets: for "[[ab]]" at position 0, endIndex
                // is 4 and length is 4 - 0 + 2 = 6.
                var length = endIndex - urlStart + 2;  //去除掉[[]]2个字符长度的结果
                string tmpName = targetHtml.Substring(urlStart, length);
                string name = tmpName.Replace("[[", "").Replace("]]", "");
                list.Add(name);

                targetHtml = targetHtml.Replace(tmpName, "{" + index + "}");
                index++;
                urlStart = cp.IndexOf(targetHtml, "[[", CompareOptions.IgnoreCase);

            }

            int custStart = cp.IndexOf(targetHtml, "[", CompareOptions.IgnoreCase);
            while (custStart != -1)
            {
                // As in the double-bracket pass, "]" is searched from the start of the string;
                // "Dear [name]" stores "name" and becomes "Dear {0}".
                var endIndex = targetHtml.IndexOf("]");
                if (endIndex <= custStart)
                {
                    break;
                }
                var length = endIndex - custStart + 1;
                string tmpName = targetHtml.Substring(custStart, length);
                string name = tmpName.Replace("[", "").Replace("]", "");
                list.Add(name);

                targetHtml = targetHtml.Replace(tmpName, "{" + index + "}");
                index++;
                custStart = cp.IndexOf(targetHtml, "[", CompareOptions.IgnoreCase);

            }

            // isHtml is set only when at least one span was masked; otherwise sourceText equals
            // the input and htmlList is empty.
            if (index > 0)
            {
                sourceObj.isHtml = true;
            }
            sourceObj.sourceText = targetHtml;
            sourceObj.htmlList = list;

            return sourceObj;

        }

        /// <summary>
        /// 组装html格式字符串
        /// </summary>
        /// <param name="targetText"></param>
        /// <param name="htmlList"></param>
        /// <returns></returns>
        public static string buildTargetString(string targetText, List<string> htmlList)
        {
            //现在还原回去
            int index = 0;
            foreach (var item in htmlList)
            {
                // Placeholders are replaced in list order, and the braces keep "{1}" distinct from
                // "{10}"; with list ["<b>", "</b>"], "{0}hi{1}" becomes "<b>hi</b>".
                string key = "{" + index + "}";
                targetText = targetText.Replace(key, item);

                index++;
            }

            return targetText;


        }

        /// <summary>
        /// 智能截取字符串
        /// </summary>
        /// <param name="source">要截取的源字符串</param>
        /// <param name="len">截取的长度</param>
        /// <param name="endStr">结束截取的标记,可以为空</param>
        /// <returns></returns>
        public static string getSubString(string source, int len, string endStr = "...")
        {
            // Characters in the pattern's CJK range count as two, since each becomes "zz" when
            // measured; this first cut keeps at most len characters and is returned unchanged when
            // its weighted length fits.
            string resultStr = source.Substring(0, source.Length < len ? source.Length : len); //截取指定长度的字符
            //判断截取之后的字符占用长度
            if (Regex.Replace(resultStr, "[一-龥]", "zz", RegexOptions.IgnoreCase).Length <= len)
            {
                return resultStr;
            }
            else
            {
                //循环减少长度(已经截取过的字符串长度)
                for (int i = resultStr.Length; i >= 0; i--)
                {
                    // Shrinks one character at a time until the weighted length fits len minus the
                    // end marker: "ab中文cd" with len 4 is first cut to "ab中文" (weight 6), then
                    // shrinks to "a" (weight 1, which is at most 4 - 3) and returns "a...".
                    resultStr = resultStr.Substring(0, i);
                    //减少截取之后的长度小于指定长度开始加上结束截取字符后返回并结束
                    if (Regex.Replace(resultStr, @"[一-龥]", "zz", RegexOptions.IgnoreCase).Length <= (len - endStr.Length))
                    {
                        return resultStr + endStr;
                    }
                }
            }
            // Reached only when even the empty prefix does not fit, that is when len is shorter
            // than endStr, in which case only endStr is returned.
            return endStr;
        }

        /// <summary>
        /// 截取字符串
        /// </summary>
        /// <param name="str">传来的字符串</param>
        /// <param name="length">要截取的长度(一个汉子为两个字符)</param>
        /// <returns></returns>
        public static string GetSubString2(string str, int length, string endStr = "...")
        {
            string strText = str;
            //返回截取字符串
            int rl2 = 0;
            // Here the marker does not count toward length: the loop adds 2 per CJK character and
            // 1 for any other, and cuts before the first character that pushes the total over
            // length; "中文ab" with length 3 reaches 4 at the second character and returns "中...".
            for (int i = 0; i < strText.Length; i++)
            {
                //判断这个字符是否为汉字 
                if (System.Text.RegularExpressions.Regex.IsMatch(strText.Substring(i, 1), @"[\u4e00-\u9fa5]+"))
                {
                    rl2 += 2;
                }
                else
                {
                    rl2++;
                }
                if (rl2 <= length)
                {
                    continue;
                }
                else
                {
                    return strText.Substring(0, i) + endStr;
                }
            }
            // A string whose weighted length fits is returned unchanged, without a marker.
            return strText;
        }

        /// <summary>
        /// Converts a string of decimal digits to Chinese numerals, working left to right in groups
        /// of four, where the first group takes the remainder of the length divided by four;
        /// "10010" splits into "1" and "0010" and gives 一万零十.
        /// </summary>
        public static string NumToChinese(string x)
        {
            string[] NumStr = { "零", "一", "二", "三", "四", "五", "六", "七", "八", "九" };
            string[] divider = { "", "十", "百", "千" };
            string[] divider2 = { "", "万", "亿", "万亿" };
            string s = "";                                              //最后后的处理结果   
            int xVal = 0;                                               //截取字符串的字符下标
            int xLen = x.Length % 4;                                    //对字符串长度进行处理
            int l;
            // l is the number of groups: length 5 gives xLen 1 and l 2, and an empty string gives
            // l 0 and an empty result; divider2 has four entries, which limits input to 16 digits.
            if (xLen > 0)
            {
                l = x.Length / 4 + 1;                                   //对总长度除以四取整并加一取反 
            }
            else
            {
                l = x.Length / 4;                                       //对总长度除以四取整并取反
            }
            for (int i = l; i > 0; i--)                                   //通过上方算出的l得出循环次数             
            {
                int len = 4;                                            //设置截取字符串的长度            
                if ((i == l) && (xLen != 0))                            //判断循环是否为第一次和处理后的截取长度是否不为0           
                {
                    len = xLen;                                         //把处理后截取长度赋值给len           
                }
                string subStr = x.Substring(xVal, len);                 //截取字符串          
                int fLen = subStr.Length;                               //获取截取后字符产的长度        
                for (int j = 0; j < fLen; j++)                          //对每一次循环后的到的“节”进行分析      
                {
                    // Convert.ToInt32 throws FormatException on any non-digit character, and
                    // nothing here catches it.
                    int temp = Convert.ToInt32(subStr.Substring(j, 1));   //对分析的值进行计算得到当前的数字所在类中的索引      
                    if (temp == 0)
                    {
                        /* 
                         * 对生后的数字等于0时进行三步判断：        
                         * 第一步是对生后转换的数字是否为最后一位数;        
                         * 第二步是得到的字符串除去最后一位值是否大于0；        
                         * 第三步是判断最后生成的这个值是否被包含在NumStr数组中； */
                        if (((j < fLen - 1) && (Convert.ToInt32(subStr.Substring(j + 1, 1)) > 0)) && !(s.EndsWith(NumStr[temp])))
                        {
                            // A zero is written only when the next digit in its group is non-zero
                            // and the result does not already end in 零, so a run of zeros becomes
                            // one 零 and trailing zeros become none.
                            s += NumStr[temp];                      //以上都条件都为真时生成的值为0，所以在最后在返回值上加零        
                        }
                    }
                    else
                    {
                        /*上述条件都为假时；        
                         * 第一步判断转换的值是否是最后一位;        
                         * 第二部判断最后生成的值是否不等于1；        
                         * 第三步判断生成字符串的末尾值是否不等于零。*/
                        if (!((temp == 1 && (s.EndsWith(NumStr[0]) | s.Length == 0) && (j == fLen - 2))))
                        {
                            // A 1 is dropped when it is the tens digit of its group and comes
                            // first or right after 零, so "10" gives 十 rather than 一十, and the
                            // "0010" group above gives 零十.
                            s += NumStr[temp];                      //以上都为假是最后的值加壹                         
                        }
                        // The place unit comes from the digit's distance to the end of its group,
                        // so in "2305" the 2 gets 千 and the 3 gets 百.
                        s += divider[fLen - j - 1];                 //将个位置的单位附到数字之后            
                    }
                }
                xVal += len;                                        //计数器加上截取字符串的长度      
                // Lower groups add their group unit only when they are not all zeros; the first
                // group always adds its unit, which is empty when there is only one group.
                if (i < l)                                          //如果执行次数小于上方设置的l者执行    
                {
                    if (Convert.ToInt32(subStr) != 0)             //如果将得到subStr转换为int类型数《〉得零着执行    
                    {
                        s += divider2[i - 1];                       //将循环的次数的倒数第一个单位附到生后的值之后                 
                    }
                }
                else//如果执行次数不小于上方设置的l者执行           
                {
                    s += divider2[i - 1];                           //将循环的次数的倒数第一个单位附到生后的值之后         
                }
            }
            return s;                                               //将生成的值赋到这个函数之中
        }

        public static string getIncludeFilePath(string scriptType)
        {
            // Only "jquery" and "ext" are mapped; any other scriptType returns an empty string.
            var file_path = getFileRootPath() + "\\Includes\\";
            string file_name = string.Empty;
            switch (scriptType)
            {
                case "jquery":
                    file_name = file_path + "s_j.sc";
                    break;
                case "ext":
                    file_name = file_path + "s_e.sc";
                    break;
            }
            return file_name;
        }

        public static string getClientWebUrl()
        {
            string clientTestWebUrl = "http://test.chatapp.example/";

            if (getAppIsProd())
            {
                clientTestWebUrl = "https://www.chatapp.example/";
            }


            // A non-empty ZENRATIX_WEB_URL overrides both built-in addresses; because getAppIsProd
            // returns true, the production address is the fallback.
            return Environment.GetEnvironmentVariable("ZENRATIX_WEB_URL") is { Length: > 0 } setting ? setting : clientTestWebUrl;
        }

        public static bool getAppIsProd()
        {
            // The result is always true, because the next assignment overwrites this initial
            // false.
            bool app_is_prod = false;

            app_is_prod = true;

            return app_is_prod;
        }

        public static bool getAppIsTest()
        {
            bool app_is_test = false;

            return app_is_test;
        }

        /// <summary>
        /// 转化为拼音
        /// </summary>
        /// <param name="hzStr"></param>
        /// <returns></returns>
        public static string getPinyinFirst(string hzStr, int len = 0)
        {
            var result = string.Empty;
            if (!string.IsNullOrEmpty(hzStr))
            {
                hzStr = hzStr.Trim();
                // Null or empty input skips the library call and leaves the result empty; when len
                // is positive a longer result is cut to its first len characters, so len 0 means
                // no limit.
                result = WordsHelper.GetFirstPinyin(hzStr);
            }
            if (len > 0 && (result.Length > len))
            {
                result = result.Substring(0, len);
            }

            return result;
        }

        /// <summary>
        /// 获取不同会话的url链接
        /// </summary>
        /// <param name="chatType"></param>
        /// <returns></returns>
        public static string getChatUrl(string chatType)
        {
            string targetUrl = string.Empty;
            // Keys must match exactly and in lowercase; an unknown key reaches the default branch
            // and returns an empty string.
            switch (chatType)
            {
                case "wechat":
                    targetUrl = "https://wx.qq.com";
                    break;
                case "telegram_k":
                    targetUrl = "https://web.telegram.org/k/";
                    break;
                case "telegram_a":
                    targetUrl = "https://web.telegram.org/a/";
                    break;
                case "whatsapp":
                    targetUrl = "https://web.whatsapp.com/";
                    break;
                case "line":
                    // Unlike the other entries this is a browser-extension page address, so it
                    // resolves only where that extension is loaded.
                    targetUrl = "chrome-extension://ophjlpahpchlmihnnnihgmmeilfjmjjc/index.html#/friends";
                    break;
                case "linebiz":
                    targetUrl = "https://chat.line.biz/";
                    break;
                case "zalo":
                    targetUrl = "https://chat.zalo.me/";
                    break;
                case "facebook":
                    targetUrl = "https://www.facebook.com/messages";
                    break;
                case "fbbiz":
                    targetUrl = "https://business.facebook.com/latest/inbox/all/";
                    break;
                case "messenger":
                    targetUrl = "https://www.messenger.com/";
                    break;
                case "twitter":
                    targetUrl = "https://twitter.com/";
                    break;
                case "instagram":
                    targetUrl = "https://www.instagram.com/direct/inbox/";
                    break;
                case "tiktok":
                    targetUrl = "https://www.tiktok.com/";
                    break;
                case "googlevoice":
                    targetUrl = "https://voice.google.com/";
                    break;
                case "googlechat":
                    targetUrl = "https://mail.google.com/";
                    break;
                case "botim":
                    targetUrl = "https://web.botim.me/";
                    break;
                case "tinder":
                    targetUrl = "https://tinder.com/";
                    break;
                case "linkedin":
                    targetUrl = "https://www.linkedin.com/";
                    break;
                case "badoo":
                    targetUrl = "https://badoo.com/";
                    break;
                case "bumble":
                    targetUrl = "https://bumble.com/";
                    break;
                case "textnow":
                    targetUrl = "https://www.textnow.com/";
                    break;
                case "discord":
                    targetUrl = "https://discord.com/app";
                    break;
                case "skype":
                    targetUrl = "https://web.skype.com/";
                    break;
                case "quora":
                    targetUrl = "https://www.quora.com/";
                    break;
                case "bip":
                    targetUrl = "https://web.bip.com/";
                    break;
                case "secret":
                    targetUrl = "https://webapp.secret.chat/";
                    break;
                case "okcupid":
                    targetUrl = "https://www.okcupid.com/";
                    break;
                case "vk":
                    targetUrl = "https://vk.com/";
                    break;
                case "snapchat":
                    targetUrl = "https://www.snapchat.com/";
                    break;
                case "slack":
                    targetUrl = "https://slack.com/";
                    break;
                case "openphone":
                    targetUrl = "https://my.openphone.com/";
                    break;
                case "pingme":
                    targetUrl = "https://messages.pingme.tel/";
                    break;
                case "textfree":
                    targetUrl = "https://messages.textfree.us/";
                    break;
                case "teams":
                    targetUrl = "https://teams.live.com/v2/";
                    break;
                case "wetalk":
                    targetUrl = "https://messages.wetalkapp.com/";
                    break;
                case "band":
                    targetUrl = "https://www.band.us/";
                    break;
                default:
                    targetUrl = "";
                    break;
            }

            return targetUrl;
        }

        public static string HexToRgba(string hex)
        {
            // Expects eight hex digits in AARRGGBB order once "#" is removed, and shorter input
            // makes Substring throw; "#80FF0000" gives r 255, g 0, b 0, a 128/255, and the text
            // rgba(255, 0, 0, 0.50).
            hex = hex.Replace("#", "");
            int r = Convert.ToInt32(hex.Substring(2, 2), 16);
            int g = Convert.ToInt32(hex.Substring(4, 2), 16);
            int b = Convert.ToInt32(hex.Substring(6, 2), 16);
            double a = Convert.ToInt32(hex.Substring(0, 2), 16) / 255.0;

            return $"rgba({r}, {g}, {b}, {a:F2})";
        }

        /// <summary>
        /// 获取更新地址
        /// </summary>
        /// <returns></returns>
        public static string GetUpdateUrl()
        {
            // A non-empty ZENRATIX_UPDATE_URL wins; otherwise a QiGlobal.APP_CPU of "ARM64"
            // selects a separate feed from the one every other value gets.
            if (Environment.GetEnvironmentVariable("ZENRATIX_UPDATE_URL") is { Length: > 0 } setting)
            {
                return setting;
            }
            if (QiGlobal.APP_CPU == "ARM64")
            {
                return "https://updates.chatapp.example/plus_releases_arm";
            }
            return "https://updates.chatapp.example/plus_releases";
        }

        /// <summary>
        /// 清理旧的velopack压缩包文件
        /// </summary>
        public static void CleanOldVelopackPackages()
        {
            try
            {
                string packagesPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenraTix"), "Packages");
                if (Directory.Exists(packagesPath))
                {
                    // Keeps the two newest *.nupkg files by last write time and deletes the rest;
                    // with two or fewer files, Skip(2) leaves nothing to delete.
                    var files = new DirectoryInfo(packagesPath).GetFiles("*.nupkg").OrderByDescending(f => f.LastWriteTime).Skip(2).ToList();
                    foreach (var file in files)
                    {
                        // If one delete fails, the exception ends the loop, so the remaining old
                        // files stay until the next call, and the error goes only to the console.
                        file.Delete();
                        Console.WriteLine("已清理旧更新文件: " + file.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("清理失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 检查指定端口是否被监听
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public static bool IsPortListening(int port)
        {
            try
            {
                using var client = new TcpClient();
                // A connect attempt to loopback limited to 100 ms: a refused connection makes
                // EndConnect throw, which is caught below as false, and an attempt still pending
                // after the wait also returns false.
                var result = client.BeginConnect("127.0.0.1", port, null, null);
                if (result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(100)))
                {
                    client.EndConnect(result);
                    return true;
                }
            }
            catch { }
            return false;
        }

    }
}

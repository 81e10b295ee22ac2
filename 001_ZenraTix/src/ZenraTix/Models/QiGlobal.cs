using System.Runtime.InteropServices;

namespace ZenraTix.Models
{
    /// <summary>
    /// 全局常量
    /// </summary>
    public static class QiGlobal
    {
        public const string APP_NAME = "ZenraTix";
        public const string APP_VER = "1.0.0";
        public static readonly string APP_CPU = RuntimeInformation.ProcessArchitecture.ToString().ToUpperInvariant();
        public const string ROOTPATH = "ZenraTix";
        public const string SQLITEDBNAME = "zenratix.db";
        public const string WEBCACHEDIR = "WebCache";
        public const string JSONDIR = "Jsons";
        public const string LANGDIR = "Langs";
        public const string LOGDIR = "Logs";
        public const string LASTEXTENSIONVER = "lastextver.json";
        public const string SCRIPTDIR = "Scripts";
        public const string SCRIPT_CHANNEL = "production";
        public const int MAX_CHAT_NUM = 20;
    }
}

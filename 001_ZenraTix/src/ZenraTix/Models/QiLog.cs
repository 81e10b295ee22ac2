using Serilog;

namespace ZenraTix.Models
{
    /// <summary>
    /// 日志（Serilog 文件日志，目录 QiUtil.getLogsPath()）
    /// </summary>
    public static class QiLog
    {
        public static void init()
        {
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(QiUtil.getLogsPath(), "log-.txt"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 15)
                .CreateLogger();
        }

        public static void info(string message) => Log.Information(message);

        public static void warn(string message) => Log.Warning(message);

        public static void warn(Exception ex, string message) => Log.Warning(ex, message);

        public static void error(string message) => Log.Error(message);

        public static void error(Exception ex, string message) => Log.Error(ex, message);
    }
}

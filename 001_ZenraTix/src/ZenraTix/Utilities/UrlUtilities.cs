using System.Diagnostics;
using ZenraTix.Models;

namespace ZenraTix.Utilities;

public static class UrlUtilities
{
    /// <summary>
    /// 用系统默认浏览器打开网址
    /// </summary>
    public static void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            QiLog.error(e, $"打开网址失败:{url}");
        }
    }
}

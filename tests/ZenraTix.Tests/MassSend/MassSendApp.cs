using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Threading;
using Quaretia.Shared.Data;
using ZenraTix.Models;
using ZenraTix.Models.ChatSet;
using ZenraTix.TransControls.MassSender;
using ZenraTix.ViewModels;

namespace ZenraTix.Tests.MassSend;

/// <summary>The main window of a user with one WhatsApp tab, whose page is played by the test:
/// it answers the WhatsApp mass-sender module's calls and records what it was asked to send.</summary>
internal sealed class MassSendApp
{
    public required MainWindow Window { get; init; }
    public required string OwnerUid { get; init; }
    public MainWindowViewModel Main => (MainWindowViewModel)Window.DataContext!;
    public MassBroadcastTaskStore Store { get; } = new(QiUtil.getSqlitePath);
    /// <summary>"phone|message" for every startSend the page received.</summary>
    public List<string> Sent { get; } = [];
    public List<string> SendModes { get; } = [];
    /// <summary>The last attachment the page was handed: file name and the joined base64 chunks.</summary>
    public (string FileName, string Base64) Attachment { get; private set; }
    public Action? AfterStartSend { get; set; }

    public static async Task<(string Name, string Password)> NewUserWithWhatsAppTabAsync()
    {
        var (name, pwd, _) = TestServer.NewMainAccount();
        await TestServer.LoginAsync(name, pwd);
        var helper = new ChatSetHelper();
        var groupId = long.Parse(helper.getChatsetGroupList().items[0].chatsetgroup_id);
        Assert.True(helper.saveChatSetInfo(new ChatSetAddObj
        {
            GroupId = groupId, ChatType = "whatsapp", IsOpenTrans = true,
            SelfLang = "zh", SelfColor = "#FF0000", TargetLang = "en", TargetColor = "#0000FF",
        }).result);
        return (name, pwd);
    }

    public static async Task<MassSendApp> OpenAsync(string name, string password, Func<MainWindow, Task>? whileOpening = null)
    {
        await TestServer.LoginAsync(name, password);
        var window = new MainWindow();
        window.Show();
        var page = await TestUi.StartBrowserAsync(window);
        var app = new MassSendApp { Window = window, OwnerUid = BroadcastTaskListViewModel.GetOwnerUid() };
        page.PageResponder = app.PlayWhatsApp;
        if (whileOpening != null) await whileOpening(window);
        else await TestUi.Until(() => !app.Main.IsBroadcastQueuePaused); // 队列启动后再建任务，免得被当作启动时未完成的任务
        return app;
    }

    private string? PlayWhatsApp(string script)
    {
        if (script.EndsWith("'].apiVersion", StringComparison.Ordinal)) return "1";
        var call = Regex.Match(script, @"return api\.(\w+)\((.*)\); \}\)\(\)$", RegexOptions.Singleline);
        if (!call.Success) return null;
        var arg = call.Groups[2].Value;
        switch (call.Groups[1].Value)
        {
            case "getNavigationTarget":
                var phone = Arg(arg, "targetRef");
                return JsonSerializer.Serialize(new { url = "https://web.whatsapp.com/send?phone=" + phone, phone });
            case "getConversationStatus":
                return "{\"apiVersion\":1,\"status\":\"ready\"}";
            case "hasAttachment":
                return "false";
            case "beginAttachment":
                Attachment = (Arg(arg, "fileName"), "");
                return "\"ok\"";
            case "appendAttachmentChunk":
                Attachment = (Attachment.FileName, Attachment.Base64 + JsonSerializer.Deserialize<string>(arg));
                return "\"ok\"";
            case "completeAttachment":
                return "\"ok\"";
            case "startSend":
                Sent.Add(Arg(arg, "targetRef") + "|" + Arg(arg, "messageText"));
                SendModes.Add(Arg(arg, "sendMode"));
                if (AfterStartSend != null) Dispatcher.UIThread.Post(AfterStartSend);
                return JsonSerializer.Serialize(new { apiVersion = 1, status = "started", taskId = Arg(arg, "taskId") });
            case "getSendStatus":
                return "{\"apiVersion\":1,\"documentId\":\"doc-1\",\"value\":\"sent:ok\",\"ready\":true}";
            default:
                return null;
        }
    }

    private static string Arg(string json, string name) => JsonDocument.Parse(json).RootElement.GetProperty(name).GetString()!;

    /// <summary>Opens the task editor as the task list's buttons do; the returned task ends when the editor closes.</summary>
    public async Task<(MassSenderWindow Editor, MassSenderViewModel Sender, Task Closed)> OpenEditorAsync(MassBroadcastTaskInfo? task = null)
    {
        var closed = Main.OpenBroadcastTaskEditorAsync(task);
        var editor = await TestUi.Until(() => Window.OwnedWindows.OfType<MassSenderWindow>().FirstOrDefault(w => w.IsVisible));
        var sender = (MassSenderViewModel)editor.DataContext!;
        await TestUi.Until(() => sender.TabItems.Any(tab => tab.IsSelected) && editor.Content is Control { IsEnabled: true } ? sender : null);
        return (editor, sender, closed);
    }

    public MassBroadcastTaskInfo Task(string name) => Store.ListTasks(OwnerUid).Single(task => task.TaskName == name);

    public async Task<MassBroadcastTaskInfo> WaitForStatus(string name, MassBroadcastTaskStatus status)
    {
        try { return await TestUi.Until(() => Store.ListTasks(OwnerUid).FirstOrDefault(task => task.TaskName == name && task.Status == status), 60); }
        catch (TimeoutException) { Assert.Fail($"{name}: {Task(name).Status} {Task(name).ErrorMessage}, sent {Sent.Count}"); throw; }
    }

    public void Close()
    {
        Window.ConfirmExit();
        Window.Close();
    }
}

using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Quaretia.Shared.Data;
using ZenraTix.TransControls.MassSender;
using ZenraTix.ViewModels;

namespace ZenraTix.Tests.MassSend;

public class BroadcastTaskTests
{
    private static async Task SaveAsync(MassSenderViewModel sender, string name, string contacts)
    {
        sender.TaskName = name;
        sender.ManualContactInput = contacts;
        sender.AddManualContactsCommand.Execute(null);
        sender.MessageTemplateText = "Hello {name}\nHi {name}";
        sender.SendIntervalSeconds = 1;
        await sender.SaveBroadcastTaskCommand.ExecuteAsync(null);
    }

    private static void Click(Window window, string text) =>
        window.GetLogicalDescendants().OfType<Button>().First(button => Equals(button.Content, text))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task TaskForAWhatsAppTabRunsThroughTheTabIsRecordedAndDeleted()
    {
        var (name, pwd) = await MassSendApp.NewUserWithWhatsAppTabAsync();
        var app = await MassSendApp.OpenAsync(name, pwd);
        try
        {
            var (_, sender, closed) = await app.OpenEditorAsync();
            sender.TaskName = "Promo";
            sender.MessageTemplateText = "Hello {name}\nHi {name}";
            await sender.SaveBroadcastTaskCommand.ExecuteAsync(null);
            Dispatcher.UIThread.RunJobs();
            Assert.Contains("[错误] 请至少选择一个有效发送目标。", sender.LogText);
            Assert.Empty(app.Store.ListTasks(app.OwnerUid));

            var picture = Path.Combine(TestApp.DataRoot, "offer.png");
            File.WriteAllBytes(picture, [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);
            await sender.AddAttachmentFromDroppedPathAsync(picture);
            await SaveAsync(sender, "Promo", "8613800000001 8613800000002");
            await closed;

            var task = await app.WaitForStatus("Promo", MassBroadcastTaskStatus.Completed);
            Assert.Equal(["8613800000001", "8613800000002"], app.Sent.Select(sent => sent.Split('|')[0]).Order());
            Assert.All(app.Sent, sent => Assert.Contains(sent.Split('|')[1],
                new[] { "Hello " + sent.Split('|')[0], "Hi " + sent.Split('|')[0] }));
            Assert.Equal(["image_with_text", "image_with_text"], app.SendModes);
            Assert.Equal(("offer.png", Convert.ToBase64String(File.ReadAllBytes(picture))), app.Attachment);
            Assert.All(app.Store.ListRecipients(task.TaskId, app.OwnerUid),
                item => Assert.Equal(MassBroadcastRecipientStatus.Sent, item.Status));
            Assert.Equal(2, task.ActualRecipientCount);
            var record = MassSendRecordManager.LoadAllRecords().Single(item => item.Id == "task_" + task.TaskId);
            Assert.Equal(("已完成", 2, 0), (record.Status, record.SuccessCount, record.FailCount));

            var list = new BroadcastTaskListViewModel();
            list.Reload();
            Assert.True(list.DeleteTask(task.TaskId));
            Assert.Empty(list.Tasks);
            Assert.Empty(app.Store.ListRecipients(task.TaskId, app.OwnerUid));
        }
        finally { app.Close(); }
    }

    [AvaloniaFact]
    public async Task PausedQueueKeepsTheTaskWhichEditsBackAndResumesWhereItStopped()
    {
        var (name, pwd) = await MassSendApp.NewUserWithWhatsAppTabAsync();
        var app = await MassSendApp.OpenAsync(name, pwd);
        try
        {
            app.Main.PauseBroadcastQueue();
            var (_, sender, closed) = await app.OpenEditorAsync();
            await SaveAsync(sender, "Later", "8613800000003 8613800000004");
            await closed;
            var task = app.Task("Later");
            Assert.Equal(MassBroadcastTaskStatus.Paused, task.Status);
            await Task.Delay(1500);
            Dispatcher.UIThread.RunJobs();
            Assert.Empty(app.Sent);

            (var editor, sender, closed) = await app.OpenEditorAsync(task);
            Assert.Equal("Hello {name}\nHi {name}", sender.MessageTemplateText);
            Assert.Equal(["8613800000003", "8613800000004"], sender.ContactItems.Where(c => c.IsSelected).Select(c => c.Name).Order());
            editor.Close();
            await closed;

            // 执行窗口上的“暂停全部任务”：当前目标发完后停下，恢复后只发剩下的
            app.AfterStartSend = () =>
            {
                app.AfterStartSend = null;
                Click(app.Window.OwnedWindows.OfType<BroadcastExecutionWindow>().Single(), "暂停全部任务");
            };
            await app.Main.ResumeBroadcastQueueAsync();
            task = await app.WaitForStatus("Later", MassBroadcastTaskStatus.Paused);
            Assert.Single(app.Sent);
            Assert.True(app.Main.IsBroadcastQueuePaused);
            Assert.Single(app.Store.ListRecipients(task.TaskId, app.OwnerUid), item => item.Status == MassBroadcastRecipientStatus.Pending);

            await app.Main.ResumeBroadcastQueueAsync();
            await app.WaitForStatus("Later", MassBroadcastTaskStatus.Completed);
            Assert.Equal(["8613800000003", "8613800000004"], app.Sent.Select(sent => sent.Split('|')[0]).Order());
        }
        finally { app.Close(); }
    }

    [AvaloniaFact]
    public async Task UnfinishedTasksAreOfferedAtStartupAndOnlyTheChosenOneRuns()
    {
        var (name, pwd) = await MassSendApp.NewUserWithWhatsAppTabAsync();
        var app = await MassSendApp.OpenAsync(name, pwd);
        app.Main.PauseBroadcastQueue();
        foreach (var (task, contact) in new[] { ("Chosen", "8613800000005"), ("Left", "8613800000006") })
        {
            var (_, sender, closed) = await app.OpenEditorAsync();
            await SaveAsync(sender, task, contact);
            await closed;
        }
        app.Close();

        BroadcastStartupWindow? startup = null;
        app = await MassSendApp.OpenAsync(name, pwd, async window =>
        {
            startup = await TestUi.Until(() => window.OwnedWindows.OfType<BroadcastStartupWindow>().FirstOrDefault());
        });
        try
        {
            var choices = startup!.GetLogicalDescendants().OfType<CheckBox>().ToList();
            Assert.Equal(2, choices.Count);
            choices.Single(check => check.Content!.ToString()!.StartsWith("Chosen")).IsChecked = true;
            Click(startup, "执行所选任务");

            await app.WaitForStatus("Chosen", MassBroadcastTaskStatus.Completed);
            Assert.Equal(["8613800000005"], app.Sent.Select(sent => sent.Split('|')[0]));
            Assert.Equal(MassBroadcastTaskStatus.Paused, app.Task("Left").Status);
        }
        finally { app.Close(); }
    }
}

using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Quaretia.Shared.Data;
using ZenraTix.Models;
using ZenraTix.TransControls.Chat;
using ZenraTix.TransControls.MassSender;
using ZenraTix.ViewModels;

namespace ZenraTix.Tests.MassSend;

public class MassSenderRuleTests
{
    [AvaloniaFact]
    public async Task RunningTaskCanBeNeitherEditedNorDeleted()
    {
        var (name, pwd, user) = TestServer.NewMainAccount();
        await TestServer.LoginAsync(name, pwd);
        var store = new MassBroadcastTaskStore(QiUtil.getSqlitePath);
        var id = store.SaveTask(new MassBroadcastTaskInfo
        {
            OwnerUid = user.Id, TaskName = "Running", Platform = "whatsapp", WindowId = "1", WindowTitle = "WhatsApp_001",
            PlannedStartAt = DateTime.Now, PlannedRecipientCount = 1,
        }, [new MassBroadcastRecipientInfo { ContactId = "8613800000001", ContactName = "8613800000001", ContactType = "contact" }]);
        store.UpdateStatus(id, user.Id, MassBroadcastTaskStatus.Running);

        var list = new BroadcastTaskListViewModel();
        list.Reload();
        Assert.Equal("执行中", Assert.Single(list.Tasks).Status);
        Assert.False(list.CanEdit || list.CanDelete);
        Assert.Null(list.GetSelectedForEdit());
        Assert.False(list.DeleteTask(id));
        Assert.Single(list.Tasks);
    }

    [AvaloniaFact]
    public async Task PausedTaskOpenedWithoutItsWindowStaysPaused()
    {
        var (name, pwd, user) = TestServer.NewMainAccount();
        await TestServer.LoginAsync(name, pwd);
        var store = new MassBroadcastTaskStore(QiUtil.getSqlitePath);
        var id = store.SaveTask(new MassBroadcastTaskInfo
        {
            OwnerUid = user.Id, TaskName = "Paused", Platform = "whatsapp", WindowId = "1", WindowTitle = "WhatsApp_001",
            PlannedStartAt = DateTime.Now, PlannedRecipientCount = 1,
        }, [new MassBroadcastRecipientInfo { ContactId = "8613800000001", ContactName = "8613800000001", ContactType = "contact" }]);
        store.SetGlobalPaused(user.Id, true);

        var sender = new MassSenderViewModel(new List<ChatGroupViewModel>());
        await sender.LoadBroadcastTaskAsync(id);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("[任务] 原发送窗口不可用", sender.LogText);
        Assert.Equal(MassBroadcastTaskStatus.Paused, store.GetTask(id, user.Id)!.Status);
    }

    [AvaloniaFact]
    public async Task DroppedAttachmentOverSixMegabytesIsRefused()
    {
        var (name, pwd, _) = TestServer.NewMainAccount();
        await TestServer.LoginAsync(name, pwd);
        var sender = new MassSenderViewModel(new List<ChatGroupViewModel>());
        var big = Path.Combine(TestApp.DataRoot, "big.pdf");
        File.WriteAllBytes(big, new byte[6 * 1024 * 1024 + 1]);
        var small = Path.Combine(TestApp.DataRoot, "price.pdf");
        File.WriteAllBytes(small, [1, 2, 3]);

        await sender.AddAttachmentFromDroppedPathAsync(big);
        Dispatcher.UIThread.RunJobs();
        Assert.False(sender.HasAttachment);
        Assert.Contains("[错误] 附件超过 6MB 限制: big.pdf", sender.LogText);

        await sender.AddAttachmentFromDroppedPathAsync(small);
        Assert.True(sender.HasAttachment);
        Assert.Equal("price.pdf", sender.AttachmentInfo);
        sender.RemoveAttachmentsCommand.Execute(null);
        Assert.False(sender.HasAttachment);
    }

    [AvaloniaFact]
    public async Task RetryFailedLoadsTheFailedContactsOfTheLatestRecord()
    {
        var (name, pwd, _) = TestServer.NewMainAccount();
        await TestServer.LoginAsync(name, pwd);
        MassSendRecordManager.SaveRecord(new MassSendRecord
        {
            TaskName = "Promo", StartTime = DateTime.Now, Status = "已完成",
            Items =
            [
                new MassSendRecordItem { ContactName = "8613800000001", ContactId = "8613800000001", TabId = "1", IsManualInput = true, Success = true },
                new MassSendRecordItem { ContactName = "8613800000002", ContactId = "8613800000002", TabId = "1", IsManualInput = true, Success = false },
            ],
        });
        var sender = new MassSenderViewModel(new List<ChatGroupViewModel>());

        sender.RetryFailedCommand.Execute(null);

        var failed = Assert.Single(sender.ContactItems);
        Assert.Equal(("8613800000002", true, "1"), (failed.Name, failed.IsManualInput, failed.TabId));
        Assert.Equal("共 1 个联系人", sender.ContactSummary);
    }
}

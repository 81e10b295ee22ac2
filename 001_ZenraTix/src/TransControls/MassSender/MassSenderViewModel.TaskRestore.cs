/*
 * Reloads a saved broadcast task into the editor so it can be edited again. It reads the task and
 * its recipients from the task store for the current owner, then sets the platform, window
 * selection, schedule, recipient lists, message template and attachment. Each recipient's payload
 * JSON supplies only its manual-input flag. The template and attachment come from the first
 * recipient's payload alone.
 */
using Avalonia.Threading;
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using Newtonsoft.Json;
using ZenraTix.ViewModels;
using Quaretia.Shared.Data;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;


namespace ZenraTix.TransControls.MassSender;

public partial class MassSenderViewModel : ViewModelBase
{
    private async Task RestoreEditingTaskAsync(long taskId)
    {
        var ownerUid = GetBroadcastOwnerUid();
        // This throws before any editor field changes if no task with this id exists for the
        // owner.
        _broadcastTask = _taskStore.GetTask(taskId, ownerUid) ?? throw new InvalidOperationException("群发任务不存在或已被删除。");
        SetSelectedTaskStatus(GetEditorTaskStatus(_broadcastTask));
        _broadcastRecipients = _taskStore.ListRecipients(taskId, ownerUid).ToList();
        TaskName = _broadcastTask.TaskName;
        // Tasks saved as "telegram_k" reopen under "telegram_a". The backing field is assigned
        // directly, so the change notification is raised by hand.
        _selectedPlatform = _broadcastTask.Platform == "telegram_k" ? "telegram_a" : _broadcastTask.Platform;
        OnPropertyChanged(nameof(SelectedPlatform));
        // Tabs are refreshed first, so the selection is matched against the windows open now. Only
        // the tab whose id equals the task's window id stays selected.
        await RefreshTabsAsync();
        foreach (var tab in TabItems)
        {
            tab.IsSelected = tab.TabId == _broadcastTask.WindowId;
        }
        NotifySelectedWindowChanged();
        // A missing window only adds a log line, and the restore goes on.
        if (!TabItems.Any(tab => tab.TabId == _broadcastTask.WindowId))
        {
            AppendLog("[提示] 任务原发送窗口尚未打开，请打开后再执行。");
        }

        SendIntervalSeconds = _broadcastTask.IntervalSeconds;
        // The date and the time of day are both taken from the same planned start.
        ScheduledDate = new DateTimeOffset(_broadcastTask.PlannedStartAt);
        ScheduledTime = _broadcastTask.PlannedStartAt.TimeOfDay;
        IsSendNow = false;
        IsScheduledSend = true;
        // Both lists are cleared so that repeated restores do not duplicate recipients.
        ContactItems.Clear();
        GroupItems.Clear();
        foreach (var item in _broadcastRecipients)
        {
            var payload = JsonConvert.DeserializeObject<BroadcastPayload>(item.PayloadJson) ?? new BroadcastPayload();
            var contact = new ContactOption
            {
                Name = item.ContactName,
                Id = item.ContactId,
                TabId = item.TabId,
                TabTitle = item.TabTitle,
                ContactType = item.ContactType,
                IsManualInput = payload.IsManualInput,
                IsSelected = true
            };

            // Only the type "group" goes to groups. Every other type, including null, goes to
            // contacts.
            if (item.ContactType == "group")
                GroupItems.Add(contact);
            else
                ContactItems.Add(contact);
        }

        // With no recipients this is null, and a default payload is used.
        var payloadSource = _broadcastRecipients.Select(item => item.PayloadJson).FirstOrDefault();
        var payloadValue = !string.IsNullOrWhiteSpace(payloadSource) ? JsonConvert.DeserializeObject<BroadcastPayload>(payloadSource!) ?? new BroadcastPayload() : new BroadcastPayload();
        MessageTemplateText = payloadValue.MessageTemplateText;
        // An attachment is rebuilt only when its base64 data is not blank.
        _selectedAttachment = !string.IsNullOrWhiteSpace(payloadValue.AttachmentBase64) ? new AttachmentPayload
        {
            Token = payloadValue.AttachmentToken,
            FileName = payloadValue.AttachmentFileName,
            MimeType = payloadValue.AttachmentMimeType,
            Base64Data = payloadValue.AttachmentBase64,
            AttachmentType = payloadValue.AttachmentType,
            SizeBytes = payloadValue.AttachmentSize
        } : null;
        HasAttachment = _selectedAttachment is not null;
        AttachmentInfo = _selectedAttachment?.FileName ?? string.Empty;
        UpdateContactSummary();
    }

    private enum SendPayloadMode
    {
        TextOnly = 0,
        ImageOnly = 1,
        FileOnly = 2,
        ImageWithText = 3,
        FileWithText = 4,
    }
}

using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.MassSender
{
    public partial class MassSenderViewModel : ViewModelBase
    {
        private void UpdateContactSummary()
        {
            ContactSummary = $"共 {ContactItems.Count} 个联系人";
            GroupSummary = $"共 {GroupItems.Count} 个群组";
        }

        private static string NormalizeContactType(string? type, string? name)
        {
            var value = (type ?? string.Empty).Trim().ToLowerInvariant();
            return value.Contains("group") || value == "channel" ? "group" : "contact";
        }

        private List<TabOption> GetSelectedSendTabs() => TabItems.Where(tab => tab.IsSelected).ToList();

        private async Task SelectSingleTab(TabOption tab)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var option in TabItems)
                    option.IsSelected = ReferenceEquals(option, tab);
                NotifySelectedWindowChanged();
            });
        }

        /// <summary>
        /// 添加手动输入的目标（手机号 / 用户名），多个用空格隔开
        /// </summary>
        [RelayCommand]
        private void AddManualContacts()
        {
            var targets = (ManualContactInput ?? string.Empty)
                .Split(new[] { ' ', '\t', '\r', '\n', ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => item.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var added = 0;
            foreach (var target in targets)
            {
                var contact = new ContactOption
                {
                    Name = target,
                    Id = target,
                    ContactType = "contact",
                    IsManualInput = true,
                    IsSelected = true
                };
                var key = BuildContactIdentityKey(contact);
                var existing = ContactItems.FirstOrDefault(item =>
                    string.Equals(BuildContactIdentityKey(item), key, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    existing.IsSelected = true;
                    continue;
                }

                ContactItems.Add(contact);
                added++;
            }

            ManualContactInput = string.Empty;
            UpdateContactSummary();
            AppendLog($"[信息] 已添加 {added} 个手动输入目标");
        }

        /// <summary>
        /// 把未分配标签页的手动目标依次分配到选中的标签页
        /// </summary>
        private List<ContactOption> AssignManualContactsToTabs(List<ContactOption> contacts)
        {
            var tabs = GetSelectedSendTabs();
            var unassigned = contacts
                .Where(contact => contact.IsManualInput && !tabs.Any(tab => tab.TabId == contact.TabId))
                .ToList();
            if (unassigned.Count == 0)
                return contacts;

            if (tabs.Count == 0)
            {
                AppendLog("[错误] 手动输入的目标需要先选择发送窗口");
                return contacts.Except(unassigned).ToList();
            }

            for (var index = 0; index < unassigned.Count; index++)
            {
                var tab = tabs[index % tabs.Count];
                unassigned[index].TabId = tab.TabId;
                unassigned[index].TabTitle = tab.Title;
            }

            return contacts;
        }

        private List<ContactOption> ValidateSelectedContactsForSend(List<ContactOption> contacts)
        {
            var valid = new List<ContactOption>();
            foreach (var contact in contacts)
            {
                if (string.IsNullOrWhiteSpace(contact.TabId))
                {
                    AppendLog($"[跳过] {contact.Name}: 未分配发送窗口");
                    continue;
                }

                var chatType = TabItems.FirstOrDefault(tab => tab.TabId == contact.TabId)?.ChatType ?? SelectedPlatform;
                if (contact.IsManualInput && !IsValidManualTarget(chatType, contact.Id))
                {
                    AppendLog($"[跳过] {contact.Name}: 手动输入格式无效");
                    continue;
                }

                valid.Add(contact);
            }

            return valid;
        }

        private static bool IsValidManualTarget(string chatType, string target) => chatType == "whatsapp"
            ? Regex.IsMatch(target ?? string.Empty, @"^\+?\d{5,15}$")
            : Regex.IsMatch(target ?? string.Empty, @"^[@+]?[A-Za-z0-9_.]{2,64}$");

        /// <summary>
        /// 消息模板：每行一条
        /// </summary>
        private string[] GetMessageTemplates() =>
            (MessageTemplateText ?? string.Empty)
                .Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToArray();

        private static string ProcessTemplate(string template, string name) =>
            (template ?? string.Empty).Replace("{name}", name ?? string.Empty);

        private static SendPayloadMode GetSendPayloadMode(bool hasText, AttachmentPayload? attachment)
        {
            if (attachment == null)
                return SendPayloadMode.TextOnly;

            var isImage = string.Equals(attachment.AttachmentType, "image", StringComparison.OrdinalIgnoreCase);
            if (hasText)
                return isImage ? SendPayloadMode.ImageWithText : SendPayloadMode.FileWithText;
            return isImage ? SendPayloadMode.ImageOnly : SendPayloadMode.FileOnly;
        }

        public void DeduplicateGroupsNow()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var toRemove = GroupItems.Where(group => !seen.Add(BuildContactIdentityKey(group))).ToList();
            foreach (var remove in toRemove) GroupItems.Remove(remove);
            AppendLog($"[信息] 群组去重完成，移除 {toRemove.Count} 个重复项");
            UpdateContactSummary();
        }

        [RelayCommand]
        private Task AddImageAttachment() => PickAttachmentAsync(true);

        [RelayCommand]
        private Task AddFileAttachment() => PickAttachmentAsync(false);

        [RelayCommand]
        private void RemoveAttachments()
        {
            _selectedAttachment = null;
            HasAttachment = false;
            AttachmentInfo = string.Empty;
        }

        private async Task PickAttachmentAsync(bool image)
        {
            var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            var owner = lifetime?.Windows.FirstOrDefault(window => window.IsVisible && ReferenceEquals(window.DataContext, this));
            if (owner == null)
                return;

            var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = image ? "选择图片" : "选择文件",
                AllowMultiple = false,
                FileTypeFilter = image ? [FilePickerFileTypes.ImageAll] : null
            });
            await AddAttachmentFromDroppedPathAsync(files.FirstOrDefault()?.TryGetLocalPath());
        }

        /// <summary>
        /// 读取附件（拖放或选择），大小不超过 MaxAttachmentBytes
        /// </summary>
        public async Task AddAttachmentFromDroppedPathAsync(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !CanEditTargets)
                return;

            try
            {
                var file = new FileInfo(path);
                if (!file.Exists)
                {
                    AppendLog($"[错误] 附件不存在: {path}");
                    return;
                }

                if (file.Length > MaxAttachmentBytes)
                {
                    AppendLog($"[错误] 附件超过 {MaxAttachmentBytes / 1024 / 1024}MB 限制: {file.Name}");
                    return;
                }

                var bytes = await File.ReadAllBytesAsync(file.FullName);
                var mimeType = GetAttachmentMimeType(file.Extension);
                _selectedAttachment = new AttachmentPayload
                {
                    Token = Guid.NewGuid().ToString("N"),
                    FileName = file.Name,
                    MimeType = mimeType,
                    Base64Data = Convert.ToBase64String(bytes),
                    AttachmentType = mimeType.StartsWith("image/", StringComparison.Ordinal) ? "image" : "file",
                    SizeBytes = bytes.LongLength
                };
                HasAttachment = true;
                AttachmentInfo = file.Name;
                AppendLog($"[信息] 已添加附件: {file.Name} ({bytes.LongLength / 1024.0:F1} KB)");
            }
            catch (Exception ex)
            {
                AppendLog($"[错误] 读取附件失败: {ex.Message}");
            }
        }

        private static string GetAttachmentMimeType(string extension) => extension.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".mp4" => "video/mp4",
            ".pdf" => "application/pdf",
            ".txt" => "text/plain",
            ".doc" => "application/msword",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".xls" => "application/vnd.ms-excel",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ".zip" => "application/zip",
            _ => "application/octet-stream"
        };
    }
}

/*
 * Keeps the core state of a mass-send view model: the chosen platform, the chat tabs found for it,
 * the contacts and groups fetched from those tabs, the send settings, and the progress and log
 * text bound to the UI. Changing the platform rebuilds the tab list from the supplied chat group
 * view models. Fetching contacts activates each selected tab, runs a platform script in its web
 * view and sorts the returned entries into contact and group lists. Send results go into the
 * current record under a lock so background work can append to it, and each persist pushes that
 * record to sqlite, the record manager and TaskRecordUpdated subscribers. CanEditTargets blocks
 * target edits while a send or a fetch is running.
 */
#pragma warning disable IL2026

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.IO;
using System.Threading.Channels;
using Avalonia.Controls;
using Avalonia.Media;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using IOPath = System.IO.Path;
using Newtonsoft.Json;
using Quaretia.Shared.Data;
using ZenraTix.Models;
using ZenraTix.TransControls.Browser;
using ZenraTix.TransControls.Chat;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.MassSender
{
    public partial class MassSenderViewModel : ViewModelBase
    {
        /// <summary>
        /// Only WhatsApp and Telegram (WebA) are offered here, although ManualContactWatermark and
        /// the scan log in RefreshTabsAsync also handle other platform values.
        /// </summary>
        [ObservableProperty] private List<ComboOption> _platformOptions = new()
        {
            new() { Text = "WhatsApp", Value = "whatsapp" },
            new() { Text = "Telegram", Value = "telegram_a" }
        };

        /// <summary>平台选择：whatsapp / telegram_k / telegram_a</summary>
        private string _selectedPlatform = "whatsapp";

        /// <summary>
        /// The setter ignores the new value while a send or contact fetch is running, or when it
        /// equals the current one. An accepted change also re-raises the watermark and starts a tab
        /// refresh that is not awaited.
        /// </summary>
        public string SelectedPlatform
        {
            get => _selectedPlatform;
            set
            {
                if (!IsRunning && !IsFetchingContacts && _selectedPlatform != value)
                {
                    _selectedPlatform = value;
                    OnPropertyChanged(nameof(SelectedPlatform));
                    OnPropertyChanged(nameof(ManualContactWatermark));
                    _ = RefreshTabsAsync();
                }
            }
        }

        /// <summary>
        /// Anything not matched here, including "whatsapp" and "telegram_k", gets the phone-number
        /// hint with country code.
        /// </summary>
        public string ManualContactWatermark => SelectedPlatform switch
        {
            "telegram_a" => "输入 @用户名或用户名，多个用空格隔开，如 hao123 hao234 hao345",
            "instagram" => "输入用户名，多个用空格隔开，如 user1 user2 user3",
            "messenger" => "输入用户名，多个用空格隔开，如 user1 user2 user3",
            "facebook" => "输入用户名，多个用空格隔开，如 user1 user2 user3",
            _ => "输入手机号（国家码+手机号），多个号码用空格隔开，如 1123123123 85212345678"
        };

        /// <summary>
        /// Bound to the target editing controls. It is re-raised whenever IsRunning or
        /// IsFetchingContacts changes, through their NotifyPropertyChangedFor attributes.
        /// </summary>
        public bool CanEditTargets => !IsRunning && !IsFetchingContacts;

        /// <summary>
        /// These three collections are bound to the UI, so they are only mutated on the UI thread
        /// inside Dispatcher calls, or from commands that already run there.
        /// </summary>
        [ObservableProperty] private ObservableCollection<TabOption> _tabItems = new();
        [ObservableProperty] private ObservableCollection<ContactOption> _contactItems = new();
        [ObservableProperty] private ObservableCollection<ContactOption> _groupItems = new();

        [ObservableProperty] private string _contactSummary = "共 0 个联系人";
        [ObservableProperty] private string _groupSummary = "共 0 个群组";
        [ObservableProperty] private string _manualContactInput = string.Empty;

        [ObservableProperty] private string _taskName = string.Empty;
        [ObservableProperty] private string _messageTemplateText = string.Empty;
        [ObservableProperty] private string _attachmentInfo = string.Empty;
        [ObservableProperty] private bool _hasAttachment;
        [ObservableProperty] private bool _isScheduledSend;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditTargets))] private bool _isRunning;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditTargets))] private bool _isFetchingContacts;
        [ObservableProperty] private decimal _sendIntervalSeconds = 30m;
        [ObservableProperty] private bool _isSendNow = true;
        [ObservableProperty] private DateTimeOffset? _scheduledDate = DateTimeOffset.Now;
        [ObservableProperty] private TimeSpan? _scheduledTime = TimeSpan.FromHours(12);
        [ObservableProperty] private bool _canStart = true;
        [ObservableProperty] private string _pauseButtonText = "暂停";
        [ObservableProperty] private string _overallProgress = "总进度: 0/0";
        [ObservableProperty] private string _overallStats = string.Empty;
        [ObservableProperty] private bool _hasProgress;
        [ObservableProperty] private ObservableCollection<TabSendStatus> _tabStatusList = new();
        [ObservableProperty] private bool _hasLog;
        [ObservableProperty] private string _logText = string.Empty;

        private CancellationTokenSource? _cts;
        /// <summary>
        /// Volatile so that a change written on one thread is visible to other threads that read
        /// the flag without a lock.
        /// </summary>
        private volatile bool _isPaused;
        private volatile bool _abortRequested;
        private string _terminationStatus = "已完成";

        /// <summary>
        /// Guards access to _currentRecord and its Items list, which background send work and the
        /// UI thread can both touch.
        /// </summary>
        private readonly object _recordSync = new();
        /// <summary>
        /// Together with _lastPlatformScanLogAt, this holds back repeated "tabs found" log lines in
        /// RefreshTabsAsync.
        /// </summary>
        private string _lastPlatformScanLogKey = string.Empty;
        private DateTime _lastPlatformScanLogAt = DateTime.MinValue;
        /// <summary>
        /// Caches the loaded module script text, keyed case-insensitively by the spec's chat type,
        /// so each module is loaded only once per view model.
        /// </summary>
        private readonly Dictionary<string, string> _massSenderModuleSources = new(StringComparer.OrdinalIgnoreCase);
        private readonly MassBroadcastTaskStore _taskStore = new(() => QiUtil.getSqlitePath());
        private List<MassBroadcastRecipientInfo> _broadcastRecipients = new();

        private const double AutoJitterMinSeconds = 0.15;
        private const double AutoJitterMaxSeconds = 0.6;
        /// <summary>
        /// 6 * 1024 * 1024 = 6,291,456 bytes.
        /// </summary>
        private const int MaxAttachmentBytes = 6 * 1024 * 1024;
        private const int SendPollIntervalMs = 250;
        private const int MassSenderApiVersion = 1;

        private AttachmentPayload? _selectedAttachment;
        private CancellationTokenSource? _contactsCts;
        private MassBroadcastTaskInfo? _broadcastTask;
        private MassSendRecord? _loadedRecord;
        private bool _pauseExitRequested;
        private bool _executionInProgress;
        private MassBroadcastTaskStatus _selectedTaskStatus;

        private List<ChatGroupViewModel>? _groupVms;

        private MassSendRecord? _currentRecord;

        /// <summary>任务记录更新回调</summary>
        public event Action<MassSendRecord>? TaskRecordUpdated;

        /// <summary>当前记录</summary>
        public MassSendRecord? CurrentRecord => _currentRecord;

        /// <summary>队列是否处于暂停状态</summary>
        public bool IsQueuePaused => _isPaused;

        /// <summary>
        /// Returns null for null input. Otherwise it builds a new payload with the same field
        /// values; the string fields, such as Base64Data, point to the same string instances.
        /// </summary>
        private static AttachmentPayload? CloneAttachmentPayload(AttachmentPayload? attachment)
        {
            if (attachment == null)
                return null;

            return new AttachmentPayload
            {
                Token = attachment.Token,
                FileName = attachment.FileName,
                MimeType = attachment.MimeType,
                Base64Data = attachment.Base64Data,
                AttachmentType = attachment.AttachmentType,
                SizeBytes = attachment.SizeBytes
            };
        }

        /// <summary>
        /// Takes the lock so concurrent senders can append safely. The item is dropped without
        /// notice when no record is current.
        /// </summary>
        private void AddRecordItemThreadSafe(MassSendRecordItem item)
        {
            lock (_recordSync)
            {
                var record = _currentRecord;
                if (record == null)
                    return;

                record.Items.Add(item);
            }
        }

        /// <summary>
        /// Stamps the end time and recounts the outcome from the items, so the counts always match
        /// the list. For example, 5 items with 3 successes give (3, 2). It returns (0, 0) when
        /// there is no record.
        /// </summary>
        private (int SuccessCount, int FailCount) FinalizeCurrentRecordSnapshot()
        {
            lock (_recordSync)
            {
                if (_currentRecord == null)
                    return (0, 0);

                _currentRecord.EndTime = DateTime.Now;
                _currentRecord.SuccessCount = _currentRecord.Items.Count(i => i.Success);
                _currentRecord.FailCount = _currentRecord.Items.Count(i => !i.Success);
                return (_currentRecord.SuccessCount, _currentRecord.FailCount);
            }
        }

        /// <summary>
        /// Only the progress fields are updated inside the lock. The sqlite sync, manager update
        /// and event run after it, so their handlers never run while the lock is held. The snapshot
        /// is the same record object, not a copy.
        /// </summary>
        private void PersistCurrentRecordProgress()
        {
            MassSendRecord? snapshot;
            lock (_recordSync)
            {
                snapshot = _currentRecord;
                if (snapshot == null)
                    return;

                // NextItemIndex is set to the number of items already recorded, which marks how
                // far the run has got.
                snapshot.NextItemIndex = snapshot.Items.Count;
                snapshot.ActualSendCount = snapshot.Items.Count(item => item.Success);
            }

            SyncSqliteProgress(snapshot);
            MassSendRecordManager.UpdateRecord(snapshot);
            TaskRecordUpdated?.Invoke(snapshot);
        }

        /// <summary>
        /// Records a failed item for each contact when the send could not reach them at all, using
        /// the mode "infra_failed". It then persists once and updates the tab status on the UI
        /// thread. An empty contact list does nothing.
        /// </summary>
        private void RecordInfrastructureFailuresForContacts(
            TabOption? tab,
            TabSendStatus? status,
            IEnumerable<ContactOption> contacts,
            string errorMessage,
            AttachmentPayload? attachmentSnapshot)
        {
            var contactList = contacts.ToList();
            if (contactList.Count == 0)
                return;

            var platform = GetScriptPlatformTag(tab?.ChatType ?? SelectedPlatform);
            // The title falls back through the tab, the status, the first contact's tab title,
            // then tab ids, and finally "unknown".
            var tabTitle = tab?.Title
                ?? status?.TabTitle
                ?? contactList.FirstOrDefault()?.TabTitle
                ?? tab?.TabId
                ?? status?.TabId
                ?? "unknown";
            var attachmentType = attachmentSnapshot?.AttachmentType ?? "none";

            foreach (var contact in contactList)
            {
                AddRecordItemThreadSafe(new MassSendRecordItem
                {
                    ContactName = contact.Name,
                    ContactId = contact.Id,
                    TabId = contact.TabId,
                    TabTitle = contact.TabTitle,
                    ContactType = contact.ContactType,
                    IsManualInput = contact.IsManualInput,
                    Platform = platform,
                    SendMode = "infra_failed",
                    AttachmentType = attachmentType,
                    MessageSent = string.Empty,
                    Success = false,
                    ErrorMessage = errorMessage,
                    ScriptResult = errorMessage,
                    SendTime = DateTime.Now
                });

                AppendLog($"[✗] {tabTitle} → {contact.Name}: 失败 {errorMessage} | 平台={platform} 模式=infra_failed 附件={attachmentType} 结果={errorMessage}");
            }

            // Persists once after all items are added rather than after each contact.
            PersistCurrentRecordProgress();

            if (status != null)
            {
                // Posted to the UI thread because status is bound to the view. For example, with
                // Sent 4, Total 10 and 3 failures added, StatusText becomes "7/10".
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    status.IsRunning = false;
                    status.Failed += contactList.Count;
                    status.StatusText = $"{status.Sent + status.Failed}/{status.Total}";
                    OnPropertyChanged(nameof(TabStatusList));
                    UpdateOverallProgress();
                });
            }
        }

        // 缓存构造函数参数
        private readonly Func<ChatGroupViewModel, string, Task>? _activateTab;

        /// <summary>
        /// The constructor starts a refresh without awaiting it. IsRunning and IsFetchingContacts
        /// are false at this point, so the refresh's CanEditTargets check passes.
        /// </summary>
        public MassSenderViewModel(List<ChatGroupViewModel> groupVms, Func<ChatGroupViewModel, string, Task>? activateTab = null)
        {
            _groupVms = groupVms;
            _activateTab = activateTab;
            _ = RefreshTabsAsync();
        }

        public MassSenderViewModel(ChatGroupViewModel groupVm, Func<ChatGroupViewModel, string, Task>? activateTab = null)
            : this(new List<ChatGroupViewModel> { groupVm }, activateTab)
        {
        }

        /// <summary>
        /// Looks for the decorator named "ChatViewPanel" and returns its child only when it is a
        /// ChatWebView. When the panel is missing or its child is another type, it returns null;
        /// any exception is logged and also yields null.
        /// </summary>
        private ChatWebView? GetChatWebView(ChatView chatView)
        {
            try
            {
                var panel = chatView.FindControl<Avalonia.Controls.Decorator>("ChatViewPanel");
                if (panel != null && panel.Child is ChatWebView webView)
                    return webView;
            }
            catch (Exception ex)
            {
                AppendLog($"[错误] 获取 WebView 失败: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Cancellation is checked only on entry and during the final delay, not during the
        /// activation callback or the UI work.
        /// </summary>
        private async Task ActivateTabForWebViewAsync(TabOption tab, int delayMs, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            if (_activateTab != null && tab.GroupVm != null)
                await _activateTab(tab.GroupVm, tab.TabId);

            // On the UI thread, selects the first tab item whose header text equals the tab title.
            // In the selected grid, it then shows the first ChatView and hides every other
            // ChatView.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (tab.GroupVm?.ChatTabsContent is TabControl tabControl)
                {
                    foreach (var tabItem in tabControl.Items)
                    {
                        if (tabItem is TabItem ti && ti.Header?.ToString() == tab.Title)
                        {
                            tabControl.SelectedItem = ti;
                            break;
                        }
                    }
                }

                var content = tab.GroupVm?.SelectedContent;
                if (content is Grid grid)
                {
                    foreach (var child in grid.Children)
                    {
                        if (child is ChatView cv)
                        {
                            foreach (var p in grid.Children)
                            {
                                if (p != cv && p is ChatView)
                                    p.IsVisible = false;
                            }
                            cv.IsVisible = true;
                            break;
                        }
                    }
                }
            });

            // A settle delay after switching, which lets the page render before a script runs.
            // Zero skips it.
            if (delayMs > 0)
                await Task.Delay(delayMs, ct);
        }

        [RelayCommand]
        private async Task RefreshTabs()
        {
            await RefreshTabsAsync();
        }

        /// <summary>
        /// Does nothing while targets are locked. The whole rebuild runs on the UI thread and also
        /// clears the contact and group lists, so a refresh discards any fetched contacts.
        /// </summary>
        private async Task RefreshTabsAsync()
        {
            if (!CanEditTargets)
                return;

            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                TabItems.Clear();
                ContactItems.Clear();
                GroupItems.Clear();

                // Tab ids are deduplicated case-insensitively across all group view models and
                // platform aliases, so a tab returned under two aliases is listed once.
                var seenTabIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var platformAliases = GetPlatformAliases(SelectedPlatform);

                // _groupVms is always assigned by the constructor before this runs.
                foreach (var groupVm in _groupVms!)
                {
                    foreach (var platformAlias in platformAliases)
                    {
                        var tabs = groupVm.GetChatTabsByType(platformAlias);
                        foreach (var (tabId, title, chatType, viewRef) in tabs)
                        {
                            if (seenTabIds.Contains(tabId)) continue;
                            seenTabIds.Add(tabId);

                            // Only the first tab found starts selected.
                            var isFirst = TabItems.Count == 0;
                            TabItems.Add(new TabOption
                            {
                                TabId = tabId,
                                Title = title,
                                ChatType = chatType,
                                GroupVm = groupVm,
                                ViewRef = viewRef,
                                IsSelected = isFirst
                            });
                        }
                    }
                }

                UpdateContactSummary();
                NotifySelectedWindowChanged();
                var platformName = SelectedPlatform switch
                {
                    "whatsapp" => "WhatsApp",
                    "telegram_a" => "Telegram(WebA)",
                    "telegram_k" => "Telegram(WebK)",
                    "messenger" => "Facebook/Messenger",
                    "instagram" => "Instagram",
                    _ => SelectedPlatform
                };
                // The log line is written when the platform|count key changes, or when 2.5 seconds
                // have passed since the last one. For example, refreshing "whatsapp|3" twice
                // within a second logs once.
                var platformScanLogKey = $"{SelectedPlatform}|{TabItems.Count}";
                var now = DateTime.Now;
                if (!string.Equals(_lastPlatformScanLogKey, platformScanLogKey, StringComparison.Ordinal) ||
                    (now - _lastPlatformScanLogAt).TotalSeconds >= 2.5)
                {
                    _lastPlatformScanLogKey = platformScanLogKey;
                    _lastPlatformScanLogAt = now;
                    AppendLog($"[信息] 当前平台={platformName}({SelectedPlatform})，找到 {TabItems.Count} 个标签页");
                }
            });
        }

        /// <summary>
        /// For each selected tab, this activates the tab, gets its web view, and reads entries
        /// either through a mass-sender module or through a plain platform script. Entries with a
        /// name become contacts or groups. The per-tab ContactsFetchSucceeded and ContactCount
        /// values record the outcome.
        /// </summary>
        [RelayCommand]
        private async Task FetchContacts()
        {
            if (!CanEditTargets)
                return;

            IsFetchingContacts = true;
            // The token from this source is passed to tab activation, module loading and the
            // contact wait. The source is disposed and cleared in the finally block.
            _contactsCts = new CancellationTokenSource();
            var fetchToken = _contactsCts.Token;
            try
            {
                ContactItems.Clear();
                GroupItems.Clear();

                // Copied to a list so the loop is unaffected if the tab collection changes during
                // the awaits.
                foreach (var tab in TabItems.Where(t => t.IsSelected).ToList())
                {
                    try
                    {
                        tab.ContactsFetchSucceeded = false;
                        tab.ContactCount = 0;
                        AppendLog($"[信息] {tab.Title}: 正在获取联系人和群组... ({tab.ChatType})");

                        if (tab.ViewRef == null)
                            throw new InvalidOperationException("账号聊天窗口已关闭，请刷新账号列表。");

                        bool isMassSenderModule = IsMassSenderModulePlatform(tab.ChatType);
                        // Module platforms activate with no settle delay; the others wait 400 ms.
                        await ActivateTabForWebViewAsync(tab, isMassSenderModule ? 0 : 400, fetchToken);
                        var webView = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => GetChatWebView(tab.ViewRef));
                        if (webView == null)
                            throw new InvalidOperationException("无法获取账号浏览器，请重新打开聊天窗口。");

                        List<Dictionary<string, string>>? items;
                        if (isMassSenderModule)
                        {
                            if (!MassSenderScriptLoader.TryGetSpec(tab.ChatType, out var moduleSpec))
                                throw new InvalidOperationException("未找到 " + tab.ChatType + " 群发模块。");

                            // The first fetch for a module loads its source and caches it; later
                            // fetches reuse that source.
                            if (!_massSenderModuleSources.TryGetValue(moduleSpec.ChatType, out var scriptSource))
                            {
                                scriptSource = await MassSenderScriptLoader.LoadAsync(tab.ChatType, fetchToken);
                                _massSenderModuleSources[moduleSpec.ChatType] = scriptSource;
                            }

                            var scriptResult = await WaitForMassContactsAsync(webView, tab, moduleSpec, scriptSource, fetchToken);
                            items = scriptResult.Contacts;
                            // An "empty" status counts as a successful fetch with no entries, and
                            // the loop moves on to the next tab.
                            if (scriptResult.Status == "empty")
                            {
                                tab.ContactsFetchSucceeded = true;
                                AppendLog($"[信息] {tab.Title}: WhatsApp 会话列表为空。");
                                continue;
                            }
                        }
                        else
                        {
                            var script = GetFetchContactsScriptByPlatform(tab.ChatType);
                            AppendLog($"[调试] 脚本长度={script?.Length ?? 0}, 平台={tab.ChatType}");
                            var result = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                                await webView.RunJavaScriptAsync<string>(script));

                            // Only the first 200 characters of the raw result are logged.
                            AppendLog($"[调试] 脚本返回: {(result == null ? "null" : result.Length > 200 ? result.Substring(0, 200) + "..." : result)}");

                            // An empty string, "[]" or the text "null" counts as a failed fetch
                            // for this tab.
                            if (string.IsNullOrEmpty(result) || result == "[]" || result == "null")
                            {
                                tab.ContactsFetchSucceeded = false;
                                AppendLog($"[警告] {tab.Title}: 未获取到数据 (空或null)");
                                continue;
                            }

                            items = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(result);
                            AppendLog($"[调试] JSON解析: items={(items == null ? "null" : items.Count.ToString())}");
                            if (items == null || items.Count == 0)
                            {
                                tab.ContactsFetchSucceeded = false;
                                AppendLog($"[警告] {tab.Title}: 列表为空 (JSON解析后)");
                                continue;
                            }
                        }

                        int contactCount = 0;
                        int groupCount = 0;

                        // Switches to the UI thread because GroupItems and ContactItems are bound
                        // to the view.
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            var seenInTab = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                            foreach (var item in items)
                            {
                                var name = item.ContainsKey("name") ? item["name"] : "";
                                // A missing id falls back to the name, and a missing type falls
                                // back to "contact". Entries with an empty name are skipped.
                                var id = item.ContainsKey("id") ? item["id"] : name;
                                var type = item.ContainsKey("type") ? item["type"] : "contact";

                                if (!string.IsNullOrEmpty(name))
                                {
                                    var contactType = NormalizeContactType(type, name);

                                    // The key combines tab, normalized type and the trimmed id, or
                                    // the name when the id is blank. For example,
                                    // "tab1|contact|12345". Duplicates are only caught within this
                                    // tab during this fetch.
                                    var signature = $"{tab.TabId}|{contactType}|{(string.IsNullOrWhiteSpace(id) ? name : id).Trim()}";
                                    if (seenInTab.Contains(signature))
                                        continue;

                                    seenInTab.Add(signature);

                                    var contact = new ContactOption
                                    {
                                        Name = name,
                                        Id = id,
                                        TabId = tab.TabId,
                                        TabTitle = tab.Title,
                                        ContactType = contactType,
                                        IsSelected = false
                                    };

                                    if (contactType == "group")
                                    {
                                        GroupItems.Add(contact);
                                        groupCount++;
                                    }
                                    else
                                    {
                                        ContactItems.Add(contact);
                                        contactCount++;
                                    }
                                }
                            }

                            tab.ContactCount = contactCount;
                            tab.ContactsFetchSucceeded = true;
                        });
                        AppendLog($"[成功] {tab.Title}: 获取到 {contactCount} 个联系人, {groupCount} 个群组");
                    }
                    catch (OperationCanceledException)
                    {
                        AppendLog("[停止] 已取消联系人读取。");
                        break;
                    }
                    catch (Exception ex)
                    {
                        tab.ContactsFetchSucceeded = false;
                        tab.ContactCount = 0;
                        AppendLog($"[错误] {tab.Title}: 获取失败 - {ex.Message}");
                    }
                }

                // Runs after the loop, including after a cancel, so the summaries reflect what was
                // added.
                UpdateContactSummary();
            }
            finally
            {
                IsFetchingContacts = false;
                _contactsCts?.Dispose();
                _contactsCts = null;
            }
        }

        /// <summary>
        /// Adds entries pushed from outside for one tab, appending to the existing lists without
        /// clearing them or checking for duplicates. Parse errors are logged. Exceptions thrown
        /// later inside the posted UI work are not caught by this try.
        /// </summary>
        public void OnContactsReceived(string tabId, string contactsJson)
        {
            try
            {
                var contacts = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(contactsJson);
                if (contacts == null) return;

                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    int contactCount = 0;
                    int groupCount = 0;

                    foreach (var c in contacts)
                    {
                        var name = c.ContainsKey("name") ? c["name"] : "";
                        var id = c.ContainsKey("id") ? c["id"] : name;
                        var type = c.ContainsKey("type") ? c["type"] : "contact";

                        if (!string.IsNullOrEmpty(name))
                        {
                            var contactType = NormalizeContactType(type, name);
                            var contact = new ContactOption
                            {
                                Name = name,
                                Id = id,
                                TabId = tabId,
                                TabTitle = TabItems.FirstOrDefault(t => t.TabId == tabId)?.Title ?? tabId,
                                ContactType = contactType,
                                IsSelected = false
                            };

                            if (contactType == "group")
                            {
                                GroupItems.Add(contact);
                                groupCount++;
                            }
                            else
                            {
                                ContactItems.Add(contact);
                                contactCount++;
                            }
                        }
                    }

                    // The count set here covers only this batch, even though earlier entries for
                    // the tab stay in the lists.
                    var tab = TabItems.FirstOrDefault(t => t.TabId == tabId);
                    if (tab != null)
                    {
                        tab.ContactCount = contactCount;
                        tab.ContactsFetchSucceeded = true;
                    }
                });
            }
            catch (Exception ex)
            {
                AppendLog($"[错误] 解析联系人数据失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Affects only ContactItems; the group selection has its own commands.
        /// </summary>
        [RelayCommand]
        private void SelectAllContacts()
        {
            foreach (var c in ContactItems) c.IsSelected = true;
            UpdateContactSummary();
        }

        [RelayCommand]
        private void DeselectAllContacts()
        {
            foreach (var c in ContactItems) c.IsSelected = false;
            UpdateContactSummary();
        }

        /// <summary>
        /// Keeps the first contact for each identity key from BuildContactIdentityKey and removes
        /// the later ones. Groups are not touched.
        /// </summary>
        [RelayCommand]
        private void DeduplicateContacts()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var toRemove = new List<ContactOption>();

            foreach (var contact in ContactItems)
            {
                var key = BuildContactIdentityKey(contact);
                if (seen.Contains(key))
                {
                    toRemove.Add(contact);
                }
                else
                {
                    seen.Add(key);
                }
            }

            // Removal happens after the scan because changing the collection while enumerating it
            // would throw.
            foreach (var remove in toRemove) ContactItems.Remove(remove);
            AppendLog($"[信息] 联系人去重完成，移除 {toRemove.Count} 个重复项");
            UpdateContactSummary();
        }

        /// <summary>
        /// A public entry point for callers outside the generated command.
        /// </summary>
        public void DeduplicateContactsNow()
        {
            DeduplicateContacts();
        }

        /// <summary>
        /// Marks every group as selected, then refreshes the summary text.
        /// </summary>
        [RelayCommand]
        private void SelectAllGroups()
        {
            foreach (var g in GroupItems) g.IsSelected = true;
            UpdateContactSummary();
        }

        /// <summary>
        /// Clears the selection on every group, then refreshes the summary text.
        /// </summary>
        [RelayCommand]
        private void DeselectAllGroups()
        {
            foreach (var g in GroupItems) g.IsSelected = false;
            UpdateContactSummary();
        }
    }
}

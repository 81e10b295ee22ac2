/*
 * Prepares an outgoing chat reply and handles incoming lead-bridge messages for the current chat
 * window. The reply path expands a slash shortcut from the quick-reply library, checks that the
 * draft revision is still current, and then either returns the text unchanged or translates it
 * into the target language. The bridge path parses a JSON event, checks the session, window and
 * platform identity, then either treats it as compose activity or reports it and builds a customer
 * message observation. Both paths re-check `IsLanguageSessionCurrent` or the captured language
 * snapshot after each await, because the chat can change while they wait.
 */
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using System.ComponentModel;
using System.Data.Common;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using Quaretia.Shared.QuickReplies;
using ZenraTix.Models;
using ZenraTix.Models.Notifications;
using ZenraTix.Models.QuickReplies;
using ZenraTix.Models.Trans;
using ZenraTix.ViewModels;
using Quaretia.Shared.Browser;
using Quaretia.Shared.Comments;
using Quaretia.Shared.Trans;

namespace ZenraTix.TransControls.Chat;
public partial class ChatViewModel : ViewModelBase
{
    /// <summary>
    /// Returns a failed result with a code and a user message rather than throwing. On success,
    /// `DispatchGuard` lets the caller re-check the captured language snapshot just before sending.
    /// </summary>
    private async Task<PreparedReplyResult> PrepareOutgoingReplyResultAsync(
        string draft,
        int? expectedReplyRevision,
        string? draftLanguage,
        bool translate)
    {
        if (string.IsNullOrWhiteSpace(draft))
        {
            return PreparedReplyResult.Failed("empty", "回复内容不能为空。");
        }

        // The snapshot is taken before any await, so every `DispatchGuard` compares against the
        // state at the moment preparation started.
        var context = CaptureReplySendContext();
        var capturedRevision = expectedReplyRevision ?? _replyControlRevision;
        var prepared = draft.Trim();
        // An explicit `draftLanguage` wins. Otherwise `ReplyDraftLanguage` applies only when the
        // draft is ordinally identical to `OutSendMessage`, untrimmed. In every other case the
        // language is empty.
        var language = draftLanguage ?? (string.Equals(draft, OutSendMessage, StringComparison.Ordinal)
            ? ReplyDraftLanguage
            : string.Empty);
        var hasLanguage = !string.IsNullOrWhiteSpace(language);
        var wasShortcut = false;
        // This is the whole-draft shortcut form. The first token after the slash is the code, and
        // any text after it is appended to the expanded reply.
        if (prepared.StartsWith("/", StringComparison.Ordinal))
        {
            // For "/hi there", `tokenEnd` is 3, so the code is "hi" and the argument is " there",
            // leading space included. For "/hi" alone, `tokenEnd` becomes the length 3 and the
            // argument is empty.
            var tokenEnd = prepared.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
            if (tokenEnd < 0)
            {
                tokenEnd = prepared.Length;
            }
            // A bare "/" or "/ text" gives an empty code and fails before the library is opened.
            var code = prepared.Substring(1, tokenEnd - 1).Trim();
            if (code.Length == 0)
            {
                return PreparedReplyResult.Failed("shortcut-empty", "请在斜杠后输入快捷码。");
            }

            // Matching uses the current target language. Only a single match is accepted; zero or
            // several matches fail, so the user has to pick from the suggestion list.
            var matches = LocalReplyMatcher.MatchSlash(
                QuickReplyLibrary.Open().List(QuickReplyLibrary.UserId),
                code,
                getTargetLang()).Replies;
            if (matches.Count == 0)
            {
                return PreparedReplyResult.Failed("shortcut-not-found", "未找到对应的快捷回复。");
            }
            if (matches.Count > 1)
            {
                return PreparedReplyResult.Failed(
                    "shortcut-ambiguous",
                    "快捷码对应多条话术，请从推荐列表中选择。");
            }

            var reply = matches[0];
            if (string.IsNullOrWhiteSpace(reply.Text))
            {
                return PreparedReplyResult.Failed("shortcut-empty", "快捷回复内容为空。");
            }
            var argument = tokenEnd < prepared.Length
                ? prepared.Substring(tokenEnd)
                : string.Empty;
            // The trimmed reply text is joined directly to the argument, which keeps its own
            // leading whitespace.
            prepared = reply.Text.Trim() + argument;
            // A reply's own language replaces the draft language and becomes the translation
            // source further down.
            if (!string.IsNullOrWhiteSpace(reply.Language))
            {
                language = reply.Language.Trim();
                hasLanguage = true;
            }
            wasShortcut = true;
        }
        else if (TryGetSlashToken(prepared, out var tokenStart, out var tokenCode))
        {
            var matches = LocalReplyMatcher.MatchSlash(
                QuickReplyLibrary.Open().List(QuickReplyLibrary.UserId),
                tokenCode,
                getTargetLang()).Replies;
            if (matches.Count == 0)
            {
                return PreparedReplyResult.Failed("shortcut-not-found", "未找到对应的快捷回复。");
            }
            if (matches.Count > 1)
            {
                return PreparedReplyResult.Failed(
                    "shortcut-ambiguous",
                    "快捷码对应多条话术，请从推荐列表中选择。");
            }

            var reply = matches[0];
            prepared = prepared.Substring(0, tokenStart) + reply.Text.Trim();
            if (!string.IsNullOrWhiteSpace(reply.Language))
            {
                language = reply.Language.Trim();
                hasLanguage = true;
            }
            wasShortcut = true;
        }

        // This revision check runs only when the caller supplied an expected revision. A mismatch
        // means the reply control changed after the send was requested.
        if (expectedReplyRevision is int expectedRevision &&
            expectedRevision != _replyControlRevision)
        {
            return PreparedReplyResult.Failed("draft-stale", "回复内容已变化，请重新发送。");
        }

        // With translation off, the prepared text is sent as is, but only if the language session
        // is still current.
        if (!translate)
        {
            return !IsLanguageSessionCurrent()
                ? PreparedReplyResult.Failed("session-stale", "聊天会话已变化，请重新发送。")
                : new PreparedReplyResult
                {
                    Success = true,
                    Text = prepared,
                    Code = "original",
                    WasShortcut = wasShortcut,
                    DispatchGuard = () => IsLanguageSnapshotCurrent(context)
                };
        }

        // When translation is closed for this chat, the same untranslated result is produced as
        // when `translate` is false.
        if (!IsTransOpen)
        {
            return !IsLanguageSessionCurrent()
                ? PreparedReplyResult.Failed("session-stale", "聊天会话已变化，请重新发送。")
                : new PreparedReplyResult
                {
                    Success = true,
                    Text = prepared,
                    Code = "original",
                    WasShortcut = wasShortcut,
                    DispatchGuard = () => IsLanguageSnapshotCurrent(context)
                };
        }

        // Chat, page, account, languages, platform and user are read once, before the await, so
        // the translation request describes the state at preparation time.
        var expectedChat = ChatId;
        var expectedPage = getPageId();
        var expectedAccount = getAccountId();
        var expectedSelf = getSelfLang();
        var expectedTarget = getTargetLang();
        var expectedSettings = _translationSettingsRevision;
        var expectedPlatform = getPlatform();
        var expectedUser = QuickReplyLibrary.UserId;
        // Waits for the page's language binding. Both the returned revision and the context
        // snapshot must still be current, or the send fails as language-stale.
        var languageRevision = await waitForPageLanguageBindingRevisionAsync();
        if (!IsCurrentRevision(languageRevision) || !IsLanguageSnapshotCurrent(context))
        {
            return PreparedReplyResult.Failed(
                "language-stale",
                "聊天语言设置已变化，请确认后重新发送。");
        }

        // The self language is the default source; a draft or shortcut language overrides it only
        // if it resolves to a known option.
        var translationSourceLanguage = expectedSelf;
        if (hasLanguage)
        {
            // Resolution first accepts an option whose value, display text or T code equals the
            // requested language, case-insensitively. It then falls back to the primary subtag:
            // "pt_BR" becomes "pt-BR", and if nothing matches exactly, "pt" is compared with the
            // part of each option's T code before the first hyphen.
            var languages = new LangListHelper();
            var requestedLanguage = language.Replace('_', '-');
            var optionList = languages.getLangComboList();
            var selfLanguage = optionList
                .FirstOrDefault(option =>
                    option.Value.Equals(requestedLanguage, StringComparison.OrdinalIgnoreCase) ||
                    option.Text.Equals(requestedLanguage, StringComparison.OrdinalIgnoreCase) ||
                    languages.getLangTCode(option.Value).Equals(
                        requestedLanguage,
                        StringComparison.OrdinalIgnoreCase))
                ?.Value ?? string.Empty;
            if (selfLanguage.Length == 0)
            {
                selfLanguage = optionList.FirstOrDefault(option =>
                        languages.getLangTCode(option.Value).Split('-')[0].Equals(
                            requestedLanguage.Split('-')[0],
                            StringComparison.OrdinalIgnoreCase))
                    ?.Value ?? string.Empty;
            }
            if (string.IsNullOrWhiteSpace(selfLanguage))
            {
                return PreparedReplyResult.Failed(
                    "reply-language-invalid",
                    "话术语种无效，请在快捷话术中选择有效语种。");
            }
            translationSourceLanguage = selfLanguage;
        }

        var transSource = new TransSourceInfo
        {
            userid = expectedUser,
            accountid = expectedAccount,
            platform = expectedPlatform,
            sourceText = prepared,
            sourceLang = translationSourceLanguage,
            targetLang = expectedTarget,
            messagetype = 2,
            chatid = expectedChat,
            pageid = expectedPage
        };

        string translated;
        try
        {
            // `WaitAsync` limits the wait to 30 seconds. A timeout throws and is handled by the
            // catch below like any other failure, so the original text is never sent on a
            // translation error.
            var result = await getTransHelper().getQuareTiagetResult(transSource)
                .WaitAsync(TimeSpan.FromSeconds(30));
            if (!result.Success)
            {
                return PreparedReplyResult.Failed("translate-failed", "翻译失败，未发送原文。");
            }
            // When the service reports the same language, the prepared text is used unchanged.
            translated = result.IsSameLanguage ? prepared : result.Text;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, so neither the message text nor the
            // exception message is written to the log.
            QiLog.warn($"Outgoing reply translation failed ({ex.GetType().Name}).");
            return PreparedReplyResult.Failed("translate-failed", "翻译失败，未发送原文。");
        }
        // The translation await may have spanned a chat or language change, so both checks are
        // repeated before the result is used.
        if (!IsCurrentRevision(languageRevision) || !IsLanguageSnapshotCurrent(context))
        {
            return PreparedReplyResult.Failed(
                "language-stale",
                "聊天语言设置已变化，请确认后重新发送。");
        }
        // The draft revision is re-checked as well, since the user may have edited the reply
        // during translation.
        if (expectedReplyRevision is int currentExpectedRevision &&
            currentExpectedRevision != _replyControlRevision)
        {
            return PreparedReplyResult.Failed("draft-stale", "回复内容已变化，请重新发送。");
        }
        // A blank translation counts as a failure; a non-blank one is trimmed before it is
        // returned.
        return string.IsNullOrWhiteSpace(translated)
            ? PreparedReplyResult.Failed("translate-failed", "翻译失败，未发送原文。")
            : new PreparedReplyResult
            {
                Success = true,
                Text = translated.Trim(),
                Code = "translated",
                WasShortcut = wasShortcut,
                DispatchGuard = () => IsLanguageSnapshotCurrent(context)
            };
    }

    /// <summary>
    /// Returns false when the message is rejected and true when it is handled or deliberately
    /// skipped. Each outcome is logged through `WriteLeadBridgeMessage` with a reason code.
    /// </summary>
    private async Task<bool> HandleLeadBridgeMessageAsync(string json)
    {
        if (!IsLanguageSessionCurrent())
        {
            WriteLeadBridgeMessage(
                "bridge.message.rejected",
                "session_not_current");
            return false;
        }
        // `ChatId` has to parse as a positive long; that value is used as the window id for
        // reminders and observations.
        if (!long.TryParse(ChatId, out var windowId) || windowId <= 0)
        {
            WriteLeadBridgeMessage(
                "bridge.message.rejected",
                "invalid_window");
            return false;
        }

        CustomerFollowUpMessageEvent? message;
        try
        {
            // Property names are matched case-insensitively. Malformed JSON throws a
            // `JsonException`, while the literal `null` deserializes to null and is rejected
            // separately.
            message = System.Text.Json.JsonSerializer.Deserialize<CustomerFollowUpMessageEvent>(
                json,
                new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
        }
        catch (System.Text.Json.JsonException)
        {
            WriteLeadBridgeMessage(
                "bridge.message.rejected",
                "invalid_json");
            return false;
        }
        if (message == null)
        {
            WriteLeadBridgeMessage(
                "bridge.message.rejected",
                "null_message");
            return false;
        }
        WriteLeadBridgeMessage(
            "bridge.message.received",
            "parsed",
            message);
        // On the Line platform, the contact must be a Line user code, Line comment support must be
        // available, and the window must have an `AccountId`.
        if (IsLineCommentPlatform &&
            (!LineCommentIdentity.IsUserCode(message.ContactId) ||
             !getLineCommentSupport() ||
             string.IsNullOrWhiteSpace(AccountId)))
        {
            WriteLeadBridgeMessage(
                "bridge.message.rejected",
                "line_identity_or_support_unavailable",
                message);
            return false;
        }

        // Self-identity checks run only when the message carries a platform account key; messages
        // without one skip straight to direction handling.
        if (!string.IsNullOrWhiteSpace(message.PlatformAccountKey))
        {
            if (IsWhatsAppCommentPlatform)
            {
                if (!WhatsAppCommentIdentity.IsStableKey(message.ContactId) ||
                    !WhatsAppCommentIdentity.IsStableKey(message.PlatformAccountKey))
                {
                    WriteLeadBridgeMessage(
                        "bridge.message.rejected",
                        "wa_identity_invalid",
                        message);
                    return false;
                }
                // After reading the native key, the session is checked again. The reason code
                // names the session change first, then an unavailable key, and otherwise a
                // mismatch.
                var nativeKey = await ReadWhatsAppAccountKeyAsync();
                if (!IsLanguageSessionCurrent() ||
                    nativeKey != message.PlatformAccountKey)
                {
                    WriteLeadBridgeMessage(
                        "bridge.message.rejected",
                        !IsLanguageSessionCurrent()
                            ? "session_changed_during_identity_check"
                            : string.IsNullOrWhiteSpace(nativeKey)
                                ? "wa_self_identity_unavailable"
                                : "wa_self_identity_mismatch",
                        message,
                        nativeKey);
                    return false;
                }
                // The verified WhatsApp key is stored only after it matched the message. The
                // Telegram branch stores nothing.
                _whatsAppNativeAccountKey = nativeKey;
            }
            else if (IsTelegramCommentPlatform)
            {
                if (!TelegramCommentIdentity.IsUserCode(message.ContactId) ||
                    !TelegramCommentIdentity.IsUserCode(message.PlatformAccountKey))
                {
                    WriteLeadBridgeMessage(
                        "bridge.message.rejected",
                        "tg_identity_invalid",
                        message);
                    return false;
                }
                var operationsSelf = await ReadOperationsSelfAsync();
                if (!IsLanguageSessionCurrent() ||
                    operationsSelf != message.PlatformAccountKey)
                {
                    WriteLeadBridgeMessage(
                        "bridge.message.rejected",
                        !IsLanguageSessionCurrent()
                            ? "session_changed_during_identity_check"
                            : string.IsNullOrWhiteSpace(operationsSelf)
                                ? "tg_self_identity_unavailable"
                                : "tg_self_identity_mismatch",
                        message,
                        operationsSelf);
                    return false;
                }
            }
            else
            {
                WriteLeadBridgeMessage(
                    "bridge.message.rejected",
                    "unsupported_platform_account",
                    message);
                return false;
            }
        }

        // Compose-activity events are never passed to the reminder service. Line resets its
        // suggestion context on the UI thread; WhatsApp and Telegram notify only when the current
        // reply target matches this platform code, account key and contact.
        if (message.Direction == "activity")
        {
            WriteLeadBridgeMessage(
                "bridge.message.skipped",
                "compose_activity",
                message);
            if (IsLineCommentPlatform)
            {
                await Dispatcher.UIThread.InvokeAsync(ResetLineReplySuggestionContext);
            }
            else
            {
                var reportedTarget = await GetReplyTargetAsync();
                if (reportedTarget?.Matches(
                    IsWhatsAppCommentPlatform ? "WA" : "TG",
                    message.PlatformAccountKey,
                    message.ContactId) == true)
                {
                    NotifyNativeReplyComposeActivity();
                }
            }
            return true;
        }

        // The reminder service receives the raw JSON rather than the parsed message.
        CustomerFollowUpReminderService.Current.ReportEvent(windowId, json);
        // Line uses the window's `AccountId` as the account identity; the other platforms use the
        // key carried in the message.
        var accountIdentity = IsLineCommentPlatform
            ? AccountId
            : message.PlatformAccountKey;
        if ((IsWhatsAppCommentPlatform ||
             IsTelegramCommentPlatform ||
             IsLineCommentPlatform) &&
            !string.IsNullOrWhiteSpace(accountIdentity))
        {
            // A message counts as synthetic when it is flagged as such or its id contains
            // "-unread:". An outgoing message is also synthetic when `IsOperationsOutgoingAsync`
            // confirms its id, and that async check runs only for outgoing messages because of
            // short-circuit evaluation.
            var observation = new CustomerMessageObservation
            {
                Platform = LeadBridgePlatform,
                PlatformAccountKey = accountIdentity,
                FriendListRequired =
                    IsTelegramCommentPlatform || IsWhatsAppCommentPlatform,
                SelfDisplayName =
                    IsTelegramCommentPlatform || IsWhatsAppCommentPlatform
                        ? message.SelfDisplayName
                        : string.Empty,
                ContactId = message.ContactId,
                MessageId = message.MessageId ?? string.Empty,
                Text = message.Text ?? string.Empty,
                DisplayName = message.DisplayName,
                MessageTimeUtc = message.MessageTimeUtc,
                IsGroup = message.IsGroup,
                IsBaseline = message.IsBaseline,
                IsSynthetic = message.IsSynthetic ||
                    message.MessageId?.Contains("-unread:", StringComparison.Ordinal) == true ||
                    (message.Direction == "outgoing" &&
                     await IsOperationsOutgoingAsync(message.MessageId ?? string.Empty)),
                Direction = message.Direction,
                WindowId = windowId
            };
            // Building the observation can await, so the session is checked once more. If it
            // changed, the observation is dropped but the method still returns true.
            if (IsLanguageSessionCurrent())
            {
                await HandleReplyObservationAsync(observation);
            }
        }
        else
        {
            // This branch is reached for an unsupported platform or a missing account identity.
            // Both count as skipped rather than rejected.
            WriteLeadBridgeMessage(
                "bridge.message.skipped",
                string.IsNullOrWhiteSpace(accountIdentity)
                    ? "account_identity_missing"
                    : "unsupported_platform",
                message);
        }
        return true;
    }
}

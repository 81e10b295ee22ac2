/*
 * Holds the chat view model's nested data types and two checks that decide whether an asynchronous
 * result still matches the current page, languages and user. Results that fail these checks are
 * treated as stale.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ZenraTix.Models;
using ZenraTix.Models.Api.Platform;
using ZenraTix.Models.ChatViewUtil;
using ZenraTix.Models.Trans;
using ZenraTix.ViewModels;
using Quaretia.Shared.QuickReplies;

namespace ZenraTix.TransControls.Chat;

public partial class ChatViewModel:ZenraTix.ViewModels.ViewModelBase
{
    private sealed record ProxySettingsSnapshot(
        bool Enabled,
        string Type,
        string Host,
        string Port,
        string Username,
        string Password);

    /// <summary>
    /// Returns true only if the captured version still equals the independent translation change
    /// counter, the page and both languages are unchanged, the language session is current and
    /// IsAllowSingleSet holds. Any later change makes an older commit stale.
    /// </summary>
    private bool isCommittedTranslationChangeCurrent(
        int version,
        string pageId,
        string selfLang,
        string targetLang)
    {
        return version
                   == _independentTranslationChangeVersion
               && pageId == _pageId
               && selfLang == SelfLang
               && targetLang == TargetLang
               && IsLanguageSessionCurrent()
               && IsAllowSingleSet;
    }

    /// <summary>
    /// Ordinal page comparison plus the generation counter reject bindings captured for an earlier
    /// page load. A blank userId, or no active user (the null-conditional yields null), returns
    /// false.
    /// </summary>
    private bool isPageUserBindingCurrent(
        int expectedGeneration,
        string pageId,
        string userId)
    {
        if (expectedGeneration == _pageLanguageBindingGeneration
            && string.Equals(_pageId, pageId, System.StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(userId))
        {
            return getCurruser().getActiveCurrUser()?.curruser_uid == userId;
        }
        return false;
    }

    private sealed class OperationsEnvelope
    {
        public QuickReplySendResult Result { get; set; }

        public string Status { get; set; } = string.Empty;
    }

    private sealed class NativeMessageCapability
    {
        public string Mode { get; set; } = string.Empty;

        public string Reason { get; set; } = string.Empty;
    }

    public sealed class PreparedReplyResult
    {
        public bool Success { get; init; }

        public string Text { get; init; } = string.Empty;

        public bool WasShortcut { get; init; }

        public string Code { get; init; } = string.Empty;

        public string Message { get; init; } = string.Empty;

        internal System.Func<bool>? DispatchGuard { get; init; }

        /// <summary>
        /// With no guard supplied the result can never dispatch, even when Success is true.
        /// </summary>
        public bool CanDispatch => Success
            && (DispatchGuard?.Invoke() ?? false);

        /// <summary>
        /// Leaves Success false and Text empty, so CanDispatch is always false for these results.
        /// </summary>
        public static PreparedReplyResult Failed(
            string code,
            string message)
        {
            return new PreparedReplyResult
            {
                Code = code,
                Message = message
            };
        }
    }

    private sealed class WhatsAppVisibleContactDetails
    {
        public bool IsGroup { get; set; }

        public string LegacyTitle { get; set; } = string.Empty;

        public string ProfileName { get; set; } = string.Empty;

        public string PhoneNumber { get; set; } = string.Empty;
    }

}

/*
 * Opens the WhatsApp annotation editor for a chat contact. It has two entry points: a bare contact
 * title, or a JSON context sent by the page. Both snapshot ChatId and _languageUserId and set
 * _openingWhatsAppAnnotation, so a second request is dropped while one is running. They re-check
 * after each await that the same chat is still current, and clear the flag in finally. Contact
 * details come from a script run in the embedded ChatWebView and are checked before use. A new
 * annotation without details is refused with a dialog; otherwise a prefilled CommentEditWindow is
 * shown.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using Serilog;
using SukiUI.Controls;
using Quaretia.Shared.Comments;
using ZenraTix.Models;
using ZenraTix.Models.Comment;
using ZenraTix.TransControls.Browser;
using ZenraTix.TransControls.Message;
using ZenraTix.ViewModels;
using ZenraTix.TransControls;
using ZenraTix.TransControls.Update;

namespace ZenraTix.TransControls.Chat;

public partial class ChatViewModel : ViewModelBase
{
    private async Task<WhatsAppVisibleContactDetails?> ReadWhatsAppContactDetailsAsync(
        string userCode,
        WhatsAppCommentContext? expectedContext = null)
    {
        // Returns null when the chat panel holds no ChatWebView, for example while a different
        // view is shown.
        if ((_currView?.FindControl<Decorator>("ChatViewPanel")?.Child is not ChatWebView browser))
        {
            return null;
        }

        try
        {
            // JsonSerializer.Serialize turns the title and keys into JavaScript string literals,
            // with null becoming null. The group-row fallback is added only when no expected
            // context is given. The script returns '' when the page API is missing, which leads to
            // null below.
            var script = "(() => { const api = window.__IQUARETIA_WHATSAPP_CONTACT_IDENTITY__; " +
                "if (!api || typeof api.readContactDetails !== 'function') return ''; " +
                "const title = " + JsonSerializer.Serialize(userCode) + "; " +
                "const details = api.readContactDetails(title," +
                JsonSerializer.Serialize(expectedContext?.AccountKey) + "," +
                JsonSerializer.Serialize(expectedContext?.ContactKey) + "); " +
                "if (details) return JSON.stringify(details); " +
                (expectedContext is null
                    ? "if (typeof api.isGroupRow === 'function' && api.isGroupRow(title)) " +
                      "return JSON.stringify({ legacyTitle: title, isGroup: true }); "
                    : string.Empty) +
                "return ''; })()";

            // WaitAsync stops waiting after 3 seconds; the TimeoutException this throws is caught
            // below and logged.
            var raw = await browser.RunJavaScriptAsync<string>(script)
                .WaitAsync(TimeSpan.FromSeconds(3));
            // Discards the reply if the panel's browser was replaced during the await, or if the
            // reply is blank or longer than 4096 characters.
            if (!ReferenceEquals(browser, _currView?.FindControl<Decorator>("ChatViewPanel")?.Child) ||
                string.IsNullOrWhiteSpace(raw) ||
                raw.Length > 4096)
            {
                return null;
            }

            var details = JsonSerializer.Deserialize<WhatsAppVisibleContactDetails>(
                raw,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Accepts only details that echo the requested title and have a profile name of at
            // most 256 and a phone of at most 64 characters. For example, a 65-character phone
            // rejects the whole result.
            return details is not null &&
                   details.LegacyTitle == userCode &&
                   details.ProfileName.Length <= 256 &&
                   details.PhoneNumber.Length <= 64
                ? details
                : null;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            QiLog.warn($"WhatsApp contact details unavailable ({ex.GetType().Name}).");
            return null;
        }
    }

    private static void ApplyWhatsAppContactDetails(
        CommentEditWindow window,
        WhatsAppVisibleContactDetails? details)
    {
        // Group rows are skipped, and so is a window whose DataContext is not a
        // CommentEditViewModel.
        if (details is not null && !details.IsGroup &&
            window.DataContext is CommentEditViewModel viewModel)
        {
            viewModel.ApplyWhatsAppContactDetails(details.ProfileName, details.PhoneNumber);
        }
    }

    private static async Task<bool> RequireWhatsAppContactDetailsForNewAnnotationAsync(
        SukiWindow owner,
        CommentInfo info,
        WhatsAppVisibleContactDetails? details)
    {
        // Lets the call through for an existing annotation (id > 0), a conflicted one, or when
        // details were read. Only a new, conflict-free annotation without details is blocked.
        if (info.id > 0 || info.whatsappconflict || details is not null)
        {
            return true;
        }

        // The dialog asks the user to open the contact's info panel until the phone number shows,
        // then click annotate again.
        await TrMessageBoxWindow.ShowDialog(
            owner,
            "首次添加标注需要完整联系人资料。请先选中该联系人，打开聊天窗口右上角“⋮”→“联系人信息”，待手机号等资料显示后，再点击“标注”。",
            false,
            520,
            220);
        return false;
    }

    private async Task OpenWhatsAppLegacyCommentEditorAsync(string userCode)
    {
        if (_openingWhatsAppAnnotation)
        {
            return;
        }

        var chatId = ChatId;
        var userId = _languageUserId;
        // ChatId must parse as a long because it is passed on as the window id.
        if (string.IsNullOrWhiteSpace(userCode) ||
            !long.TryParse(chatId, out var windowId) ||
            !isWhatsAppCommentContextCurrent(chatId, userId))
        {
            return;
        }

        // Set only after validation, so the early returns above never leave it stuck; finally
        // clears it.
        _openingWhatsAppAnnotation = true;
        try
        {
            var details = await ReadWhatsAppContactDetailsAsync(userCode);
            // The user may have switched chats while the script ran.
            if (!isWhatsAppCommentContextCurrent(chatId, userId))
            {
                return;
            }

            var owner = _currView?.FindAncestorOfType<SukiWindow>();
            if (owner is null)
            {
                return;
            }

            var info = new CommentHelper().getWhatsAppLegacyCommentInfo(
                userId,
                windowId,
                userCode,
                getWhatsAppNativeAccountKey());
            if (!await RequireWhatsAppContactDetailsForNewAnnotationAsync(owner, info, details))
            {
                return;
            }

            // The legacy path passes an empty display name.
            var window = new CommentEditWindow(this, chatId, userCode, "");
            ApplyWhatsAppContactDetails(window, details);
            window.Show(owner);
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "Opening WhatsApp annotation failed.");
        }
        finally
        {
            _openingWhatsAppAnnotation = false;
        }
    }

    public async Task setWhatsAppCommentInfo(string json)
    {
        if (_openingWhatsAppAnnotation)
        {
            return;
        }

        var chatId = ChatId;
        var userId = _languageUserId;
        // Returns early when the JSON gives no context.
        var context = ReadWhatsAppCommentContext(json);
        if (context is null || !long.TryParse(chatId, out var windowId))
        {
            return;
        }

        _openingWhatsAppAnnotation = true;
        try
        {
            // Checked both before and after reading details, because each await can outlast a chat
            // switch.
            if (!await isWhatsAppCommentContextCurrentAsync(chatId, userId, context))
            {
                return;
            }

            var details = await ReadWhatsAppContactDetailsAsync(context.LegacyTitle, context);
            if (!await isWhatsAppCommentContextCurrentAsync(chatId, userId, context))
            {
                return;
            }

            // Stored only once the context is confirmed current after the details read.
            _whatsAppNativeAccountKey = context.AccountKey;
            var owner = _currView?.FindAncestorOfType<SukiWindow>();
            if (owner is null)
            {
                return;
            }

            var info = new CommentHelper().getWhatsAppCommentInfo(
                userId,
                windowId,
                context);
            if (!await RequireWhatsAppContactDetailsForNewAnnotationAsync(owner, info, details))
            {
                return;
            }

            var window = new CommentEditWindow(
                this,
                chatId,
                context.LegacyTitle,
                context.DisplayName,
                context);
            ApplyWhatsAppContactDetails(window, details);
            window.Show(owner);
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "Opening WhatsApp annotation failed.");
        }
        finally
        {
            _openingWhatsAppAnnotation = false;
        }
    }
}

using Avalonia.Headless.XUnit;
using Newtonsoft.Json.Linq;
using ZenraTix.TransControls.Chat;
using static ZenraTix.Tests.Chat.ChatGroupKit;
using static ZenraTix.Tests.TestUi;

namespace ZenraTix.Tests.Chat;

/// <summary>A note on a contact, opened from the chat page as its script opens it.</summary>
public class CommentTests
{
    [AvaloniaFact]
    public async Task NoteWrittenOnATelegramContactIsSavedAndShownOnThePage()
    {
        var main = await NewUserMainAsync();
        await ChatGroupTests.AddAppAsync(main, "telegram_k");
        var browser = await BrowserAsync(GroupVm(main, 1).GetAllChatTabs()[0].viewRef!);
        const string contact = "tg:user:4711";

        await browser.CallHostObjectAsync("QuaretiaObject", "setTelegramCommentInfo", contact, "Bob");
        var edit = (CommentEditViewModel)(await OwnedWindowAsync<CommentEditWindow>(main)).DataContext!;
        Assert.Equal((contact, "Bob", true), (edit.UserCode, edit.NickName, edit.IsUserCodeReadOnly));
        edit.CommentName = "Bob Lee";
        edit.CommentStatus = edit.StatusOptions[1].Value;
        edit.CommentTags = "VIP";
        edit.CommentDesc = "Wants a quote for 200 units";
        await edit.SaveInfoEventCommand.ExecuteAsync(null);
        Assert.Equal("保存成功!", DialogText(edit.DialogManager));
        ConfirmDialog(edit.DialogManager);
        Assert.Contains(browser.ExecutedScripts, script => script.StartsWith("resetQuaretiaCommentInfo(\"" + contact + "\"") && script.Contains("Bob Lee"));

        var badge = JObject.Parse((string)(await browser.CallHostObjectAsync("QuaretiaObject", "getCommentInfo", contact))!);
        Assert.True((bool)badge["success"]!);
        Assert.Equal(("Bob Lee", edit.StatusOptions[1].Text, "VIP"),
            ((string)badge["info"]!["commentName"]!, (string)badge["info"]!["commentStatus"]!, (string)badge["info"]!["tags"]![0]!));

        // opened again, the editor shows the saved note
        await browser.CallHostObjectAsync("QuaretiaObject", "setTelegramCommentInfo", contact, "Bob");
        await Until(() => main.OwnedWindows.OfType<CommentEditWindow>().Count(window => window.IsVisible) == 1);
        var again = (CommentEditViewModel)main.OwnedWindows.OfType<CommentEditWindow>().Single(window => window.IsVisible).DataContext!;
        Assert.Equal(("Bob Lee", "Wants a quote for 200 units"), (again.CommentName, again.CommentDesc));
        Close(main);
    }
}

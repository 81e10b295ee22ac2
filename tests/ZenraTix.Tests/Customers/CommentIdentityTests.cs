using Quaretia.Shared.Comments;
using Quaretia.Shared.Data;
using ZenraTix.Models;
using ZenraTix.Models.Comment;

namespace ZenraTix.Tests.Customers;

/// <summary>The rules under customer notes: which contact identities are stable, the default remark, and
/// how a WhatsApp note follows its contact (not the chat title) once it is bound.</summary>
public class CommentIdentityTests
{
    [Fact]
    public void OnlyStablePlatformIdentitiesAreAccepted()
    {
        Assert.True(WhatsAppCommentIdentity.IsStableKey("wa:jid:8613800000000@c.us"));
        Assert.True(WhatsAppCommentIdentity.IsStableKey("wa:jid:Ab.c-1@lid"));
        Assert.False(WhatsAppCommentIdentity.IsStableKey("wa:jid:0861380@c.us"));
        Assert.False(WhatsAppCommentIdentity.IsStableKey("Alice"));
        Assert.True(TelegramCommentIdentity.IsUserCode("tg:user:5550001"));
        Assert.False(TelegramCommentIdentity.IsUserCode("tg:user:0555"));
        Assert.False(TelegramCommentIdentity.IsUserCode("tg:user:5abc"));
        Assert.False(TelegramCommentIdentity.IsUserCode("@alice"));
        Assert.True(LineCommentIdentity.IsUserCode("line:user:U1a_b-C"));
        Assert.False(LineCommentIdentity.IsUserCode("line:user:1abc"));
        Assert.True(LineCommentIdentity.IsReservedCode("LINE:group:1"));
        // 稳定标识不因手动改动而变；普通标识按输入保存
        Assert.Equal("tg:user:5550001", TelegramCommentIdentity.GetSaveUserCode("tg:user:5550001", "Alice"));
        Assert.Equal("Alice B", TelegramCommentIdentity.GetSaveUserCode("Alice", "Alice B"));
    }

    [Fact]
    public void DefaultRemarkIsTheNicknameAndIsNotAManualRemark()
    {
        Assert.Equal("Alice", CustomerAnnotationNameDefaults.GetRemarkName(" Alice ", "wa:jid:8613800000001@c.us"));
        Assert.Equal("+86138000000", CustomerAnnotationNameDefaults.GetRemarkName("", "+8613800000001"));
        Assert.Equal("一二三四五六七八九十一二", CustomerAnnotationNameDefaults.GetRemarkName("一二三四五六七八九十一二三", ""));
        Assert.Equal("8613800000001", CustomerAnnotationNameDefaults.GetPhoneDigits("+86 138-0000-0001"));
        Assert.Null(CustomerAnnotationNameDefaults.GetPhoneDigits("Alice 123456"));
        Assert.True(CustomerAnnotationNameDefaults.IsDuplicateRemark("86 13800000001", "Alice", "+8613800000001"));
        Assert.False(CustomerAnnotationNameDefaults.IsDuplicateRemark("Alice VIP", "Alice", "+8613800000001"));
    }

    [Fact]
    public async Task WhatsAppNoteFollowsItsContactAndStaysWithItsAccount()
    {
        var account = TestServer.NewMainAccount();
        await TestServer.LoginAsync(account.Name, account.Password);
        var uid = account.User.Id;
        const long window = 9100001;
        var helper = new CommentHelper();
        // 旧版按聊天标题保存的标注
        Assert.True(helper.saveCommentInfo(new CommentInfo { uid = uid, chatset = window, usercode = "Alice", name = "Alice VIP", status = 2 }));
        var alice = new WhatsAppCommentContext { AccountKey = "wa:jid:8613800000000@c.us", ContactKey = "wa:jid:6281234560001@c.us", LegacyTitle = "Alice" };

        // 打开标注时按标题找到旧标注，保存后绑定到稳定标识
        var info = helper.getWhatsAppCommentInfo(uid, window, alice);
        Assert.True(info.whatsappneedsbinding);
        Assert.True(helper.saveCommentInfo(info));

        var reminders = new CustomerFollowUpReminderStore(QiUtil.getSqlitePath);
        CustomerFollowUpMessageEvent Message(string accountKey, string title) => new()
        {
            UserId = uid, WindowId = window, PlatformAccountKey = accountKey, ContactId = "wa:jid:6281234560001@c.us", LegacyTitle = title,
        };
        Assert.Equal("Alice VIP", reminders.ResolveMessageCustomer(Message(alice.AccountKey, "Alice (new name)"))?.RemarkName);
        Assert.Null(reminders.ResolveMessageCustomer(Message("wa:jid:8613900000000@c.us", "Alice")));
        var other = helper.getWhatsAppCommentInfo(uid, window, new WhatsAppCommentContext
        {
            AccountKey = "wa:jid:8613900000000@c.us", ContactKey = "wa:jid:6281234560002@c.us", LegacyTitle = "Alice",
        });
        Assert.True(other.whatsappconflict);
    }
}

using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Quaretia.Shared.QuickReplies;
using ZenraTix.Models.QuickReplies;

namespace ZenraTix.Tests.Translation;

/// <summary>The reply box under a WhatsApp tab (self language Chinese, customer English).</summary>
public class ReplyBoxTests
{
    [AvaloniaFact]
    public async Task TypedReplyIsTranslatedAndHandedToThePage()
    {
        var tab = await ChatTab.OpenAsync();
        if (!tab.ViewModel.IsReplyPanelOpen) tab.ViewModel.ToggleReplyPanelCommand.Execute(null); // 面板开关按账号外的偏好保存
        tab.ViewModel.OutSendMessage = "您的包裹明天到";

        await tab.ViewModel.FastSendOutEventCommand.ExecuteAsync(null);

        Assert.Equal(["[英语] 您的包裹明天到"], tab.SentToPage());
        Assert.Equal("", tab.ViewModel.OutSendMessage);
    }

    [AvaloniaFact]
    public async Task SlashShortcutOffersTheSavedQuickReplyAndSendsIt()
    {
        var tab = await ChatTab.OpenAsync();
        QuickReplyLibrary.Open().Import(QuickReplyLibrary.UserId,
            [new LocalQuickReply { Code = "hi", Title = "问候", Text = "您好，很高兴为您服务" }], [], false);
        if (!tab.ViewModel.IsReplyPanelOpen) tab.ViewModel.ToggleReplyPanelCommand.Execute(null); // 面板开关按账号外的偏好保存
        Dispatcher.UIThread.RunJobs();
        tab.View.OutSendTextBox.Focus();
        Dispatcher.UIThread.RunJobs();
        tab.View.OutSendTextBox.Text = "/hi";

        await TestUi.Until(() => tab.ViewModel.HasReplyCandidates);
        Assert.Equal("您好，很高兴为您服务", tab.ViewModel.ReplySuggestionItems.Single().Text);

        await tab.ViewModel.FastSendOutEventCommand.ExecuteAsync(null);
        Assert.Equal(["[英语] 您好，很高兴为您服务"], tab.SentToPage());
    }
}

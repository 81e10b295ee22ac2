/*
 * A modal dialog that shows a chat set's current title for editing and reports whether the user
 * confirmed. The chat-id constructor builds a view model that loads the title through
 * ChatSetHelper. Confirming asks the view model to save the trimmed title, then closes with
 * DialogResult true. Cancelling closes with false. The static ShowDialog awaits the modal window
 * and reads DialogResult only after it has closed.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SukiUI.Controls;
using ZenraTix.Models.ChatSet;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Message;

/// <summary>
/// 异步输入窗口
/// </summary>
public partial class TrInputBoxWindow : SukiWindow
{
    /// <summary>
    /// Defaults to false, so closing the window by any route other than the confirm button reports
    /// false.
    /// </summary>
    public bool DialogResult { get; private set; }


    /// <summary>
    /// This constructor sets no DataContext, so confirming here saves nothing and only returns
    /// true.
    /// </summary>
    public TrInputBoxWindow()
    {
        InitializeComponent();
    }

    public TrInputBoxWindow(long chatId, bool isShowCancel = true)
    {
        InitializeComponent();
        DataContext = new TrInputBoxViewModel(chatId, isShowCancel);
    }
    
    private void YesButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TrInputBoxViewModel vm)
        {
            vm.setNewTitle();
        }
        
        // Set even when the save was skipped for a blank title, so true means "confirmed", not
        // "title changed".
        DialogResult = true;
        Close();
    }

    private void NoButton_Click(object? sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// 输出最终窗口值
    /// </summary>
    public static async Task<bool> ShowDialog(Window parent, long chatId, bool isShowCancel = true)
    {
        var dialog = new TrInputBoxWindow(chatId, isShowCancel);
        await dialog.ShowDialog(parent);
        return dialog.DialogResult;
    }
}

internal partial class TrInputBoxViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _isShowCancel = true;
    
    [ObservableProperty]
    private string _chatTitle = string.Empty;

    private long _chatId;

    public TrInputBoxViewModel(long chatId, bool isShowCancel = true)
    {
        _chatId = chatId;
        var chatSetHelper = new ChatSetHelper();
        _chatTitle = chatSetHelper.getChatSetTitle(chatId);
        _isShowCancel = isShowCancel;
    }

    public void setNewTitle()
    {
        // For example, "  Sales  " is stored as "Sales". A whitespace-only entry leaves the stored
        // title untouched.
        var title = ChatTitle.Trim();
        if (!string.IsNullOrEmpty(title))
        {
            var chatSetHelper = new ChatSetHelper();
            chatSetHelper.setChatSetTitle(_chatId, title);
        }
    }
}

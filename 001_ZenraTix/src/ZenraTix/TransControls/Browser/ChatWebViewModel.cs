/*
 * Holds the chat web view so a command can open its developer tools, and shows the text box only
 * when the app reports test mode.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenraTix.Models;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Browser;

internal partial class ChatWebViewModel : ViewModelBase
{

    public ChatWebViewModel( ChatWebView currView )
    {
        _currView = currView;
    }
    private ChatWebView _currView;

    [ObservableProperty]
    private bool _isShowTextBox = QiUtil.getAppIsTest()
        ;
    [RelayCommand]
    private void ShowDevtoolsEvent( )
    {
        _currView.OpenDevTools();
    }
}

/*
 * View model for a message box. It holds the message text and whether a cancel option is shown.
 * Both are set by the constructor and observable afterward.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using SukiUI.Controls;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Message;

public partial class TrMessageBoxViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _boxMessage;

    [ObservableProperty] private bool _isShowCancel = true;
    
    public TrMessageBoxViewModel(string boxMessage, bool isShowCancel = true)
    {
        _boxMessage = boxMessage;
        _isShowCancel = isShowCancel;
    }
}

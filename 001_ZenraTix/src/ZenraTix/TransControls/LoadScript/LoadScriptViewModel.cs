/*
 * Drives a load-script dialog. OK starts ScriptHelper.loadScriptAsync on a background task without
 * awaiting it, then shows a progress bar that a 100 ms timer advances on the UI thread until it
 * closes the window. Cancel closes the window only if OK has not been pressed.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Dialogs;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using ZenraTix.Models;
using ZenraTix.TransControls.FastSend;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.LoadScript;

internal partial class LoadScriptViewModel : ViewModelBase
{
    private LoadScriptWindow _currWindow;
    [ObservableProperty]
    private bool _isIndeterminate;
    [ObservableProperty]
    private int _indeterminateVal;
    [ObservableProperty]
    private bool _isProgressVisible;
    private bool _isExec = false;

    public LoadScriptViewModel(LoadScriptWindow currWin)
    {
        _currWindow = currWin;
    }

    [RelayCommand]
    private void ExecuteOk()
    {
        // _isExec is set here and never cleared, so the load starts at most once per view model,
        // and later OK or Cancel clicks do nothing.
        if (_isExec) return;
        IsIndeterminate = false;
        IsProgressVisible = true;
        _isExec = true;
        Task.Run(() => {
            ScriptHelper.loadScriptAsync(true);
        });
        IndeterminateVal = 1;
        var timer = new Timer(100);
        timer.Elapsed += (_,_) =>{
            Dispatcher.UIThread.Invoke(()=>{
                // The value starts at 1 and first passes 100 on the 50th tick (1 + 2×50 = 101).
                // The window therefore closes about five seconds after OK, set by the timer alone
                // and not by when the load finishes.
                IndeterminateVal += 2;
                if (IndeterminateVal > 100)
                {
                    IndeterminateVal = 100;
                    timer.Stop();
                    timer.Dispose();
                    _currWindow.Close();
                }
            });
        };
        timer.Start();
    }

    [RelayCommand]
    private void ExecuteCancel() {
        if (_isExec) return;
        _currWindow.Close();
    }
}

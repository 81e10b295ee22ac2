/*
 * Checks the update web source for a newer release as soon as the view model is built. If one
 * exists, it downloads it, reports the download percentage to the bound progress value, and keeps
 * the downloaded release. The OK command then applies that release and restarts the app, or just
 * closes the window when nothing was downloaded. Cancel always just closes the window.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenraTix.Models;
using ZenraTix.ViewModels;
using Velopack;
using Velopack.Sources;
using Avalonia.Threading;
using System.Threading.Tasks;
using System;

namespace ZenraTix.TransControls.Update;

internal partial class UpdateOnlineViewModel : ViewModelBase
{
    [ObservableProperty] private string _currVersion = QiGlobal.APP_VER;
    [ObservableProperty] private string _updatePrompt = "当前已是最新版本。";
    [ObservableProperty] private bool _isIndeterminate;
    [ObservableProperty] private int _indeterminateVal;
    [ObservableProperty] private bool _isReInit;
    private Window _currWindow;
    private UpdateInfo _downloadedVersion;

    public UpdateOnlineViewModel(Window currWin)
    {
        _currWindow = currWin;
        // The check is started without awaiting it, so the constructor returns at once and the
        // prompt and progress properties change later.
        DoUpdate();
    }

    public async Task DoUpdate()
    {
        try
        {
            var source = new SimpleWebSource(QiUtil.GetUpdateUrl());
            var mgr = new UpdateManager(source);
            var newVersion = await mgr.CheckForUpdatesAsync();
            if (newVersion != null)
            {
                UpdatePrompt = $"发现新版本 {newVersion.TargetFullRelease.Version}，正在准备下载...";
                IsIndeterminate = false; // 设置为确定进度模式
                
                // 使用带回调的方式更新进度条
                await mgr.DownloadUpdatesAsync(newVersion, percent => 
                {
                    // 必须回到UI线程更新绑定
                    Dispatcher.UIThread.Post(() => 
                    {
                        IndeterminateVal = percent;
                    });
                });

                // This is set only after the download finishes. ExecuteOk therefore never applies
                // a partially downloaded release.
                _downloadedVersion = newVersion;
                UpdatePrompt = "下载完成，请点击“安装更新”升级并重启应用以完成更新。";
                IsReInit = true;
            }
            else
            {
                UpdatePrompt = "当前已是最新版本。";
            }
        }
        catch (Exception ex)
        {
            // A failure in either the check or the download ends here with _downloadedVersion
            // still null, so OK only closes the window.
            UpdatePrompt = "更新失败: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ExecuteOk()
    {
        if (_downloadedVersion != null)
        {
            // 点击OK按钮，重启应用并完成更新
            var source = new SimpleWebSource(QiUtil.GetUpdateUrl());
            // A fresh manager over the same URL is enough here, because the release to install is
            // passed in from the earlier download.
            var mgr = new UpdateManager(source);
            mgr.ApplyUpdatesAndRestart(_downloadedVersion);
        }
        else
        {
            _currWindow.Close();
        }
    }

    [RelayCommand]
    private void ExecuteCancel()
    {
        _currWindow.Close();
    }
}

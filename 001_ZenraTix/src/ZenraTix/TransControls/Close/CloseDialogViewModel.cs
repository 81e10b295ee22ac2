/*
 * Backs the exit confirmation dialog: construction starts a background Velopack update check that,
 * when a newer release exists, shows the progress bar and swaps the prompt text. Three commands
 * share the _isBusy flag so only one exit path runs at a time. ExecuteOk calls
 * SingBoxService.CleanAllSingBox, lets the main window prepare for exit, closes both windows and
 * shuts the desktop lifetime down. ExecuteCancel only closes the dialog, and ExecuteUpdate
 * downloads with a live percentage, then restarts through Velopack, falling back to ExecuteOk when
 * no update is found or anything throws.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenraTix.Models;
using ZenraTix.Models.SingBox;
using ZenraTix.ViewModels;
using Velopack;

namespace ZenraTix.TransControls.Close
{
    internal partial class CloseDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// IsShowProgress and IsIndeterminate start false and are set true only by the update
        /// check; IndeterminateVal receives the download percentage.
        /// </summary>
        [ObservableProperty] private bool _isIndeterminate;
        [ObservableProperty] private bool _isShowProgress;
        [ObservableProperty] private int _indeterminateVal;
        [ObservableProperty] private string _closeText = "确定是否退出系统，确定退出点击退出系统，放弃退出点击取消。";

        private readonly Window _dialogWindow;
        private readonly Window? _ownerWindow;
        private bool _isBusy;

        public CloseDialogViewModel(Window dialogWindow, Window? ownerWindow)
        {
            _dialogWindow = dialogWindow;
            _ownerWindow = ownerWindow;
            // Not awaited, so the constructor returns before the check ends; errors are caught
            // inside, so a failing feed leaves the default prompt.
            CheckUpdateAsync();
        }

        async Task CheckUpdateAsync()
        {
            try
            {
                var url = QiUtil.GetUpdateUrl();
                // A null or empty update URL skips the check, so no progress bar or update text
                // appears.
                if (string.IsNullOrEmpty(url))
                {
                    return;
                }

                var mgr = new UpdateManager(url);
                var newVersion = await mgr.CheckForUpdatesAsync();
                if (newVersion != null)
                {
                    this.IsShowProgress = true;
                    this.IsIndeterminate = true;
                    this.CloseText =
                        "有新版本可升级，点击更新并退出可升级到最新版本。不升级直接退出点击立即退出，放弃退出点击取消。";
                }
            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        void ExecuteOk()
        {
            // Blocks repeated clicks and a second command once an exit or update has started.
            if (_isBusy) return;
            _isBusy = true;

            SingBoxService.CleanAllSingBox();

            // Without an explicit owner, the desktop lifetime's MainWindow is used; in other
            // lifetimes owner stays null.
            var owner = _ownerWindow ?? (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

            // Only a MainWindow gets ConfirmExit and PrepareForExit; any other owner is just
            // closed.
            if (owner is MainWindow mainWindow)
            {
                mainWindow.ConfirmExit();

                if (mainWindow.DataContext is MainWindowViewModel mainViewModel)
                {
                    mainViewModel.PrepareForExit();
                }
            }

            _dialogWindow.Close();
            owner?.Close();

            // Outside a classic desktop lifetime no Shutdown call is made and closing the windows
            // is all that happens.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown(0);
            }
        }

        [RelayCommand]
        void ExecuteCancel()
        {
            // Cancel is ignored while busy, so the dialog cannot be dismissed mid-exit or
            // mid-download.
            if (_isBusy)
            {
                return;
            }

            _dialogWindow.Close();
        }

        [RelayCommand]
        async Task ExecuteUpdate()
        {
            if (_isBusy)
            {
                return;
            }

            _isBusy = true;
            this.CloseText = "正在更新系统，请稍候 ...";

            try
            {
                // Runs before any download, so on the fallback path ExecuteOk calls it a second
                // time.
                SingBoxService.CleanAllSingBox();

                // Checks again instead of reusing the constructor's result, which may not have
                // arrived yet.
                var mgr = new UpdateManager(QiUtil.GetUpdateUrl());
                var newVersion = await mgr.CheckForUpdatesAsync();
                if (newVersion != null)
                {
                    await mgr.DownloadUpdatesAsync(newVersion, percent =>
                    {
                        // Progress is posted to the UI thread so the bound IndeterminateVal
                        // changes on the dispatcher.
                        Dispatcher.UIThread.Post(() =>
                        {
                            this.IndeterminateVal = percent;
                        });
                    });
                    // Applies the update and ends the process, so no code after this runs on
                    // success.
                    mgr.ApplyUpdatesAndExit(newVersion);
                }
                else
                {
                    // _isBusy is cleared first because ExecuteOk returns immediately while it is
                    // set.
                    _isBusy = false;
                    ExecuteOk();
                }
            }
            catch (Exception)
            {
                _isBusy = false;
                ExecuteOk();
            }
        }
    }
}

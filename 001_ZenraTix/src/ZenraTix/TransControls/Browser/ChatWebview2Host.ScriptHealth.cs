using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using SukiUI.Toasts;
using ZenraTix.Models;
using ZenraTix.Models.ChatViewUtil;
using ZenraTix.TransControls.Chat;

namespace ZenraTix.TransControls.Browser;

/// <summary>
/// LINE、Telegram、Meta（Facebook/Messenger/Instagram/Facebook Business）、Twitter、Zalo 的脚本健康检查入口
/// </summary>
public partial class ChatWebview2Host : NativeControlHost, IDisposable
{
    #region LINE / LINE Biz

    public async void reloadLine()
    {
        StartLineHealthCheck();
        await EnsureLineScriptReadyAsync("reload");
    }

    public async void reloadLineBiz()
    {
        StartLineHealthCheck();
        await EnsureLineScriptReadyAsync("reload");
    }

    private void StartLineHealthCheck()
    {
        if (Interlocked.Exchange(ref _lineHealthCheckStarted, 1) != 0)
        {
            return;
        }

        _lineHealthCheckCts = new CancellationTokenSource();
        _ = MonitorLineScriptAsync(_lineHealthCheckCts.Token);
    }

    private async Task MonitorLineScriptAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && !_disposed)
            {
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                await EnsureLineScriptReadyAsync("health-check");
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "[LINE] Health check stopped unexpectedly, engine=WebView2");
        }
    }

    private Task EnsureLineScriptReadyAsync(string reason, bool resetAfterNavigation = false)
    {
        var core = _coreWebView2;
        if (_disposed || core == null)
        {
            return Task.CompletedTask;
        }

        return validateAndRebindLineScriptAsync(core, reason, resetAfterNavigation);
    }

    #endregion

    #region Telegram

    public async void reloadTeleGram()
    {
        StartTelegramHealthCheck();
        await EnsureTelegramScriptReadyAsync("reload");
    }

    #endregion

    #region Facebook / Messenger / Instagram / Facebook Business

    public async void reloadFacebook()
    {
        StartMetaHealthCheck();
        await EnsureMetaScriptReadyAsync("reload");
    }

    public async void reloadFbbiz()
    {
        StartMetaHealthCheck();
        await EnsureMetaScriptReadyAsync("reload");
    }

    public async void reloadInstagram()
    {
        StartMetaHealthCheck();
        await EnsureMetaScriptReadyAsync("reload");
    }

    /// <summary>
    /// 输入框由页面脚本与原生输入协同编辑的 Meta 页面（发送诊断消息会记录日志）
    /// </summary>
    private static bool UsesDeferredMetaComposer(string variant)
    {
        return variant is MetaScriptInjectionValidator.InstagramVariant
            or MetaScriptInjectionValidator.MessengerVariant
            or MetaScriptInjectionValidator.FacebookVariant
            or MetaScriptInjectionValidator.FacebookMessengerVariant
            or MetaScriptInjectionValidator.FbbizVariant;
    }

    private void StartMetaHealthCheck()
    {
        if (Interlocked.Exchange(ref _metaHealthCheckStarted, 1) != 0)
        {
            return;
        }

        _metaHealthCheckCts = new CancellationTokenSource();
        _ = MonitorMetaScriptAsync(_metaHealthCheckCts.Token);
    }

    private async Task MonitorMetaScriptAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && !_disposed)
            {
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                await EnsureMetaScriptReadyAsync("health-check");
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "[Meta] Health check stopped unexpectedly, engine=WebView2");
        }
    }

    private async Task EnsureMetaScriptReadyAsync(string reason, bool resetAfterNavigation = false)
    {
        if (_disposed || _coreWebView2 == null)
        {
            return;
        }

        var currentUrl = getCurrSourceUrl();
        if (!MetaScriptInjectionValidator.TryGetVariant(getChatInfo().chatset_type, currentUrl, out var variant))
        {
            return;
        }

        var variantChanged = !string.Equals(_metaValidatedVariant, variant, StringComparison.Ordinal);
        if (variantChanged && !string.IsNullOrEmpty(_metaValidatedVariant))
        {
            await _coreWebView2.ExecuteScriptAsync(
                MetaScriptInjectionValidator.GetResetInjectionMarkersScript(_metaValidatedVariant));
        }

        if (resetAfterNavigation || variantChanged)
        {
            _metaWaitingForManualReload = false;
            _metaHasValidatedScript = false;
            _metaValidatedVariant = variant;
            _isScriptLoading = false;
        }

        if (_metaWaitingForManualReload || !await _metaScriptValidationLock.WaitAsync(0))
        {
            return;
        }

        try
        {
            if (!await EvaluateJavaScriptAsync<bool>(MetaScriptInjectionValidator.GetLoggedInPageValidationScript(variant)))
            {
                _isScriptLoading = false;
                return;
            }

            if (!await InstallMetaGuardAsync(reason, variant))
            {
                QiLog.warn($"[{variant}] Send guard installation failed, engine=WebView2, reason={reason}, url={currentUrl}");
            }

            if (await ValidateAndRebindMetaScriptAsync(variant))
            {
                _metaHasValidatedScript = true;
                _isScriptLoading = true;
                return;
            }

            if (!_metaHasValidatedScript && await InjectAndValidateMetaScriptAsync(reason, variant, resetMarkers: false))
            {
                _metaHasValidatedScript = true;
                _isScriptLoading = true;
                return;
            }

            var recovered = await InjectAndValidateMetaScriptAsync(reason, variant, resetMarkers: true);
            _metaHasValidatedScript = recovered;
            _isScriptLoading = recovered;
            if (recovered)
            {
                QiLog.warn($"[{variant}] Script reinjection succeeded, engine=WebView2, reason={reason}, url={currentUrl}");
                ShowPlatformScriptNotification(GetMetaProviderName(variant), success: true);
            }
            else
            {
                _metaWaitingForManualReload = true;
                QiLog.warn($"[{variant}] Script reinjection failed; waiting for manual reload, engine=WebView2, reason={reason}, url={currentUrl}");
                ShowPlatformScriptNotification(GetMetaProviderName(variant), success: false);
            }
        }
        catch (Exception ex)
        {
            QiLog.error(ex, $"[{variant}] Script validation failed, engine=WebView2, reason={reason}, url={currentUrl}");
        }
        finally
        {
            _metaScriptValidationLock.Release();
        }
    }

    private async Task<bool> InstallMetaGuardAsync(string reason, string variant)
    {
        if (_coreWebView2 == null)
        {
            return false;
        }

        if (await EvaluateJavaScriptAsync<bool>(MetaScriptInjectionValidator.GetGuardValidationScript(variant)))
        {
            return true;
        }

        var installed = await EvaluateJavaScriptAsync<bool>(MetaScriptInjectionValidator.GetSendGuardInstallationScript(variant));
        QiLog.info($"[{variant}] Send guard installation={installed}, engine=WebView2, reason={reason}");
        return installed;
    }

    private async Task<bool> InjectAndValidateMetaScriptAsync(string reason, string variant, bool resetMarkers)
    {
        if (_coreWebView2 == null)
        {
            return false;
        }

        if (resetMarkers)
        {
            await _coreWebView2.ExecuteScriptAsync(MetaScriptInjectionValidator.GetResetInjectionMarkersScript(variant));
            await InstallMetaGuardAsync(reason + "-after-reset", variant);
        }

        var (scriptType, scriptVersion) = MetaScriptInjectionValidator.GetScriptType(variant);
        var scriptText = await QiUtil.getScriptTxt(scriptType, scriptVersion);
        if (string.IsNullOrWhiteSpace(scriptText))
        {
            QiLog.error($"[{variant}] Script text is empty, engine=WebView2, reason={reason}, url={getCurrSourceUrl()}");
            return false;
        }

        if (_coreWebView2 == null)
        {
            return false;
        }

        await _coreWebView2.ExecuteScriptAsync(scriptText);

        var validated = false;
        for (var attempt = 1; attempt <= 3 && !validated; attempt++)
        {
            await Task.Delay(350);
            validated = await ValidateAndRebindMetaScriptAsync(variant);
        }

        QiLog.info($"[{variant}] Inject script validation={validated}, engine=WebView2, reason={reason}, resetMarkers={resetMarkers}");
        return validated;
    }

    private async Task<bool> ValidateAndRebindMetaScriptAsync(string variant)
    {
        if (!await EvaluateJavaScriptAsync<bool>(MetaScriptInjectionValidator.GetLoadedScriptValidationScript(variant)))
        {
            return false;
        }

        if (await EvaluateJavaScriptAsync<bool>(MetaScriptInjectionValidator.GetInjectionValidationScript(variant)))
        {
            return true;
        }

        return await EvaluateJavaScriptAsync<bool>(MetaScriptInjectionValidator.GetRebindValidationScript(variant));
    }

    private static string GetMetaProviderName(string variant) => variant switch
    {
        MetaScriptInjectionValidator.InstagramVariant => "Instagram",
        MetaScriptInjectionValidator.MessengerVariant => "Messenger",
        MetaScriptInjectionValidator.FbbizVariant => "Facebook Business",
        _ => "Facebook"
    };

    #endregion

    #region Twitter

    private void StartTwitterHealthCheck()
    {
        if (Interlocked.Exchange(ref _twitterHealthCheckStarted, 1) != 0)
        {
            return;
        }

        _twitterHealthCheckCts = new CancellationTokenSource();
        _ = MonitorTwitterScriptAsync(_twitterHealthCheckCts.Token);
    }

    private async Task MonitorTwitterScriptAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && !_disposed)
            {
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                await EnsureTwitterScriptReadyAsync("health-check");
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "[Twitter] Health check stopped unexpectedly, engine=WebView2");
        }
    }

    private async Task EnsureTwitterScriptReadyAsync(string reason, bool resetAfterNavigation = false)
    {
        if (_disposed || _coreWebView2 == null)
        {
            return;
        }

        if (resetAfterNavigation)
        {
            _twitterWaitingForManualReload = false;
            _twitterHasValidatedScript = false;
            _isScriptLoading = false;
        }

        var currentUrl = getCurrSourceUrl();
        if (!TwitterScriptInjectionValidator.IsTwitterUrl(currentUrl)
            || _twitterWaitingForManualReload
            || !await _twitterScriptValidationLock.WaitAsync(0))
        {
            return;
        }

        try
        {
            if (!await EvaluateJavaScriptAsync<bool>(TwitterScriptInjectionValidator.LoggedInPageValidationScript))
            {
                _isScriptLoading = false;
                return;
            }

            if (!await InstallGuardAsync(TwitterScriptInjectionValidator.GuardValidationScript,
                    TwitterScriptInjectionValidator.SendGuardInstallationScript))
            {
                QiLog.warn($"[Twitter] Send guard installation failed, engine=WebView2, reason={reason}, url={currentUrl}");
            }

            if (await ValidateAndRebindTwitterScriptAsync())
            {
                _twitterHasValidatedScript = true;
                _isScriptLoading = true;
                return;
            }

            if (!_twitterHasValidatedScript && await InjectAndValidateTwitterScriptAsync(reason, resetMarkers: false))
            {
                _twitterHasValidatedScript = true;
                _isScriptLoading = true;
                return;
            }

            var recovered = await InjectAndValidateTwitterScriptAsync(reason, resetMarkers: true);
            _twitterHasValidatedScript = recovered;
            _isScriptLoading = recovered;
            if (recovered)
            {
                QiLog.warn($"[Twitter] Script reinjection succeeded, engine=WebView2, reason={reason}, url={currentUrl}");
                ShowPlatformScriptNotification("Twitter", success: true);
            }
            else
            {
                _twitterWaitingForManualReload = true;
                QiLog.warn($"[Twitter] Script reinjection failed; waiting for manual reload, engine=WebView2, reason={reason}, url={currentUrl}");
                ShowPlatformScriptNotification("Twitter", success: false);
            }
        }
        catch (Exception ex)
        {
            QiLog.error(ex, $"[Twitter] Script validation failed, engine=WebView2, reason={reason}, url={currentUrl}");
        }
        finally
        {
            _twitterScriptValidationLock.Release();
        }
    }

    private async Task<bool> InjectAndValidateTwitterScriptAsync(string reason, bool resetMarkers)
    {
        if (_coreWebView2 == null)
        {
            return false;
        }

        if (resetMarkers)
        {
            await _coreWebView2.ExecuteScriptAsync(TwitterScriptInjectionValidator.ResetInjectionMarkersScript);
            await InstallGuardAsync(TwitterScriptInjectionValidator.GuardValidationScript,
                TwitterScriptInjectionValidator.SendGuardInstallationScript);
        }

        var scriptText = await QiUtil.getScriptTxt(26);
        if (string.IsNullOrWhiteSpace(scriptText) || _coreWebView2 == null)
        {
            QiLog.error($"[Twitter] Script text is empty, engine=WebView2, reason={reason}, url={getCurrSourceUrl()}");
            return false;
        }

        await _coreWebView2.ExecuteScriptAsync(scriptText);
        await Task.Delay(350);

        var registered = await EvaluateJavaScriptAsync<bool>(TwitterScriptInjectionValidator.RegistrationValidationScript);
        var healthy = registered && await EvaluateJavaScriptAsync<bool>(TwitterScriptInjectionValidator.InjectionValidationScript);
        QiLog.info($"[Twitter] Inject script registered={registered}, healthy={healthy}, engine=WebView2, reason={reason}, resetMarkers={resetMarkers}");
        return registered;
    }

    private async Task<bool> ValidateAndRebindTwitterScriptAsync()
    {
        if (!await EvaluateJavaScriptAsync<bool>(TwitterScriptInjectionValidator.RegistrationValidationScript))
        {
            return false;
        }

        if (await EvaluateJavaScriptAsync<bool>(TwitterScriptInjectionValidator.InjectionValidationScript))
        {
            return true;
        }

        if (await EvaluateJavaScriptAsync<bool>(TwitterScriptInjectionValidator.RebindValidationScript))
        {
            return true;
        }

        return await EvaluateJavaScriptAsync<bool>(TwitterScriptInjectionValidator.RegistrationValidationScript);
    }

    #endregion

    #region Zalo

    private void StartZaloHealthCheck()
    {
        if (Interlocked.Exchange(ref _zaloHealthCheckStarted, 1) != 0)
        {
            return;
        }

        _zaloHealthCheckCts = new CancellationTokenSource();
        _ = MonitorZaloScriptAsync(_zaloHealthCheckCts.Token);
    }

    private async Task MonitorZaloScriptAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && !_disposed)
            {
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                await EnsureZaloScriptReadyAsync("health-check");
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            QiLog.error(ex, "[Zalo] Health check stopped unexpectedly, engine=WebView2");
        }
    }

    private async Task EnsureZaloScriptReadyAsync(string reason, bool resetAfterNavigation = false)
    {
        if (_disposed || _coreWebView2 == null)
        {
            return;
        }

        if (resetAfterNavigation)
        {
            _zaloWaitingForManualReload = false;
            _zaloHasValidatedScript = false;
            _isScriptLoading = false;
        }

        var currentUrl = getCurrSourceUrl();
        if (!ZaloScriptInjectionValidator.IsZaloUrl(currentUrl)
            || _zaloWaitingForManualReload
            || !await _zaloScriptValidationLock.WaitAsync(0))
        {
            return;
        }

        try
        {
            if (!await EvaluateJavaScriptAsync<bool>(ZaloScriptInjectionValidator.LoggedInPageValidationScript))
            {
                _isScriptLoading = false;
                return;
            }

            if (!await InstallGuardAsync(ZaloScriptInjectionValidator.GuardValidationScript,
                    ZaloScriptInjectionValidator.SendGuardInstallationScript))
            {
                QiLog.warn($"[Zalo] Send guard installation failed, engine=WebView2, reason={reason}, url={currentUrl}");
            }

            if (await ValidateAndRebindZaloScriptAsync())
            {
                _zaloHasValidatedScript = true;
                _isScriptLoading = true;
                return;
            }

            if (!_zaloHasValidatedScript && await InjectAndValidateZaloScriptAsync(reason, resetMarkers: false))
            {
                _zaloHasValidatedScript = true;
                _isScriptLoading = true;
                return;
            }

            var recovered = await InjectAndValidateZaloScriptAsync(reason, resetMarkers: true);
            _zaloHasValidatedScript = recovered;
            _isScriptLoading = recovered;
            if (recovered)
            {
                QiLog.warn($"[Zalo] Script reinjection succeeded, engine=WebView2, reason={reason}, url={currentUrl}");
                ShowPlatformScriptNotification("Zalo", success: true);
            }
            else
            {
                _zaloWaitingForManualReload = true;
                QiLog.warn($"[Zalo] Script reinjection failed; waiting for manual reload, engine=WebView2, reason={reason}, url={currentUrl}");
                ShowPlatformScriptNotification("Zalo", success: false);
            }
        }
        catch (Exception ex)
        {
            QiLog.error(ex, $"[Zalo] Script validation failed, engine=WebView2, reason={reason}, url={currentUrl}");
        }
        finally
        {
            _zaloScriptValidationLock.Release();
        }
    }

    private async Task<bool> InjectAndValidateZaloScriptAsync(string reason, bool resetMarkers)
    {
        if (_coreWebView2 == null)
        {
            return false;
        }

        if (resetMarkers)
        {
            await _coreWebView2.ExecuteScriptAsync(ZaloScriptInjectionValidator.ResetInjectionMarkersScript);
            await InstallGuardAsync(ZaloScriptInjectionValidator.GuardValidationScript,
                ZaloScriptInjectionValidator.SendGuardInstallationScript);
        }

        var scriptText = await QiUtil.getScriptTxt(24);
        if (string.IsNullOrWhiteSpace(scriptText) || _coreWebView2 == null)
        {
            QiLog.error($"[Zalo] Script text is empty, engine=WebView2, reason={reason}, url={getCurrSourceUrl()}");
            return false;
        }

        await _coreWebView2.ExecuteScriptAsync(scriptText);
        await Task.Delay(350);

        var validated = await ValidateAndRebindZaloScriptAsync();
        QiLog.info($"[Zalo] Inject script validation={validated}, engine=WebView2, reason={reason}, resetMarkers={resetMarkers}");
        return validated;
    }

    private async Task<bool> ValidateAndRebindZaloScriptAsync()
    {
        if (await EvaluateJavaScriptAsync<bool>(ZaloScriptInjectionValidator.InjectionValidationScript))
        {
            return true;
        }

        return await EvaluateJavaScriptAsync<bool>(ZaloScriptInjectionValidator.RebindValidationScript);
    }

    #endregion

    /// <summary>
    /// 守卫已正常则直接返回，否则安装内置守卫
    /// </summary>
    private async Task<bool> InstallGuardAsync(string guardValidation, string guardInstallation)
    {
        if (_coreWebView2 == null)
        {
            return false;
        }

        if (await EvaluateJavaScriptAsync<bool>(guardValidation))
        {
            return true;
        }

        return await EvaluateJavaScriptAsync<bool>(guardInstallation);
    }

    private void ShowPlatformScriptNotification(string provider, bool success)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed || _chatView.DataContext is not ChatViewModel viewModel)
            {
                return;
            }

            viewModel.ToastManager
                .CreateToast()
                .OfType(success ? NotificationType.Success : NotificationType.Warning)
                .Dismiss()
                .After(TimeSpan.FromSeconds(success ? 4 : 8), true)
                .Dismiss()
                .ByClicking()
                .WithTitle(success ? provider + "脚本已恢复" : provider + "脚本加载失败")
                .WithContent(success
                    ? "检测到翻译脚本异常，已重新加载。"
                    : "请手动重新加载" + provider + "页面，确认恢复后再发送消息。")
                .Queue();
        });
    }
}

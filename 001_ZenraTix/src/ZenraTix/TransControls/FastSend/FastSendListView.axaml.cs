/*
 * Code-behind for a paged list of quick-reply messages, which numbers the grid rows, opens a
 * message on double-tap, runs the search on Enter, and imports or exports the messages as .xlsx
 * workbooks. Imports and exports both read QuickReplyLibrary.UserId before the file step and check
 * it again before touching the library, so they stop if the account changed in between. Results
 * and failures are shown as toasts through Notify, which does nothing when no toast manager was
 * supplied.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quaretia.Shared.QuickReplies;
using ZenraTix.Models;
using ZenraTix.Models.FastMessage;
using ZenraTix.Models.QuickReplies;

namespace ZenraTix.TransControls.FastSend;

public partial class FastSendListView : UserControl
{
    /// <summary>
    /// Stays null when the parameterless constructor is used, so Notify then shows nothing.
    /// </summary>
    private readonly ISukiToastManager _toasts;
    public FastSendListView(ISukiDialogManager dialogs, ISukiToastManager toasts)
    {
        InitializeComponent();
        _toasts = toasts;
        this.DataContext = new FastSendListViewModel(this, dialogs, toasts);
    }

    /// <summary>
    /// Sets no DataContext, so the row numbering falls back to plain indexes and the view-model
    /// handlers do nothing.
    /// </summary>
    public FastSendListView()
    {
        InitializeComponent();
    }
    private void DataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
    {
        DataGridRow row = e.Row;
        if (this.DataContext is FastSendListViewModel viewModel)
        {
            // Numbers continue across pages: with CurrPage 3, PageSize 20 and row index 4, the tag
            // is 2 * 20 + 4 + 1 = 45.
            row.Tag = (viewModel.CurrPage - 1) * viewModel.PageSize + e.Row.Index + 1;
        }
        else
        {
            // Without the view model there is no page offset, so rows count from 1 by index.
            row.Tag = e.Row.Index + 1;
        }
    }

    private void DataGridRow_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // The sender must be the DataGrid itself, and the selected item must be a
        // FastMessageItemInfo; otherwise the tap is ignored.
        if (sender is DataGrid dataGrid &&
            dataGrid.SelectedItem is FastMessageItemInfo current)
        {
            var viewModel = DataContext as FastSendListViewModel;
            viewModel?.UpdateInfoEvent(current.message_id);
        }
    }

    private async void OpenFileButton_Clicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null)
            {
                return;
            }

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "导入快捷话术",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new("Excel 工作簿")
                    {
                        Patterns = ["*.xlsx"]
                    }
                ]
            });
            if (files.Count == 0)
            {
                return;
            }

            // Files without a local path cannot be parsed, so they end the import with a warning.
            var path = files[0].TryGetLocalPath();
            if (path is null)
            {
                Notify("导入失败", "无法读取所选文件。", false);
                return;
            }

            var uid = QuickReplyLibrary.UserId;
            if (string.IsNullOrWhiteSpace(uid))
            {
                Notify("导入失败", "当前账号不可用。", false);
                return;
            }

            // Parsing builds the replies and rules without saving anything; the delegate derives a
            // pinyin-initials key of up to 10 characters from each title. Only the first error is
            // shown.
            var preview = QuickReplyWorkbook.PreviewTemplateFormat(path, title => QiUtil.getPinyinFirst(title, 10));
            if (preview.Errors.Count > 0)
            {
                Notify("导入失败", preview.Errors[0], false);
                return;
            }

            if (preview.Replies.Count == 0)
            {
                Notify("导入失败", "文件中没有可导入的话术。", false);
                return;
            }

            // If the current account no longer matches the id read before parsing, the import
            // stops silently rather than writing into another account.
            if (uid != QuickReplyLibrary.UserId)
            {
                return;
            }

            // The final true is passed on to Import; judging by the toast below, Item1 counts
            // added replies and Item2 counts updated ones.
            var counts = QuickReplyLibrary.Open().Import(uid, preview.Replies, preview.Rules, true);
            if (DataContext is FastSendListViewModel viewModel)
            {
                // Reloads the list so that imported rows become visible.
                viewModel.reload();
            }

            Notify("导入完成", $"新增 {counts.Item1} 条，更新 {counts.Item2} 条。", true);
        }
        catch (Exception ex)
        {
            Notify("导入失败", ex.Message, false);
        }
    }

    private async void ExportWorkbook(object? sender, RoutedEventArgs e)
    {
        // The scope dialog needs an owner Window, so nothing happens in other top-level hosts.
        if (TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        var scope = await SelectExportScopeAsync(window);
        // A null result means the dialog was cancelled or closed, so nothing is exported.
        if (scope.HasValue)
        {
            await SaveWorkbookAsync(scope.Value);
        }
    }

    /// <summary>
    /// Does nothing when template is false; otherwise it opens the template workbook through the
    /// shell.
    /// </summary>
    public void SaveWorkbook(bool template)
    {
        if (!template)
        {
            return;
        }

        var psi = new System.Diagnostics.ProcessStartInfo("https://downloads.example/t/%E5%BF%AB%E6%8D%B7%E8%AF%9D%E6%9C%AF%E6%A8%A1%E6%9D%BF_v2.xlsx")
        {
            UseShellExecute = true
        };
        try
        {
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex)
        {
            Notify("模板下载失败", ex.Message, false);
        }
    }

    private async Task SaveWorkbookAsync(bool includePersonal)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        var uid = QuickReplyLibrary.UserId;
        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "导出快捷话术",
            SuggestedFileName = $"快捷话术导出_{DateTime.Now:MMddHHmmss}.xlsx",
            DefaultExtension = "xlsx",
            FileTypeChoices =
            [
                new("Excel 工作簿")
                {
                    Patterns = ["*.xlsx"]
                }
            ]
        });
        var path = file?.TryGetLocalPath();
        // A cancelled picker, or an account change while the picker was open, ends the export
        // without a message.
        if (path is null || uid != QuickReplyLibrary.UserId)
        {
            return;
        }

        try
        {
            var service = QuickReplyLibrary.Open();
            // The third argument is true when only the company scope was chosen, i.e.
            // includePersonal is false.
            QuickReplyWorkbook.ExportTemplateFormat(path, service.List(uid), !includePersonal);
            Notify("导出完成", "文件已保存。", true);
        }
        catch (Exception ex)
        {
            Notify("导出失败", ex.Message, false);
        }
    }

    /// <summary>
    /// Returns true for the all option, false for the company-only option, and null when cancelled
    /// or closed.
    /// </summary>
    private static async Task<bool?> SelectExportScopeAsync(Window owner)
    {
        var dialog = new Window
        {
            Title = "选择导出内容",
            Width = 360,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };
        var all = new RadioButton
        {
            Content = "A. 全部导出",
            GroupName = "quick-reply-export",
            IsChecked = true,
            Margin = new Thickness(0, 8)
        };
        var company = new RadioButton
        {
            Content = "B. 仅导出公司通用信息",
            GroupName = "quick-reply-export",
            Margin = new Thickness(0, 8)
        };
        var cancel = new Button
        {
            Content = "取消",
            MinWidth = 76,
            IsCancel = true
        };
        var confirm = new Button
        {
            Content = "导出",
            MinWidth = 76,
            IsDefault = true
        };
        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { cancel, confirm }
        };

        cancel.Click += (_, _) => dialog.Close(null);
        // Because the two radio buttons share a group, all.IsChecked being false means company is
        // checked.
        confirm.Click += (_, _) => dialog.Close(all.IsChecked == true);
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 8,
            Children = { all, company, buttons }
        };
        // Modal over the owner; the value passed to Close becomes the awaited result.
        return await dialog.ShowDialog<bool?>(owner);
    }

    private void Notify(string title, string content, bool success)
    {
        // Success uses a Success toast and failure a Warning toast; each closes after four seconds
        // or on click.
        _toasts?
            .CreateToast()
            .OfType(success ? Avalonia.Controls.Notifications.NotificationType.Success : Avalonia.Controls.Notifications.NotificationType.Warning)
            .Dismiss().After(TimeSpan.FromSeconds(4))
            .Dismiss().ByClicking()
            .WithTitle(title)
            .WithContent(content)
            .Queue();
    }

    private void OnTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is FastSendListViewModel viewModel)
        {
            // Handled stops the Enter key from being processed any further after the search has
            // run.
            viewModel.SearchEventCommand.Execute(null);
            e.Handled = true;
        }
    }
}

/*
 * Adds a web chat entry to a chosen group from a small window. The constructor stores the owning
 * window and main view model, preselects the passed group and fills the group picker. On submit,
 * name and URL are checked, then saved through a lazily created ChatSetHelper. Each outcome is
 * reported in a dialog, and only confirming a successful save refreshes the main window's group
 * panel and closes the window.
 */
using System;
using System.Collections.Generic;

using Avalonia.Controls;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using SukiUI.Dialogs;

using ZenraTix.Models;
using ZenraTix.Models.ChatSet;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Chat
{
    public partial class AddGroupWebViewModel : ViewModelBase
    {
        #region 字段

        /// <summary>
        /// Bound to the group picker; it starts as the group passed to the constructor and decides
        /// where the entry is saved and which panel is rebuilt.
        /// </summary>
        [ObservableProperty]
        private string _selectedGroupId;

        private string _currGroupId = string.Empty;

        private string _currGroupName = string.Empty;

        private ChatSetHelper? _chatSetHelper;
        private MainWindowViewModel _mainVm;
        private AddGroupWebWindow _currWin;

        [ObservableProperty]
        private string _chatName = string.Empty;
        [ObservableProperty]
        private string _chatUrl = "https://";

        [ObservableProperty]
        private List<ComboOption> _groupOptionItems = new();

        #endregion

        /// <summary>
        /// Each view model owns its own manager, so its dialogs appear in this window rather than
        /// the main one.
        /// </summary>
        public ISukiDialogManager DialogManager { get; } = new SukiDialogManager();

        public AddGroupWebViewModel(AddGroupWebWindow currWin, 
            string groupId,
            string groupName,
            MainWindowViewModel vm)
        {
            _currWin = currWin;
            _currGroupId = groupId;
            SelectedGroupId = groupId;
            _currGroupName = groupName;
            _mainVm = vm;

            buildGroupOptionItems();
        }

        private ChatSetHelper getChatSetHelper()
        {
            // The helper is created on first call and the same instance is reused for both the
            // group options and the save.
            return _chatSetHelper ??= new();
        }

        private void buildGroupOptionItems()
        {
            GroupOptionItems = getChatSetHelper().getGroupComboOptions(true);
        }

        [RelayCommand]
        private void SubmitEvent()
        {
            try
            {
                // Both fields are checked before deciding, so when both are empty the two messages
                // are joined into one tip.
                var isSubmit = true;
                var submitErrorTip = string.Empty;
                if (string.IsNullOrEmpty(ChatName))
                {
                    isSubmit = false;
                    submitErrorTip += "名称不能为空";
                }
                if (string.IsNullOrEmpty(ChatUrl))
                {
                    isSubmit = false;
                    submitErrorTip += "网址不能为空";
                }

                if (isSubmit)
                {
                    if (getChatSetHelper().addChatWebInfo(SelectedGroupId, ChatName, ChatUrl))
                    {
                        new SukiDialogBuilder(DialogManager)
                            .WithTitle("提示")
                            .WithContent("添加成功!")
                            .WithActionButton("确定 ", _ =>
                            {
                                // Runs only when the user confirms the success dialog: the main
                                // panel is rebuilt for the chosen group, then this window closes.
                                _mainVm.ReBuildGroupPanel(SelectedGroupId, false);
                                _currWin.Close();
                            }, true, "Flat")
                            .TryShow();
                    }
                    else
                    {
                        // A false return keeps the window open with the entered values, so the
                        // user can retry.
                        new SukiDialogBuilder(DialogManager)
                            .WithTitle("提示")
                            .WithContent("添加失败，请重试!")
                            .WithActionButton("确定 ", _ => { }, true, "Flat")
                            .TryShow();
                    }
                }
                else
                {
                    new SukiDialogBuilder(DialogManager)
                        .WithTitle("提示")
                        .WithContent(submitErrorTip)
                        .WithActionButton("确定 ", _ => { }, true, "Flat")
                        .TryShow();
                }
            }
            catch (Exception e)
            {
                // Any exception from saving or building the dialog is logged and its message
                // shown, and the window stays open.
                QiLog.error(e, "SubmitEvent Add Chat error!");
                new SukiDialogBuilder(DialogManager)
                    .WithTitle("提示")
                    .WithContent(e.Message)
                    .WithActionButton("确定 ", _ => { }, true, "Flat")
                    .TryShow();
            }
        }

        [RelayCommand]
        private void CancelEvent()
        {
            // Closes without saving anything.
            _currWin.Close();
        }
    }
}

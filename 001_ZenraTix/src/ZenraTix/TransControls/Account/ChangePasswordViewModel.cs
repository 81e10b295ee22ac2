/*
 * View model behind a password-change window, with the old, new and confirmation password fields
 * bound to it. On submit it trims and checks the three fields, then sends the old and new
 * passwords to the member API together with the active user's uid. Every outcome is reported in a
 * dialog through DialogManager. The window given to the constructor is closed on cancel, or when
 * the success dialog's button is pressed.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenraTix.ViewModels;
using System.Diagnostics.CodeAnalysis;
using Serilog;
using SukiUI.Dialogs;
using ZenraTix.Models.Api.Member;
using ZenraTix.Models.Data;
using ZenraTix.Models;
using ZenraTix.Models.Api;

namespace ZenraTix.TransControls.Account
{
    partial class ChangePasswordViewModel : ViewModelBase
    {
        #region 属性设置 
        /// <summary>
        /// Set to true when SubmitEvent starts and cleared when it ends, so it stays up during
        /// validation and the awaited API call.
        /// </summary>
        [ObservableProperty]
        private bool _isSettingIn = false;
        /// <summary>
        /// Comes from the constructor and is the only way this view model closes its window.
        /// </summary>
        private ChangePasswordWindow _currWin = null;

        public string SettingTxt { get; } = "正在处理...";

        [ObservableProperty]
        private string _oldPassword = string.Empty;

        [ObservableProperty]
        private string _newPassword = string.Empty;

        [ObservableProperty]
        private string _rePassword = string.Empty;

        #endregion 属性设置
    

        /// <summary>
        /// Each instance creates its own manager, and every dialog raised by SubmitEvent goes
        /// through it.
        /// </summary>
        public ISukiDialogManager DialogManager { get; } = new SukiDialogManager();

        public ChangePasswordViewModel(ChangePasswordWindow currWin)
        {
            this._currWin = currWin;
        }

        #region 事件处理 
        
        [RelayCommand]
        private async Task SubmitEvent()
        {
            IsSettingIn = true;

            // Trimming makes whitespace-only input count as empty, and the trimmed new password is
            // what gets compared and sent; for example "  abc " becomes "abc".
            string oPassword = OldPassword.Trim();
            string nPassword = NewPassword.Trim();
            string rePassword = RePassword.Trim();

            bool isValid = true;
            string validMsg = string.Empty;
            
            if (oPassword.Length == 0)
            {
                isValid = false;
                validMsg = validMsg + "源密码为空!";
            }
            // Each check runs only while isValid is still true, so validMsg ends up with just the
            // first failure, in the order old, new, confirm, mismatch, format.
            if (isValid && nPassword.Length == 0)
            {
                isValid = false;
                validMsg = validMsg + "新密码为空!";
            }
            if (isValid && rePassword.Length == 0)
            {
                isValid = false;
                validMsg = validMsg + "确认新密码为空!";
            }
            if (isValid && nPassword != rePassword)
            {
                isValid = false;
                validMsg = validMsg + "两次密码输入不一致!";
            }
            // The format rule is applied only after both entries match.
            if (isValid && !QiUtil.validPassword(nPassword))
            {
                isValid = false;
                validMsg = validMsg + "新密码格式不正确";
            }

            if (isValid)
            {
                Curruser user = new Curruser();
                // The change is made for the currently active stored user.
                string curruserStr = user.getActiveCurrUser().curruser_uid;
                MemberApi memberApi = new MemberApi();
                BoolResponse resp = await memberApi.setNewPassword(curruserStr, oPassword, nPassword);
                // On success the window closes when the dialog button is pressed. On failure the
                // server's message is shown and the window stays open so the user can try again.
                if (resp.result)
                {
                    DialogManager.CreateDialog()
                        .WithTitle("提示")
                        .WithContent("修改完成。")
                        .WithActionButton("确定 ", (_) =>
                        {                            
                            _currWin.Close();
                        }, true, "Flat")
                        .TryShow();
                }
                else
                {
                    DialogManager.CreateDialog()
                        .WithTitle("提示")
                        .WithContent(resp.message)
                        .WithActionButton("确定 ", (_) =>
                        {
                    
                        }, true, "Flat")
                        .Dismiss().ByClickingBackground()
                        .TryShow();



                }
            }
            else
            {
                DialogManager.CreateDialog()
                    .WithTitle("提示")
                    .WithContent(validMsg)
                    .WithActionButton("确定 ", (_) =>
                    {
                    
                    }, true, "Flat")
                    .Dismiss().ByClickingBackground()
                    .TryShow();
            }

            IsSettingIn = false;
        }

        [RelayCommand]
        private void CancelEvent()
        {
            // Closes the window without calling the API.
            _currWin.Close();
        }



        #endregion 事件处理 


    }
}

using System;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Dialogs;
using ZenraTix.Models;
using ZenraTix.Models.Api;
using System.Threading.Tasks;
using ZenraTix.Models.Api.Member;

namespace ZenraTix.ViewModels
{
    partial class SetPasswordWindowViewModel : ViewModelBase
    {
        private bool _isBusy = false;
        public Window? _currWindow = null;
        public ISukiDialogManager DialogManager { get; } = new SukiDialogManager();
        public string Title { get; } = QiGlobal.APP_NAME + " - 设置新密码";
        public string BusyText { get; } = "正在处理...";
        public string Password { get; set; } = string.Empty;
        public string ConfirmPassword { get; set; } = string.Empty;
        private readonly string _userId = string.Empty;
        private readonly string _timestamp = string.Empty;

        public bool IsBusy
        {
            get { return _isBusy; }
            set { this.SetAndRaise(ref _isBusy, value); }
        }

        public SetPasswordWindowViewModel(Window currWindow, string userId, string timestamp)
        {
            _currWindow = currWindow;
            _userId = userId;
            _timestamp = timestamp;
        }

        private void showMessage(string message)
        {
            DialogManager.CreateDialog()
                .WithTitle("提示")
                .WithContent(message)
                .WithActionButton("关闭 ", _ =>
                {
                }, true, "Flat")
                .Dismiss().ByClickingBackground()
                .TryShow();
        }

        [RelayCommand]
        private async Task SetPassword()
        {
            IsBusy = true;

            string password = Password.Trim();
            string confirmPassword = ConfirmPassword.Trim();

            if (!QiUtil.validPassword(password))
            {
                showMessage("设置失败；密码格式不正确!");
            }
            else if (password != confirmPassword)
            {
                showMessage("设置失败；两次密码输入不一致!");
            }
            else
            {
                MemberApi memberApi = new MemberApi();
                BoolResponse backRes = await memberApi.setForgetNewPassword(_userId, password, _timestamp);
                if (backRes.result == true)
                {
                    DialogManager.CreateDialog()
                        .WithTitle("提示")
                        .WithContent("密码设置成功，请使用新密码登录。")
                        .WithActionButton("确定 ", _ =>
                        {
                            _currWindow?.Hide();
                            new LoginWindow().Show();
                        }, true, "Flat")
                        .TryShow();
                }
                else
                {
                    showMessage("设置失败；" + backRes.message);
                }
            }
            IsBusy = false;
        }

        [RelayCommand]
        private void CloseWindow()
        {
            IsBusy = true;
            _currWindow?.Hide();
            new LoginWindow().Show();
            IsBusy = false;
        }
    }
}

using System;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Dialogs;
using ZenraTix.Models;
using ZenraTix.Models.Api;
using System.Threading.Tasks;
using ZenraTix.Models.Api.Member;
using System.Security.Cryptography;

namespace ZenraTix.ViewModels
{
    partial class RegisterWindowViewModel : ViewModelBase
    {
        private bool _isBusy = false;
        private bool _isCountingDown = false;
        public Window? _currWindow = null;
        public ISukiDialogManager DialogManager { get; } = new SukiDialogManager();
        public string Title { get; } = QiGlobal.APP_NAME + " - 注册";
        public string BusyText { get; } = "正在处理...";
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string ConfirmPassword { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string VerifyCode { get; set; } = string.Empty;
        private string _verifyCodeButtonText = "发送验证码";
        private MemberApi? _memberApi = new MemberApi();
        private string _timestamp = string.Empty;

        public bool IsBusy
        {
            get { return _isBusy; }
            set { this.SetAndRaise(ref _isBusy, value); }
        }

        public bool IsCountingDown
        {
            get { return _isCountingDown; }
            set { this.SetAndRaise(ref _isCountingDown, value); }
        }

        public string VerifyCodeButtonText
        {
            get { return _verifyCodeButtonText; }
            set { this.SetAndRaise(ref _verifyCodeButtonText, value); }
        }

        public RegisterWindowViewModel(Window currWindow)
        {
            _currWindow = currWindow;
            _timestamp = DateTimeOffset.Now.ToUnixTimeSeconds().ToString() + "_" + RandomNumberGenerator.GetInt32(100, 999).ToString();
        }

        private MemberApi getMemberApi()
        {
            if (_memberApi == null)
            {
                _memberApi = new MemberApi();
            }
            return _memberApi;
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
        private async Task Register()
        {
            IsBusy = true;

            string username = UserName.Trim();
            string password = Password.Trim();
            string confirmPassword = ConfirmPassword.Trim();
            string email = Email.Trim();
            int client_kind = 201;
            string verifyCode = VerifyCode.Trim();

            bool subSuccess = true;
            string errMsg = "";

            if (!QiUtil.validUserName(username))
            {
                subSuccess = false;
                errMsg += "用户名格式不正确!";
            }

            if (!QiUtil.validPassword(password))
            {
                subSuccess = false;
                errMsg += "密码格式不正确!";
            }
            else if (password != confirmPassword)
            {
                subSuccess = false;
                errMsg += "两次密码输入不一致!";
            }

            if (!QiUtil.isEmail(email))
            {
                subSuccess = false;
                errMsg += "Email格式不正确!";
            }

            if (verifyCode.Length != 6)
            {
                subSuccess = false;
                errMsg += "请输入正确的验证码!";
            }

            if (subSuccess)
            {
                RegUserRequest req = new RegUserRequest
                {
                    user_validtype = client_kind,
                    user_name = username,
                    user_email = email,
                    user_validcode = verifyCode,
                    user_password = password,
                    user_timestamp = _timestamp
                };
                BoolResponse backRes = await getMemberApi().regNewMember(req);
                if (backRes.result == true)
                {
                    DialogManager.CreateDialog()
                        .WithTitle("提示")
                        .WithContent("注册成功，请登录。")
                        .WithActionButton("确定 ", _ =>
                        {
                            _currWindow?.Hide();
                            new LoginWindow().Show();
                        }, true, "Flat")
                        .TryShow();
                }
                else
                {
                    showMessage("注册失败；" + backRes.message);
                }
            }
            else
            {
                showMessage("验证失败；" + errMsg);
            }
            IsBusy = false;
        }

        [RelayCommand]
        private void Cancel()
        {
            IsBusy = true;
            _currWindow?.Hide();
            new LoginWindow().Show();
            IsBusy = false;
        }

        private async void startTime()
        {
            IsCountingDown = true;
            int s = 60;
            for (int i = s; i > 0; i--)
            {
                VerifyCodeButtonText = $"重新发送({i})";
                await Task.Delay(1000);
            }
            VerifyCodeButtonText = "发送验证码";
            IsCountingDown = false;
        }

        [RelayCommand]
        private async Task SendVerifyCode()
        {
            IsBusy = true;

            string email = Email.Trim();

            if (string.IsNullOrEmpty(email))
            {
                showMessage("Email不能为空。");
            }
            else if (QiUtil.isEmail(email))
            {
                int client_kind = 201;
                BoolResponse backRes = await getMemberApi().sendValidCode(client_kind, email, _timestamp);
                if (backRes.result == true)
                {
                    startTime();
                    showMessage("验证码已发送，请登录电子邮箱查收。");
                }
                else
                {
                    showMessage("验证码发送失败。" + backRes.message);
                }
            }
            else
            {
                showMessage("Email格式不正确。");
            }

            IsBusy = false;
        }
    }
}

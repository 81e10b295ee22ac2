/*
 * Drives the password-reset window. The user first requests an emailed code with SendCode; Submit
 * then checks the username, email and code locally and asks MemberApi to verify them. Both server
 * calls receive the same _timestamp, created once per view model, which is also handed to
 * SetPasswordWindow on success. IsForgetIn is set while a command runs, and IsVerifyIng with
 * VerifyButtonTxt drive a 60-second resend countdown started after a code is sent. Results and
 * validation errors appear through DialogManager, and success or Cancel hides this window and
 * opens another.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Controls;
using SukiUI.Dialogs;
using ZenraTix.Models;
using ZenraTix.Models.Api;
using Material.Icons;
using System.Threading.Tasks;
using ZenraTix.Models.Api.Member;
using System.Security.Cryptography;

namespace ZenraTix.ViewModels
{
    partial class ForgetWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Setting it through IsForgetIn raises change notification; writing this public field
        /// directly does not.
        /// </summary>
        public bool _isForgetIn = false;
        private bool _isVerifyIng = false;
        public Window? _currWindow = null;
        public ISukiDialogManager DialogManager { get; } = new SukiDialogManager();
        public string ForgetFormTitle { get; } = QiGlobal.APP_NAME + " - 重置密码";
        public string ForgetTxt { get; } = "正在处理...";
        public string Username { get; set; } = string.Empty;
        public string EmailAddress { get; set; } = string.Empty;
        public string VerifyCode { get; set; } = string.Empty;
        private string _verifyButtonTxt = "发送验证码";
        /// <summary>
        /// Recreated by getMemberApi if it is ever null.
        /// </summary>
        private MemberApi? _memberApi = new MemberApi();
        private string _timestamp = string.Empty;

        public bool IsForgetIn
        {
            get { return _isForgetIn; }
            set { this.SetAndRaise(ref _isForgetIn, value); }
        }

        public bool IsVerifyIng
        {
            get { return _isVerifyIng; }
            set { this.SetAndRaise(ref _isVerifyIng, value); }
        }

        public string VerifyButtonTxt
        {
            get { return _verifyButtonTxt; }
            set { this.SetAndRaise(ref _verifyButtonTxt, value); }
        }

        public ForgetWindowViewModel(Window currWindow)
        {
            _currWindow = currWindow;
            // Has the form "<unix seconds>_<n>", where n runs from 100 to 998 because the upper
            // bound of GetInt32 is exclusive.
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

        [RelayCommand]
        private async Task Submit()
        {
            IsForgetIn = true;

            string username = Username.Trim();
            string emailAddress = EmailAddress.Trim();
            int client_kind = 202;
            string verifyCode = VerifyCode.Trim();

            // All three checks run, so errMsg collects every failure rather than stopping at the
            // first one.
            bool subSuccess = true;
            string errMsg = "";

            if (!QiUtil.validUserName(username))
            {
                subSuccess = false;
                errMsg += "用户名格式不正确!";
            }

            if (!QiUtil.isEmail(emailAddress))
            {
                subSuccess = false;
                errMsg += "Email格式不正确!";
            }

            // Only the length is checked here, not whether the characters are digits.
            if (verifyCode.Length != 6)
            {
                subSuccess = false;
                errMsg += "请输入正确的验证码!";
            }

            if (subSuccess)
            {
                MemberApi memberApi = new MemberApi();
                // Sends the same _timestamp that SendCode used when requesting the code.
                ForgetResponse1 backRes = await memberApi.validForget(username, client_kind, emailAddress, verifyCode, _timestamp);
                if (backRes.success == true)
                {
                    // Captured before the dialog so the button callback can open SetPasswordWindow
                    // with this id and the same _timestamp once the user confirms.
                    string userid = backRes.userid;
                    DialogManager.CreateDialog()
                        .WithTitle("提示")
                        .WithContent("验证成功，请设置新密码。")
                        .WithActionButton("确定 ", _ =>
                        {
                            _currWindow?.Hide();
                            new SetPasswordWindow(userid, _timestamp).Show();
                        }, true, "Flat")
                        .Dismiss().ByClickingBackground()
                        .TryShow();
                }
                else
                {
                    DialogManager.CreateDialog()
                        .WithTitle("提示")
                        .WithContent("操作失败；" + backRes.message)
                        .WithActionButton("关闭 ", _ =>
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
                    .WithContent("验证失败；" + errMsg)
                    .WithActionButton("关闭 ", _ =>
                    {
                    }, true, "Flat")
                    .Dismiss().ByClickingBackground()
                    .TryShow();
            }
            IsForgetIn = false;
        }

        [RelayCommand]
        private void Cancel()
        {
            IsForgetIn = true;
            _currWindow?.Hide();
            new LoginWindow().Show();
            IsForgetIn = false;
        }

        /// <summary>
        /// The label is updated after each one-second delay and shows 60 down to 1, so the cycle
        /// takes about 60 seconds before the default text returns and IsVerifyIng clears.
        /// </summary>
        private async void startTime()
        {
            IsVerifyIng = true;
            int s = 60;
            for (int i = s; i > 0; i--)
            {
                Console.WriteLine($"倒计时：{i}S");
                await Task.Delay(1000); // 等待 1000 毫秒 (1秒)
                VerifyButtonTxt = $"重新发送({i})";
            }
            VerifyButtonTxt = "发送验证码";
            IsVerifyIng = false;
        }
        [RelayCommand]
        private async Task SendCode()
        {
            IsForgetIn = true;

            string username = Username.Trim();
            string emailAddress = EmailAddress.Trim();

            // Checked after Trim, so whitespace-only input counts as empty.
            if (string.IsNullOrEmpty(emailAddress) || string.IsNullOrEmpty(username))
            {
                DialogManager.CreateDialog()
                    .WithTitle("提示")
                    .WithContent("用户名和Email不能为空。")
                    .WithActionButton("关闭 ", _ =>
                    {
                    }, true, "Flat")
                    .Dismiss().ByClickingBackground()
                    .TryShow();
            }
            else if (QiUtil.isEmail(emailAddress))
            {
                int client_kind = 202;
                // Sends the view model's _timestamp, which Submit later passes back when verifying
                // the code.
                BoolResponse backRes = await getMemberApi().sendForgetValidCode(username, client_kind, emailAddress, _timestamp);
                if (backRes.result == true)
                {
                    // Not awaited, so the confirmation dialog appears immediately while the
                    // countdown runs.
                    startTime();
                    DialogManager.CreateDialog()
                        .WithTitle("提示")
                        .WithContent("验证码已发送，请登录电子邮箱查收。")
                        .WithActionButton("关闭 ", _ =>
                        {
                        }, true, "Flat")
                        .Dismiss().ByClickingBackground()
                        .TryShow();
                }
                else
                {
                    DialogManager.CreateDialog()
                        .WithTitle("提示")
                        .WithContent("验证码发送失败。" + backRes.message)
                        .WithActionButton("关闭 ", _ =>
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
                    .WithContent("Email格式不正确。")
                    .WithActionButton("关闭 ", _ =>
                    {
                    }, true, "Flat")
                    .Dismiss().ByClickingBackground()
                    .TryShow();
            }

            IsForgetIn = false;
        }

    }
}

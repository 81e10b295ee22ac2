/*
 * Backs a confirm-or-cancel dialog: it holds its own window, and its two generated commands close
 * that window, passing true on submit and no result on cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Security.Cryptography;
using Material.Icons;
using ZenraTix.Models;
using ZenraTix.Models.Api;
using ZenraTix.Models.Data;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Chat
{
    //移除应用弹出的窗口模型
    internal partial class RemoveGroupChatViewModel : ViewModelBase
    {
        //弹窗窗口对象
        private RemoveGroupChatWindow _currWin;

        

        //构造函数
        public RemoveGroupChatViewModel(RemoveGroupChatWindow currWin)
        {
            // Kept so the commands can close the dialog themselves.
            this._currWin = currWin;
        }

        //提交事件  
        [RelayCommand]
        private void SubmitEvent()
        {

            
            // True becomes the result the caller gets from an awaited ShowDialog call.
            this._currWin.Close(true);
        }

        //取消事件
        [RelayCommand]
        private void CancelEvent()
        {
            // Closing with no result makes an awaited typed ShowDialog return its default, such as
            // false for bool.
            this._currWin.Close();
        }

    }

}

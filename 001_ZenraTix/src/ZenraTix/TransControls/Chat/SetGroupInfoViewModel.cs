/*
 * Backs a dialog for editing one chat-set group. On construction it fetches the group's index,
 * title and detail through a lazily created helper when the id is positive, and exposes them as
 * observable properties. Submit parses the edited fields and saves them through the same helper.
 * On success it pushes the new index and title to the main view model, then shows a dialog whose
 * button closes the window. On failure it shows the returned message and keeps the window open,
 * while Cancel just closes it.
 */
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Security.Cryptography;
using ZenraTix.Models;
using ZenraTix.Models.Api;
using ZenraTix.Models.ChatSet;
using ZenraTix.Models.Data;
using ZenraTix.Models.Trans;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Chat
{
    //群分组设置的窗口模型
    internal partial class SetGroupInfoViewModel : ViewModelBase
    {
        //弹窗窗口对象
        private SetGroupInfoWindow _currWin;

        //提示的对话框管理器
        public ISukiDialogManager DialogManager { get; } = new SukiDialogManager();


        [ObservableProperty]
        private string _currGroupId = string.Empty;

        [ObservableProperty]
        private string _currGroupName = string.Empty;

        //分组序列号
        [ObservableProperty]
        private string _groupIndexNo = "01";

        //分组标题
        [ObservableProperty]
        private string _groupTitle = string.Empty;

        //分组描述
        [ObservableProperty]
        private string _groupDetail = string.Empty;

        /// <summary>
        /// Both helpers are created on first use by the getter methods below, so read them through
        /// those getters, not directly.
        /// </summary>
        private LangListHelper _langListHelper;
        private ChatSetHelper _chatSetHelper;

        private MainWindowViewModel _mainVm;

        //构造函数
        public SetGroupInfoViewModel(SetGroupInfoWindow currWin, string groupId, string groupName, MainWindowViewModel vm)
        {
            this._currWin = currWin;
            this._mainVm = vm;
            this.CurrGroupId = groupId;
            this.CurrGroupName = groupName;
           
            
            this.loadData();
        }

        private LangListHelper getLangListHelper()
        {
            this._langListHelper ??= new LangListHelper();
            return this._langListHelper;
        }

        private ChatSetHelper getChatSetHelper()
        {
            this._chatSetHelper ??= new ChatSetHelper();
            return this._chatSetHelper;
        }

        private void loadData()
        {
            // long.Parse throws on an empty or non-numeric id, so the constructor fails for such
            // input; an id of zero or below skips the fetch and keeps defaults such as index 01.
            long groupId = long.Parse(this.CurrGroupId);
            if(groupId > 0)
            {
                Models.Api.ChatSet.ChatSetGroupInfoResponse result = this.getChatSetHelper().getGroupInfo(groupId);
                if(result.success)
                {
                    // D2 pads to at least two digits, so an index of 3 shows as 03 and 12 stays
                    // 12.
                    this.GroupIndexNo = result.chatsetgroup_inx.ToString("D2");
                    this.GroupTitle = result.chatsetgroup_title;
                    this.GroupDetail = result.chatsetgroup_detail;
                }
            }
        }

        //提交事件  
        [RelayCommand]
        private void SubmitEvent()
        {

            Models.Api.ChatSet.ChatSetGroupSaveInfo groupinfo = new Models.Api.ChatSet.ChatSetGroupSaveInfo();            
            groupinfo.chatsetgroup_id = long.Parse(this.CurrGroupId);
            // int.Parse turns the padded text back into a number, so 03 becomes 3; non-numeric
            // text throws here before anything is saved.
            groupinfo.chatsetgroup_inx = int.Parse(this.GroupIndexNo);
            groupinfo.chatsetgroup_title = this.GroupTitle;
            groupinfo.chatsetgroup_detail = this.GroupDetail;

            Models.Api.ChatSet.ChatSetGroupSaveResponse result = this.getChatSetHelper().saveChatsetGroupInfo(groupinfo);
            if (result.success)
            {
          
                // The main window is updated only after a successful save, using the same parsed
                // index that was sent in the save request.
                this._mainVm.setLeftGroupName(int.Parse(this.GroupIndexNo), this.GroupTitle);

                this.DialogManager.CreateDialog()
                     .WithTitle("提示")
                     .WithContent($"分组修改完成。")
                     .WithActionButton("确定 ", _ =>
                     {
                        
                        // The window closes only when this confirm button is pressed, not as soon
                        // as the save succeeds.
                        this._currWin.Close();

                     }, true, "Flat")
                     .TryShow();
            }
            else
            {
                this.DialogManager.CreateDialog()
                     .WithTitle("提示")
                     .WithContent($"分组信息设置失败,请重试！"+result.message)
                     .WithActionButton("确定 ", _ =>
                     {
                     }, true, "Flat")
                     .TryShow();
            }

            
        }

        //取消事件
        [RelayCommand]
        private void CancelEvent()
        {
            // Closing without submitting discards any edited values, since nothing is saved on
            // this path.
            this._currWin.Close();
        }

    }

}

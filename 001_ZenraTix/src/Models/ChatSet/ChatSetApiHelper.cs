/*
 * Wraps the ChatSetApi calls for chat sets and their groups, filling every request with the uid
 * from the active current user. Each public method except getChatTypeOptions builds a request
 * object, reads curruser_uid through getCurrUser().getActiveCurrUser(), awaits the matching
 * ChatSetApi method and passes its response back. Both collaborators are created when the field is
 * initialized and are created again by their getters if they become null. getDefaultTitle,
 * getGroupDefaultInfo, saveChatsetGroupInfo, getGroupInfo, getGroupAllInfo and getChatsetGroupList
 * catch exceptions, log them through QiLog.error and return a failure value, while the other API
 * methods let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZenraTix.Models.Api;
using ZenraTix.Models.Data;
using ZenraTix.Models.Api.ChatSet;

namespace ZenraTix.Models.ChatSet
{
    internal class ChatSetApiHelper
    {
        /// <summary>
        /// Shared source of the user uid for every request; getCurrUser recreates it if it has been
        /// set to null.
        /// </summary>
        private Curruser _currUser = new Curruser();
        private ChatSetApi _api = new ChatSetApi();

        public ChatSetApiHelper()
        {

        }

        /// <summary>
        /// Returns the cached instance. Callers dereference getActiveCurrUser() directly, so a null
        /// active user throws NullReferenceException, which is caught only in the methods that have
        /// a try block.
        /// </summary>
        private Curruser getCurrUser()
        {
            if(_currUser == null)
            {
                _currUser = new Curruser();
            }
            return _currUser;
        }

        /// <summary>
        /// Same lazy pattern as getCurrUser: the null-coalescing assignment creates and stores a
        /// new ChatSetApi only when the field is null.
        /// </summary>
        private ChatSetApi getChatSetApi()
        {
            return _api ?? (_api = new ChatSetApi());
        }

        /// <summary>
        /// Changes the caller's saveInfo object in place before sending it, so the caller sees any
        /// uid filled in here after the call.
        /// </summary>
        public async Task<ChatSetSaveResponse> saveChatSetInfo(ChatSetObj saveInfo)
        {
            ChatSetSaveRequest reqArg = new ChatSetSaveRequest();
            string currUserId = getCurrUser().getActiveCurrUser().curruser_uid;
            reqArg.userid = currUserId;
            // A null or empty chatset_uid is replaced with the current user's uid, and any
            // existing value is left as it is. A null saveInfo throws here before any request is
            // sent.
            if (string.IsNullOrEmpty(saveInfo.chatset_uid))
            {
                saveInfo.chatset_uid = currUserId;
            }
            reqArg.saveinfo = saveInfo;
            return await getChatSetApi().saveChatSetInfo(reqArg);
        }

        /// <summary>
        /// No try block, so network or serialization exceptions from ChatSetApi reach the caller.
        /// </summary>
        public async Task<ChatSetListResponse> getChatsetList()
        {
            ChatSetListRequest reqArg = new ChatSetListRequest();
            reqArg.userid = getCurrUser().getActiveCurrUser().curruser_uid;
            return await getChatSetApi().getChatsetList(reqArg);
        }

        /*
         * 取得聊天室的選單列表
         */
        public async Task<ChatSetNavListResponse> getChatsetNavList()
        {
            ChatSetListRequest reqArg = new ChatSetListRequest();
            reqArg.userid = getCurrUser().getActiveCurrUser().curruser_uid;
            return await getChatSetApi().getChatsetNavList(reqArg);
        }
        public async Task<ChatSetInfoResponse> getChatSetInfo(string chatsetId)
        {
            // The variable is named saveInfo, but it holds a lookup request made of the user id
            // and the chat set id.
            ChatSetInfoRequest saveInfo = new ChatSetInfoRequest();
            saveInfo.userid = getCurrUser().getActiveCurrUser().curruser_uid;
            saveInfo.chatsetid = chatsetId;
            return await getChatSetApi().getChatsetInfo(saveInfo);
        }

        public async Task<BoolResponse> delChatSetInfo(string chatsetId)
        {
            ChatSetDelRequest reqArg = new ChatSetDelRequest();
            reqArg.userid = getCurrUser().getActiveCurrUser().curruser_uid;
            reqArg.chatsetid = chatsetId;
            return await getChatSetApi().delChatsetInfo(reqArg);
        }

        /*
         * 取得聊天室工具下拉選單值
         */
        public List<ComboOption> getChatTypeOptions() {
            // Builds a new list on each call. The first entry has an empty Value, so an unchanged
            // selection can be told apart by checking for "". The other seven entries pair the
            // stored key (Value) with the shown label (Text), and they appear in the order they
            // are added.
            List<ComboOption> typeStores = new List<ComboOption>();
            ComboOption initOption = new ComboOption();
            initOption.Value = "";
            initOption.Text = "选择聊天工具";
            typeStores.Add(initOption);
            ComboOption telegramK = new ComboOption();
            telegramK.Value = "telegram_k";
            telegramK.Text = "Telegram(WebK)";
            typeStores.Add(telegramK);
            ComboOption whatsapp = new ComboOption();
            whatsapp.Value = "whatsapp";
            whatsapp.Text = "WhatsApp";
            typeStores.Add(whatsapp);
            ComboOption line = new ComboOption();
            line.Value = "line";
            line.Text = "LINE";
            typeStores.Add(line);
            ComboOption facebook = new ComboOption();
            facebook.Value = "facebook";
            facebook.Text = "Facebook";
            typeStores.Add(facebook);
            ComboOption messenger = new ComboOption();
            messenger.Value = "messenger";
            messenger.Text = "Messenger";
            typeStores.Add(messenger);
            ComboOption twitter = new ComboOption();
            twitter.Value = "twitter";
            twitter.Text = "Twitter/X";
            typeStores.Add(twitter);
            ComboOption instagram = new ComboOption();
            instagram.Value = "instagram";
            instagram.Text = "Instagram";
            typeStores.Add(instagram);
            return typeStores;
        }

        /*
         * 詢問預設標題
         */
        public async Task<string> getDefaultTitle(string chatsetType)
        {
            // Returns the server title only when success is true. A reported failure and a thrown
            // exception both give "", so the caller cannot tell them apart.
            try
            {
                ChatSetNewTitleRequest reqArg = new ChatSetNewTitleRequest();
                reqArg.userid = getCurrUser().getActiveCurrUser().curruser_uid;
                reqArg.chatset_type = chatsetType;
                ChatSetNewTitleResponse respServer = await getChatSetApi().getChatSetNewTitle(reqArg);
                // If the API returns null, respServer.success throws, and the catch below turns
                // that into "" as well.
                if (respServer.success)
                {
                    return respServer.title;
                } else
                {
                    return "";
                }
            } catch(Exception ex)
            {
                    QiLog.error(ex, "Get title error!");
                return "";
            }
        }

        /// <summary>
        /// On an exception it returns a new response with success false instead of throwing, so
        /// callers only need to check success.
        /// </summary>
        public async Task<ChatSetGroupNewInfoResponse> getGroupDefaultInfo()
        {
            try
            {
                ChatSetGroupNewInfoRequest reqArg = new ChatSetGroupNewInfoRequest();
                reqArg.userid = getCurrUser().getActiveCurrUser().curruser_uid;
                return await getChatSetApi().getChatSetGroupNewInfo(reqArg);
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "Get title error!");
                return new ChatSetGroupNewInfoResponse() { success = false, message = "Request default information error!" };
            }
        }

        /*
         * 儲存分類資訊
         */
        public async Task<ChatSetGroupSaveResponse> saveChatsetGroupInfo(string groupTitle, int groupInx, string groupId = "")
        {
            // groupId defaults to "", and that value is sent unchanged as chatsetgroup_id. The
            // group's owner uid is set to the current user, just like userid.
            try
            {
                ChatSetGroupInfoRequest reqArg = new ChatSetGroupInfoRequest();
                string currUserId = getCurrUser().getActiveCurrUser().curruser_uid;
                reqArg.userid = currUserId;
                // This relies on ChatSetGroupInfoRequest having a non-null saveinfo after
                // construction. If it is null, the NullReferenceException is caught and returned
                // as a failure response.
                reqArg.saveinfo.chatsetgroup_id = groupId;
                reqArg.saveinfo.chatsetgroup_title = groupTitle;
                reqArg.saveinfo.chatsetgroup_uid = currUserId;
                reqArg.saveinfo.chatsetgroup_inx = groupInx;    
                return await getChatSetApi().saveChatSetGroupInfo(reqArg);
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "Get default group info error!");
                return new ChatSetGroupSaveResponse() { success = false, message = "Request default information error!" };
            }
        }

        /*
        * 取得聊天室分類資訊
        */
        public async Task<ChatSetGroupInfoResponse> getGroupInfo(string groupId)
        {
            // This builds the same request type as getGroupAllInfo, but it calls
            // getChatSetGroupInfo and returns a ChatSetGroupInfoResponse.
            try
            {
                GetChatSetGroupInfoRequest reqArg = new GetChatSetGroupInfoRequest();
                reqArg.userid = getCurrUser().getActiveCurrUser().curruser_uid;
                reqArg.groupid = groupId;
                return await getChatSetApi().getChatSetGroupInfo(reqArg);
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "Get group info error!");
                return new ChatSetGroupInfoResponse() { success = false, message = "Request information error!" };
            }
        }

        /*
         * 取得聊天室分類資訊
         */
        public async Task<ChatSetGroupAllInfoResponse> getGroupAllInfo(string groupId)
        {
            // This builds the same request as getGroupInfo, but it sends it to
            // getChatSetGroupAllInfo. Failures are returned as a response with success false.
            try
            {
                GetChatSetGroupInfoRequest reqArg = new GetChatSetGroupInfoRequest();
                reqArg.userid = getCurrUser().getActiveCurrUser().curruser_uid;
                reqArg.groupid = groupId;
                return await getChatSetApi().getChatSetGroupAllInfo(reqArg);
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "Get group info error!");
                return new ChatSetGroupAllInfoResponse() { success = false, message = "Request information error!" };
            }
        }

        /*
         * 取得聊天室分類列表
         */
        public async Task<ChatSetGroupListResponse> getChatsetGroupList()
        {
            // Lists the groups of the current user only, since userid is the only field set.
            // Exceptions become a response with success false.
            try
            {
                ChatSetGroupListRequest reqArg = new ChatSetGroupListRequest();
                string currUserId = getCurrUser().getActiveCurrUser().curruser_uid;
                reqArg.userid = currUserId;
                return await getChatSetApi().getChatSetGroupList(reqArg);
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "Get group list error!");
                return new ChatSetGroupListResponse() { success = false, message = "Get group list error!" };
            }
        }
        /*
         * 刪除歸納分類
         */
        public async Task<BoolResponse> delChatSetGroupInfo(string groupId)
        {
            // Unlike the other group methods, this one has no try block, so exceptions from the
            // user lookup or the API are thrown to the caller.
            DelChatSetGroupInfoRequest reqArg = new DelChatSetGroupInfoRequest();
            reqArg.userid = getCurrUser().getActiveCurrUser().curruser_uid;
            reqArg.groupid = groupId;
            return await getChatSetApi().delChatsetGroupInfo(reqArg);
        }

        /// <summary>
        /// Asks for the combo store used to move the given chat set to another group. No exception
        /// handling is done here.
        /// </summary>
        public async Task<Api.ChatSet.ChatSetGroupComboStoreResponse> getChatSetChgGroupStore(string chatsetId)
        {
            GetChatsetChgGroupComboxStoreRequest reqArg = new GetChatsetChgGroupComboxStoreRequest();
            reqArg.userid = getCurrUser().getActiveCurrUser().curruser_uid;
            reqArg.chatsetid = chatsetId;
            return await getChatSetApi().getChatsetGroupChgStore(reqArg);
        }

        /*
       * 儲存表單資料
       */
        public async Task<BoolResponse> saveChatSetChgGroupInfo(string chatsetId, string groupId)
        {
            // This calls ChatSetApi.saveChatsetGroupInfo with a SaveChatsetChgGroupRequest, which
            // is a different method from saveChatSetGroupInfo used in saveChatsetGroupInfo above.
            // The casing of the names is the only way to tell them apart.
            SaveChatsetChgGroupRequest reqArg = new SaveChatsetChgGroupRequest();
            reqArg.userid = getCurrUser().getActiveCurrUser().curruser_uid;
            reqArg.chatsetid = chatsetId;
            reqArg.newgroupid = groupId;
            return await getChatSetApi().saveChatsetGroupInfo(reqArg);
        }
    }
}

/*
 * Client for the chat-set and chat-set-group web API. Each public method serializes its request
 * object to JSON, posts it through one lazily created RestApi, and deserializes the reply into the
 * matching response type. Endpoint URLs are set when the object is built by joining a base URL to
 * a relative path. In effect the base is always the URL from CurrLine: the initializers use the
 * built-in default, and the constructor replaces them whenever the two differ. No method passes an
 * exception to the caller: an empty reply or any exception becomes a response with a failure flag
 * and a message. The methods share no state beyond the URLs and the RestApi, so they can be called
 * in any order.
 */
using Newtonsoft.Json;

namespace ZenraTix.Models.Api.ChatSet
{
    /// <summary>
    /// Holds per-instance URLs and one RestApi; each new ChatSetApi reads the base URL from
    /// CurrLine again.
    /// </summary>
    internal class ChatSetApi
    {
        /// <summary>
        /// Created on first use by getRestApi and then shared by every call on this instance.
        /// </summary>
        private RestApi? _api;
        /// <summary>
        /// These initializers read the static default declared below. Static fields are initialized
        /// before any instance initializer runs, so their order in the file does not matter.
        /// </summary>
        private string _saveChatSetUrl = _apiWebUrl + "clientchatset/save";
        private string _listChatSetUrl = _apiWebUrl + "clientchatset/list";
        private string _navListChatSetUrl = _apiWebUrl + "clientchatset/navlist";
        private string _infoChatSetUrl = _apiWebUrl + "clientchatset/info";
        private string _delChatSetUrl = _apiWebUrl + "clientchatset/del";
        private string _getNewTitleUrl = _apiWebUrl + "clientchatset/getnewtitle";
        private string _getNewGroupInfoUrl = _apiWebUrl + "clientchatset/getnewgroupinfo";
        private string _saveGroupInfoUrl = _apiWebUrl + "clientchatset/savegroupinfo";
        private string _getGroupListUrl = _apiWebUrl + "clientchatset/getgrouplist";
        private string _getGroupInfoUrl = _apiWebUrl + "clientchatset/getgroupinfo";
        private string _getGroupAllInfoUrl = _apiWebUrl + "clientchatset/getgroupallinfo";
        private string _delGroupInfoUrl = _apiWebUrl + "clientchatset/delgroup";
        private string _getGroupChgStoreUrl = _apiWebUrl + "clientchatset/getchggroupstore";
        private string _saveGroupChgUrl = _apiWebUrl + "clientchatset/savechggroup";
        private string _countChatSetUrl = _apiWebUrl + "clientchatset/count";

        /// <summary>
        /// The default base must end with '/' because each path is appended directly, with no
        /// separator.
        /// </summary>
        private static string _apiWebUrl = "https://tsapi.example/";
        public ChatSetApi() 
        {
            var line = new CurrLine();

            // This base is also joined directly to paths such as clientchatset/save, so it needs a
            // trailing slash; without one, the host would run straight into the path segment.
            var curApiUrl = line.getWebApiUrl();
            // When CurrLine's URL equals the default, the initializer values already match what
            // this block would compute, so skipping the block changes nothing. Any new endpoint
            // field needs a line here as well, or it keeps pointing at the default base.
            if (curApiUrl != _apiWebUrl)
            {
                _saveChatSetUrl = curApiUrl + "clientchatset/save";
                _listChatSetUrl = curApiUrl + "clientchatset/list";
                _navListChatSetUrl = curApiUrl + "clientchatset/navlist";
                _infoChatSetUrl = curApiUrl + "clientchatset/info";
                _delChatSetUrl = curApiUrl + "clientchatset/del";

                _getNewTitleUrl = curApiUrl + "clientchatset/getnewtitle";
                _getNewGroupInfoUrl = curApiUrl + "clientchatset/getnewgroupinfo";
                _saveGroupInfoUrl = curApiUrl + "clientchatset/savegroupinfo";
                _getGroupListUrl = curApiUrl + "clientchatset/getgrouplist";
                _getGroupInfoUrl = curApiUrl + "clientchatset/getgroupinfo";
                _getGroupAllInfoUrl = curApiUrl + "clientchatset/getgroupallinfo";
                _delGroupInfoUrl = curApiUrl + "clientchatset/delgroup";
                _getGroupChgStoreUrl = curApiUrl + "clientchatset/getchggroupstore";
                _saveGroupChgUrl = curApiUrl + "clientchatset/savechggroup";
                _countChatSetUrl = curApiUrl + "clientchatset/count";
            }
        }

        /// <summary>
        /// Creates the RestApi on the first call and returns that same instance afterwards, so all
        /// requests from one ChatSetApi share it.
        /// </summary>
        private RestApi getRestApi()
        {
            if (_api == null)
            {
                _api = new RestApi();
            }

            return _api;
        }

        /// <summary>
        /// The methods below follow one pattern. Serialize the request, POST it to this method's
        /// URL, and deserialize a non-empty reply. An empty or null reply yields a new response
        /// with success false and a fixed message. Any exception, in serialization, the HTTP call
        /// or parsing, is swallowed and yields success false with a different fixed message.
        /// Callers therefore check success (or result) instead of catching exceptions.
        /// </summary>
        public async Task<ChatSetSaveResponse> saveChatSetInfo(ChatSetSaveRequest request)
        {
            try
            {
                // Newtonsoft uses the request's property names as written, so they must match the
                // server's JSON keys.
                string jsonString = JsonConvert.SerializeObject(request);
                // Every method in this class passes the same flag and verb; only the URL and the
                // types differ.
                string resString = await this.getRestApi().getWebApiResponse(this._saveChatSetUrl, jsonString, true, "POST");

                var response = new ChatSetSaveResponse();
                // IsNullOrEmpty covers both a null result and a zero-length body; whitespace-only
                // text still goes to the parser.
                if (!string.IsNullOrEmpty(resString))
                {
                    response = JsonConvert.DeserializeObject<ChatSetSaveResponse>(resString);
                }
                else
                {
                    response.success = false;
                    response.message = "请求异常!";
                }
                return response;
            }
            catch
            {
                var response = new ChatSetSaveResponse();
                response.success = false;
                response.message = "意外错误，请重试!";
                return response;
            }
        }

        /// <summary>
        /// On failure the list is empty, because the failure path always builds a fresh
        /// ChatSetListResponse.
        /// </summary>
        public async Task<ChatSetListResponse> getChatsetList(ChatSetListRequest request)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(request);
                string resString = await this.getRestApi().getWebApiResponse(this._listChatSetUrl, jsonString, true, "POST");

                var response = new ChatSetListResponse();
                if (!string.IsNullOrEmpty(resString))
                {
                    response = JsonConvert.DeserializeObject<ChatSetListResponse>(resString);
                }
                else
                {
                    response.success = false;
                    response.message = "请求异常!";
                }
                return response;
            }
            catch
            {
                var response = new ChatSetListResponse();
                response.success = false;
                response.message = "意外错误，请重试!";
                return response;
            }
        }

        /// <summary>
        /// Takes the same request as getChatsetList, but posts it to the navlist endpoint and
        /// returns full ChatSetObj entries.
        /// </summary>
        public async Task<ChatSetNavListResponse> getChatsetNavList(ChatSetListRequest request)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(request);
                string resString = await this.getRestApi().getWebApiResponse(this._navListChatSetUrl, jsonString, true, "POST");

                var response = new ChatSetNavListResponse();
                if (!string.IsNullOrEmpty(resString))
                {
                    response = JsonConvert.DeserializeObject<ChatSetNavListResponse>(resString);
                }
                else
                {
                    response.success = false;
                    response.message = "请求异常!";
                }
                return response;
            }
            catch
            {
                var response = new ChatSetNavListResponse();
                response.success = false;
                response.message = "意外错误，请重试!";
                return response;
            }
        }

        /// <summary>
        /// On failure the returned info is an empty ChatSetObj rather than null, because the
        /// failure path builds a new response.
        /// </summary>
        public async Task<ChatSetInfoResponse> getChatsetInfo(ChatSetInfoRequest request)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(request);
                string resString = await getRestApi().getWebApiResponse(_infoChatSetUrl, jsonString, true, "POST");

                var response = new ChatSetInfoResponse();
                if (!string.IsNullOrEmpty(resString))
                {
                    response = JsonConvert.DeserializeObject<ChatSetInfoResponse>(resString);
                }
                else
                {
                    response.success = false;
                    response.message = "请求异常!";
                }
                return response;
            }
            catch
            {
                var response = new ChatSetInfoResponse();
                response.success = false;
                response.message = "意外错误，请重试!";
                return response;
            }
        }


        /// <summary>
        /// Returns the shared BoolResponse type, so read the outcome from result rather than
        /// success.
        /// </summary>
        public async Task<BoolResponse> delChatsetInfo(ChatSetDelRequest request)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(request);
                string resString = await this.getRestApi().getWebApiResponse(this._delChatSetUrl, jsonString, true, "POST");

                var response = new BoolResponse();
                if (!string.IsNullOrEmpty(resString))
                {
                    response = JsonConvert.DeserializeObject<BoolResponse>(resString);
                }
                else
                {
                    // The empty-reply path sets only result and message; code and type keep
                    // whatever BoolResponse's constructor gives them.
                    response.result = false;
                    response.message = "请求异常!";
                }
                return response;
            }
            catch
            {
                var response = new BoolResponse();
                // Code and type are filled only on this exception path, so callers that inspect
                // them see different values here than after an empty reply.
                response.code = 200;
                response.result = false;
                response.message = "意外错误，请重试!";
                response.type = "error";
                return response;
            }
        }

        /// <summary>
        /// Sends the user and chatset_type; the server's suggested title comes back in title, which
        /// is empty on failure.
        /// </summary>
        public async Task<ChatSetNewTitleResponse> getChatSetNewTitle(ChatSetNewTitleRequest request)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(request);
                string resString = await this.getRestApi().getWebApiResponse(this._getNewTitleUrl, jsonString, true, "POST");

                var response = new ChatSetNewTitleResponse();
                if (!string.IsNullOrEmpty(resString))
                {
                    response = JsonConvert.DeserializeObject<ChatSetNewTitleResponse>(resString);
                }
                else
                {
                    response.success = false;
                    response.message = "请求异常!";
                }
                return response;
            }
            catch
            {
                var response = new ChatSetNewTitleResponse();
                response.success = false;
                response.message = "意外错误，请重试!";
                return response;
            }
        }

        /// <summary>
        /// Returns newtitle and newindex from the server; on failure newindex is 0 and newtitle is
        /// empty.
        /// </summary>
        public async Task<ChatSetGroupNewInfoResponse> getChatSetGroupNewInfo(ChatSetGroupNewInfoRequest request)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(request);
                string resString = await this.getRestApi().getWebApiResponse(this._getNewGroupInfoUrl, jsonString, true, "POST");

                var response = new ChatSetGroupNewInfoResponse();
                if (!string.IsNullOrEmpty(resString))
                {
                    response = JsonConvert.DeserializeObject<ChatSetGroupNewInfoResponse>(resString);
                }
                else
                {
                    response.success = false;
                    response.message = "请求异常!";
                }
                return response;
            }
            catch
            {
                var response = new ChatSetGroupNewInfoResponse();
                response.success = false;
                response.message = "意外错误，请重试!";
                return response;
            }
        }

        /// <summary>
        /// Posts the whole group object as saveinfo; groupid is empty when ChatSetApi builds the
        /// failure response itself.
        /// </summary>
        public async Task<ChatSetGroupSaveResponse> saveChatSetGroupInfo(ChatSetGroupInfoRequest request)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(request);
                string resString = await this.getRestApi().getWebApiResponse(this._saveGroupInfoUrl, jsonString, true, "POST");

                var response = new ChatSetGroupSaveResponse();
                if (!string.IsNullOrEmpty(resString))
                {
                    response = JsonConvert.DeserializeObject<ChatSetGroupSaveResponse>(resString);
                }
                else
                {
                    response.success = false;
                    response.message = "请求异常!";
                }
                return response;
            }
            catch
            {
                var response = new ChatSetGroupSaveResponse();
                response.success = false;
                response.message = "意外错误，请重试!";
                return response;
            }
        }

        /// <summary>
        /// getChatSetGroupInfo and getChatSetGroupAllInfo post the same request type. The AllInfo
        /// variant also returns the group's chat sets in chatsetitems.
        /// </summary>
        public async Task<ChatSetGroupInfoResponse> getChatSetGroupInfo(GetChatSetGroupInfoRequest request)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(request);
                string resString = await this.getRestApi().getWebApiResponse(this._getGroupInfoUrl, jsonString, true, "POST");

                var response = new ChatSetGroupInfoResponse();
                if (!string.IsNullOrEmpty(resString))
                {
                    response = JsonConvert.DeserializeObject<ChatSetGroupInfoResponse>(resString);
                }
                else
                {
                    response.success = false;
                    response.message = "请求异常!";
                }
                return response;
            }
            catch
            {
                var response = new ChatSetGroupInfoResponse();
                response.success = false;
                response.message = "意外错误，请重试!";
                return response;
            }
        }
        /// <summary>
        /// On failure chatsetitems is an empty list, so callers can iterate it without a null
        /// check.
        /// </summary>
        public async Task<ChatSetGroupAllInfoResponse> getChatSetGroupAllInfo(GetChatSetGroupInfoRequest request)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(request);
                string resString = await getRestApi().getWebApiResponse(_getGroupAllInfoUrl, jsonString, true, "POST");

                var response = new ChatSetGroupAllInfoResponse();
                if (!string.IsNullOrEmpty(resString))
                {
                    response = JsonConvert.DeserializeObject<ChatSetGroupAllInfoResponse>(resString);
                }
                else
                {
                    response.success = false;
                    response.message = "请求异常!";
                }
                return response;
            }
            catch
            {
                var response = new ChatSetGroupAllInfoResponse();
                response.success = false;
                response.message = "意外错误，请重试!";
                return response;
            }
        }

        /// <summary>
        /// Each group item can carry its chat sets in chatsetitems; on failure items is an empty
        /// list.
        /// </summary>
        public async Task<ChatSetGroupListResponse> getChatSetGroupList(ChatSetGroupListRequest request)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(request);
                string resString = await this.getRestApi().getWebApiResponse(_getGroupListUrl, jsonString, true, "POST");

                var response = new ChatSetGroupListResponse();
                if (!string.IsNullOrEmpty(resString))
                {
                    response = JsonConvert.DeserializeObject<ChatSetGroupListResponse>(resString);
                }
                else
                {
                    response.success = false;
                    response.message = "请求异常!";
                }
                return response;
            }
            catch
            {
                var response = new ChatSetGroupListResponse();
                response.success = false;
                response.message = "意外错误，请重试!";
                return response;
            }
        }

        /// <summary>
        /// Sends groupid as given. The request type defaults it to an empty string, so an unset id
        /// is posted as empty text rather than left out.
        /// </summary>
        public async Task<BoolResponse> delChatsetGroupInfo(DelChatSetGroupInfoRequest request)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(request);
                string resString = await this.getRestApi().getWebApiResponse(this._delGroupInfoUrl, jsonString, true, "POST");

                var response = new BoolResponse();
                if (!string.IsNullOrEmpty(resString))
                {
                    response = JsonConvert.DeserializeObject<BoolResponse>(resString);
                }
                else
                {
                    response.result = false;
                    response.message = "请求异常!";
                }
                return response;
            }
            catch
            {
                var response = new BoolResponse();
                response.code = 200;
                response.result = false;
                response.message = "意外错误，请重试!";
                response.type = "error";
                return response;
            }
        }

        /// <summary>
        /// Returns value/text pairs in groupstore for the given chatsetid; the list is empty on
        /// failure.
        /// </summary>
        public async Task<ChatSetGroupComboStoreResponse> getChatsetGroupChgStore(GetChatsetChgGroupComboxStoreRequest request)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(request);
                string resString = await this.getRestApi().getWebApiResponse(this._getGroupChgStoreUrl, jsonString, true, "POST");

                var response = new ChatSetGroupComboStoreResponse();
                if (!string.IsNullOrEmpty(resString))
                {
                    response = JsonConvert.DeserializeObject<ChatSetGroupComboStoreResponse>(resString);
                }
                else
                {
                    response.success = false;
                    response.message = "请求异常!";
                }
                return response;
            }
            catch
            {
                var response = new ChatSetGroupComboStoreResponse();
                response.success = false;
                response.message = "意外错误，请重试!";
                return response;
            }
        }

        /// <summary>
        /// Although its name is close to saveChatSetGroupInfo, this method posts chatsetid and
        /// newgroupid to the savechggroup endpoint and returns a BoolResponse.
        /// </summary>
        public async Task<BoolResponse> saveChatsetGroupInfo(SaveChatsetChgGroupRequest request)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(request);
                string resString = await this.getRestApi().getWebApiResponse(this._saveGroupChgUrl, jsonString, true, "POST");

                var response = new BoolResponse();
                if (!string.IsNullOrEmpty(resString))
                {
                    response = JsonConvert.DeserializeObject<BoolResponse>(resString);
                }
                else
                {
                    response.result = false;
                    response.message = "请求异常!";
                }
                return response;
            }
            catch
            {
                var response = new BoolResponse();
                response.code = 200;
                response.result = false;
                response.message = "意外错误，请重试!";
                response.type = "error";
                return response;
            }
        }

        /// <summary>
        /// Differs from the other methods in three ways. The reply is parsed without an empty
        /// check, failures are logged through QiLog, and the failure messages are in English.
        /// </summary>
        public async Task<BoolResponse> countChatSet(CountChatsetRequest request)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(request);
                string resString = await this.getRestApi().getWebApiResponse(this._countChatSetUrl, jsonString, true, "POST");

                // A null resString makes DeserializeObject throw, which lands in the catch below.
                // An empty body or a literal null body yields null, which the next check handles.
                var response = JsonConvert.DeserializeObject<BoolResponse>(resString);
                if (response == null)
                {
                    response = new BoolResponse();
                    response.result = false;
                    response.message = "Empty statistics response.";
                }

                return response;
            }
            catch (Exception ex)
            {
                // The exception is logged before it becomes a failure response, so the cause is
                // kept even though the caller only sees result false.
                QiLog.error(ex, "count error!");
                var response = new BoolResponse();
                response.result = false;
                response.message = "Statistics request failed.";
                return response;
            }
        }

    }
}

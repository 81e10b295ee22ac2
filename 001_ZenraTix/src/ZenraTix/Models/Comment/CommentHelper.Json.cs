using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ZenraTix.Models.ChatSet;
using ZenraTix.Models.Data.Context;

namespace ZenraTix.Models.Comment
{
    partial class CommentHelper
    {
        //根据客户标识获取备注信息，无数据时返回新的备注对象
        public CommentInfo getCommentInfo(string userId, string userCode, Int64 chatsetId)
        {
            using (CommentContext ctxt = new CommentContext())
            {
                var commentId = ctxt.tbl_comment.AsNoTracking()
                    .Where(t => t.comment_uid == userId && t.comment_chatset == chatsetId && t.comment_usercode.ToLower() == userCode.ToLower())
                    .Select(t => t.comment_id)
                    .FirstOrDefault();
                if (commentId > 0)
                {
                    return getCommentInfo(userId, commentId);
                }
                return new CommentInfo
                {
                    uid = userId,
                    chatset = chatsetId,
                    chatsetname = new ChatSetHelper().getChatSetTitle(chatsetId),
                    usercode = userCode
                };
            }
        }

        //获取备注信息json(供聊天页面显示备注角标)
        public string getCommentJson(string userId, string userCode, Int64 chatsetId)
        {
            var info = getCommentInfo(userId, userCode, chatsetId);
            return buildCommentJson(info, info.id > 0);
        }

        //备注信息转为聊天页面显示用的json
        private string buildCommentJson(CommentInfo info, bool success)
        {
            var commentJson = new CommentJsonObj
            {
                success = success
            };
            if (commentJson.success)
            {
                commentJson.info.commentName = info.name;
                commentJson.info.commentStatus = getStatusText(info.status);
                if (!string.IsNullOrEmpty(info.tags))
                {
                    commentJson.info.tags = info.tags.Split(',').ToList();
                }
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(commentJson);
        }
    }
}

using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quaretia.Shared.Data;
using ZenraTix.Models.Data;
using ZenraTix.Models.Data.Context;
using ZenraTix.Models.Data.Entity;

namespace ZenraTix.Models.Trans
{
    /// <summary>
    /// 会话(页面)的翻译语言
    /// </summary>
    public class ChatPageLangInfo
    {
        //是否启用独立翻译
        public bool independentEnabled { get; set; }
        //实际使用的本方语言
        public string selflang { get; set; } = string.Empty;
        //实际使用的对方语言
        public string targetlang { get; set; } = string.Empty;
        //会话保存的本方语言
        public string draftSelfLang { get; set; } = string.Empty;
        //会话保存的对方语言
        public string draftTargetLang { get; set; } = string.Empty;
    }

    /// <summary>
    /// 会话(页面)语言设置数据操作(tbl_chatpage 及独立翻译偏好文件)
    /// </summary>
    internal class ChatPageHelper
    {
        private DbUtil? _dbUtil = null;
        private DbUtil getDbUtil()
        {
            _dbUtil ??= new DbUtil();
            return _dbUtil;
        }

        /// <summary>
        /// 获取会话语言，未启用独立翻译时使用应用默认语言
        /// </summary>
        public ChatPageLangInfo getPageLangInfo(string userId, string chatId, string pageId, string globalSelf, string globalTarget)
        {
            string? legacySelf = null;
            string? legacyTarget = null;
            IndependentTranslationPreference? preference = null;
            if (!string.IsNullOrWhiteSpace(userId) && !string.IsNullOrWhiteSpace(chatId) && !string.IsNullOrWhiteSpace(pageId))
            {
                using (ChatPageContext context = new ChatPageContext())
                {
                    ChatPageEntity? entity = context.tbl_chatpage.AsNoTracking()
                        .Where(t => t.chatpage_uid == userId && t.chatpage_chatid == chatId && t.chatpage_pageid == pageId)
                        .OrderByDescending(t => t.chatpage_updatetime)
                        .FirstOrDefault();
                    if (entity != null)
                    {
                        legacySelf = entity.chatpage_selflang;
                        legacyTarget = entity.chatpage_targetlang;
                    }
                }
                preference = IndependentTranslationPreferences.Read(QiUtil.getUserJsonDir(), userId, chatId, pageId);
            }
            var resolved = IndependentTranslationPreferences.Resolve(globalSelf ?? string.Empty, globalTarget ?? string.Empty, legacySelf, legacyTarget, preference);
            return new ChatPageLangInfo
            {
                independentEnabled = resolved.Enabled,
                selflang = resolved.SelfLanguage,
                targetlang = resolved.TargetLanguage,
                draftSelfLang = resolved.DraftSelfLanguage,
                draftTargetLang = resolved.DraftTargetLanguage
            };
        }

        /// <summary>
        /// 保存会话语言
        /// </summary>
        public bool savePageLangInfo(string userId, string chatId, string pageId, bool enabled, string selfLang, string targetLang)
        {
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(chatId) || string.IsNullOrWhiteSpace(pageId))
            {
                return false;
            }
            IndependentTranslationPreferences.Write(QiUtil.getUserJsonDir(), userId, chatId, pageId,
                new IndependentTranslationPreference(enabled, selfLang ?? string.Empty, targetLang ?? string.Empty));
            using (ChatPageContext context = new ChatPageContext())
            {
                var entities = context.tbl_chatpage
                    .Where(t => t.chatpage_uid == userId && t.chatpage_chatid == chatId && t.chatpage_pageid == pageId)
                    .ToList();
                if (!enabled)
                {
                    context.tbl_chatpage.RemoveRange(entities);
                }
                else if (entities.Count > 0)
                {
                    foreach (var entity in entities)
                    {
                        entity.chatpage_selflang = selfLang ?? string.Empty;
                        entity.chatpage_targetlang = targetLang ?? string.Empty;
                        entity.chatpage_updatetime = DateTime.Now;
                    }
                }
                else
                {
                    context.tbl_chatpage.Add(new ChatPageEntity
                    {
                        chatpage_id = getDbUtil().buildNewId(),
                        chatpage_uid = userId,
                        chatpage_chatid = chatId,
                        chatpage_pageid = pageId,
                        chatpage_selflang = selfLang ?? string.Empty,
                        chatpage_targetlang = targetLang ?? string.Empty,
                        chatpage_updatetime = DateTime.Now
                    });
                }
                context.SaveChanges();
            }
            return true;
        }
    }
}

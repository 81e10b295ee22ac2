/*
 * Stores one comma-separated tag string per account in the tag table, opening a fresh
 * CommentTagContext for each call. getTagList reads through getCommentTagValue, which creates a
 * default row on an account's first read, and splits the string into tags. saveCommentTagInfo
 * inserts or overwrites the same row. Errors are logged and reported as an empty string or false
 * instead of being thrown.
 */
namespace ZenraTix.Models.Comment;

using System;
using System.Collections.Generic;
using System.Linq;

using ZenraTix.Models.Data.Context;
using ZenraTix.Models.Data.Entity;

/// <summary>
/// 备注标签帮助类
/// </summary>
class CommentTagHelper {
        /// <summary>
        /// Default tag string written for an account that has no row yet; three entries separated
        /// by ASCII commas.
        /// </summary>
        private string _defTagValue = "新客,重要,潜在";

        public CommentTagHelper() {

        }

        /// <summary>
        /// 获取标签值，无数据时初始化默认标签
        /// </summary>
        /// <param name="userId">账号ID</param>
        public string getCommentTagValue(string userId) {
            try {
                string tagValue = string.Empty;
                // 连接数据库读取标签
                using (CommentTagContext context = new CommentTagContext()) {
                    // When no row matches userId, a row holding the default is inserted and saved,
                    // so later reads and saves find an existing row.
                    if (context.tbl_tag.Where(t => t.tag_uid == userId).Count() == 0) {
                        // 没有数据，初始化一条
                        CommentTagEntity tagInfo = new CommentTagEntity();
                        tagInfo.tag_uid = userId;
                        tagInfo.tag_value = _defTagValue;
                        context.Add(tagInfo);  // 注册插入
                        context.SaveChanges();
                        tagValue = _defTagValue;
                    } else {
                        // FirstOrDefault takes the first match if several rows share the uid; a
                        // null result leaves tagValue empty.
                        CommentTagEntity? tagInfo = context.tbl_tag.Where(t => t.tag_uid == userId).FirstOrDefault();
                        if (tagInfo != null) {
                            tagValue = tagInfo.tag_value;
                        }
                    }
                }
                return tagValue;
            } catch (Exception e) {
                QiLog.error(e, "getCommentTagValue error!");
                return string.Empty;
            }
        }

        /// <summary>
        /// 保存标签值
        /// </summary>
        /// <param name="userId">账号ID</param>
        /// <param name="tagValue">标签值列表</param>
        public bool saveCommentTagInfo(string userId, string tagValue) {
            try {
                bool result = false;
                using (CommentTagContext context = new CommentTagContext()) {
                    CommentTagEntity? commentTagEntity = context.tbl_tag.Where(t => t.tag_uid == userId).FirstOrDefault();
                    // The insert path leaves tag_updatetime as the entity's default, while the
                    // update path stamps DateTime.Now.
                    if (commentTagEntity == null) {
                        // 没有数据，初始化
                        CommentTagEntity tagInfo = new CommentTagEntity();
                        tagInfo.tag_uid = userId;
                        tagInfo.tag_value = tagValue;
                        context.Add(tagInfo);  // 注册插入
                        // result becomes true only when SaveChanges reports at least one affected
                        // row.
                        if (context.SaveChanges() > 0) {
                            result = true;
                        }
                    } else {
                        commentTagEntity.tag_value = tagValue;
                        commentTagEntity.tag_updatetime = DateTime.Now;
                        context.Update(commentTagEntity);
                        if (context.SaveChanges() > 0) {
                            result = true;
                        }
                    }
                }
                return result;
            } catch (Exception e) {
                QiLog.error(e, "saveCommentTagInfo error!");
                return false;
            }
        }

        /// <summary>
        /// 获取标签集合
        /// </summary>
        /// <param name="userId">账号ID</param>
        public List<string> getTagList(string userId){
            List<string> tags = new List<string>();
            string tagJson = getCommentTagValue(userId);
             if (!string.IsNullOrEmpty(tagJson)) {
                // Both ASCII and full-width commas split the string; for example "新客，重要, ,潜在"
                // splits into four pieces, and the blank one is dropped after Trim, giving three
                // tags.
                foreach (string item in tagJson.Split(new char[]{',','，'})) {
                    string tagItem = item.Trim();
                    if (!string.IsNullOrEmpty(tagItem)){
                        tags.Add(tagItem);
                    }
                }
             }
             return tags;
        }
    }

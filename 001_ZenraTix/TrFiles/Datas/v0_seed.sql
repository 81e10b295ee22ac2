-- ZenraTix schema 0 (seed zenratix.db): the EF tables, chatset without archive columns, comment without displayname.
CREATE TABLE tbl_chatset (
    chatset_id BIGINT NOT NULL PRIMARY KEY,
    chatset_uid TEXT NOT NULL,
    chatset_iscustom INTEGER NOT NULL,
    chatset_groupid INTEGER NOT NULL,
    chatset_accountid TEXT NOT NULL,
    chatset_inx INTEGER NOT NULL,
    chatset_title TEXT NOT NULL,
    chatset_platform TEXT NOT NULL,
    chatset_url TEXT NOT NULL,
    chatset_type TEXT NOT NULL,
    chatset_isopen INTEGER NOT NULL,
    chatset_selflang TEXT NOT NULL,
    chatset_selfcolor TEXT NOT NULL,
    chatset_targetlang TEXT NOT NULL,
    chatset_targetcolor TEXT NOT NULL,
    chatset_isgrouptrans INTEGER NOT NULL,
    chatset_iscomment INTEGER NOT NULL,
    chatset_isproxy INTEGER NOT NULL,
    chatset_proxytype TEXT NOT NULL,
    chatset_proxyhost TEXT NOT NULL,
    chatset_proxyport TEXT NOT NULL,
    chatset_proxyusername TEXT NOT NULL,
    chatset_proxypassword TEXT NOT NULL,
    chatset_updatetime TEXT NOT NULL
);
CREATE TABLE tbl_chatgroup (
    chatgroup_id BIGINT NOT NULL PRIMARY KEY,
    chatgroup_uid TEXT NOT NULL,
    chatgroup_inx INTEGER NOT NULL,
    chatgroup_title TEXT NOT NULL,
    chatgroup_code TEXT NOT NULL,
    chatgroup_detail TEXT NOT NULL,
    chatgroup_updatetime TEXT NOT NULL
);
CREATE TABLE tbl_chatlog (
    chatlog_id BIGINT NOT NULL PRIMARY KEY,
    chatlog_uid TEXT NOT NULL,
    chatlog_chatid TEXT NOT NULL,
    chatlog_pageid TEXT NOT NULL,
    chatlog_type INTEGER NOT NULL,
    chatlog_source TEXT NOT NULL,
    chatlog_target TEXT NOT NULL,
    chatlog_createtime TEXT NOT NULL
);
CREATE TABLE tbl_chatpage (
    chatpage_id BIGINT NOT NULL PRIMARY KEY,
    chatpage_uid TEXT NOT NULL,
    chatpage_chatid TEXT NOT NULL,
    chatpage_pageid TEXT NOT NULL,
    chatpage_accountid TEXT NOT NULL,
    chatpage_platform TEXT NOT NULL,
    chatpage_selflang TEXT NOT NULL,
    chatpage_targetlang TEXT NOT NULL,
    chatpage_updatetime TEXT NOT NULL
);
CREATE TABLE tbl_chatcache (
    chatcache_id BIGINT NOT NULL PRIMARY KEY,
    chatcache_uid TEXT NOT NULL,
    chatcache_platform TEXT NOT NULL,
    chatcache_sourcelang TEXT NOT NULL,
    chatcache_targetlang TEXT NOT NULL,
    chatcache_source TEXT NOT NULL,
    chatcache_times INTEGER NOT NULL,
    chatcache_target TEXT NOT NULL,
    chatcache_updatetime TEXT NOT NULL
);
CREATE TABLE tbl_comment (
    comment_id BIGINT NOT NULL PRIMARY KEY,
    comment_uid TEXT NOT NULL,
    comment_chatset INTEGER NOT NULL,
    comment_chatsetname TEXT NOT NULL,
    comment_usercode TEXT NOT NULL,
    comment_name TEXT NOT NULL,
    comment_phone TEXT NOT NULL,
    comment_tags TEXT NOT NULL,
    comment_desc TEXT NOT NULL,
    comment_status INTEGER NOT NULL,
    comment_updatetime TEXT NOT NULL
);
CREATE TABLE tbl_commentchatset (
    commentchatset_id BIGINT NOT NULL PRIMARY KEY,
    commentchatset_uid TEXT NOT NULL,
    commentchatset_isopen INTEGER NOT NULL
);
CREATE TABLE tbl_tag (
    tag_uid TEXT NOT NULL PRIMARY KEY,
    tag_value TEXT NOT NULL,
    tag_updatetime TEXT NOT NULL
);
CREATE TABLE tbl_curruser (
    curruser_id BIGINT NOT NULL PRIMARY KEY,
    curruser_uid TEXT NOT NULL,
    curruser_uname TEXT NOT NULL,
    curruser_token TEXT NOT NULL,
    curruser_ischild INTEGER NOT NULL,
    curruser_parentid TEXT NOT NULL,
    curruser_parentname TEXT NOT NULL,
    curruser_childrennum INTEGER NOT NULL,
    curruser_userlevel TEXT NOT NULL,
    curruser_levelname TEXT NOT NULL,
    curruser_expires TEXT NOT NULL,
    curruser_createtime TEXT NOT NULL,
    curruser_isactive INTEGER NOT NULL
);
CREATE TABLE tbl_message (
    message_id BIGINT NOT NULL PRIMARY KEY,
    message_uid TEXT NOT NULL,
    message_code TEXT NOT NULL,
    message_title TEXT NOT NULL,
    message_text TEXT NOT NULL
);
CREATE TABLE tbl_memberset (
    memberset_id BIGINT NOT NULL PRIMARY KEY,
    memberset_uid TEXT NOT NULL,
    memberset_uname TEXT NOT NULL,
    memberset_cachedays INTEGER NOT NULL,
    memberset_trcachedays INTEGER NOT NULL,
    memberset_isproxy INTEGER NOT NULL,
    memberset_proxytype TEXT NOT NULL,
    memberset_proxyhost TEXT NOT NULL,
    memberset_proxyport TEXT NOT NULL,
    memberset_proxyusername TEXT NOT NULL,
    memberset_proxypassword TEXT NOT NULL,
    memberset_updatetime TEXT NOT NULL
);
CREATE TABLE tbl_leadevent (
    leadevent_id TEXT NOT NULL PRIMARY KEY,
    leadevent_mainuid TEXT NOT NULL DEFAULT '',
    leadevent_uid TEXT NOT NULL DEFAULT '',
    leadevent_accountid TEXT NOT NULL DEFAULT '',
    leadevent_chatid TEXT NOT NULL DEFAULT '',
    leadevent_chattitle TEXT NOT NULL DEFAULT '',
    leadevent_platform TEXT NOT NULL DEFAULT '',
    leadevent_fankey TEXT NOT NULL DEFAULT '',
    leadevent_fanname TEXT NOT NULL DEFAULT '',
    leadevent_fanphone TEXT NOT NULL DEFAULT '',
    leadevent_fanusername TEXT NOT NULL DEFAULT '',
    leadevent_eventtype TEXT NOT NULL DEFAULT '',
    leadevent_source TEXT NOT NULL DEFAULT '',
    leadevent_clienteventid TEXT NOT NULL DEFAULT '',
    leadevent_isgroup INTEGER NOT NULL DEFAULT 0,
    leadevent_isbaseline INTEGER NOT NULL DEFAULT 0,
    leadevent_iscounted INTEGER NOT NULL DEFAULT 0,
    leadevent_syncstatus INTEGER NOT NULL DEFAULT 0,
    leadevent_rawjson TEXT NOT NULL DEFAULT '',
    leadevent_eventtime TEXT NOT NULL,
    leadevent_createtime TEXT NOT NULL,
    leadevent_updatetime TEXT NOT NULL
);
CREATE INDEX idx_leadevent_uid_time ON tbl_leadevent(leadevent_uid, leadevent_eventtime);
CREATE INDEX idx_leadevent_chat_time ON tbl_leadevent(leadevent_chatid, leadevent_eventtime);
CREATE INDEX idx_leadevent_sync ON tbl_leadevent(leadevent_syncstatus, leadevent_eventtime);

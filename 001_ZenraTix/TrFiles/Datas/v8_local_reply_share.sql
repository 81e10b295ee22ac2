-- ZenraTix schema 7 -> 8: quick-reply shortcut, share code, scope and rule trigger language.
ALTER TABLE tbl_local_reply ADD COLUMN reply_shortcut TEXT NOT NULL DEFAULT '';
ALTER TABLE tbl_local_reply ADD COLUMN reply_share_code TEXT NOT NULL DEFAULT '';
ALTER TABLE tbl_local_reply ADD COLUMN reply_scope TEXT NOT NULL DEFAULT 'personal';
ALTER TABLE tbl_local_reply_rule ADD COLUMN rule_trigger_language TEXT NOT NULL DEFAULT '';
CREATE UNIQUE INDEX ux_local_reply_company_share ON tbl_local_reply(reply_uid, reply_share_code)
    WHERE reply_scope='company' AND length(trim(reply_share_code))>0;

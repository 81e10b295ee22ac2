-- ZenraTix schema 4 -> 5: customer display name and follow-up reminder settings.
ALTER TABLE tbl_comment ADD COLUMN comment_displayname TEXT NOT NULL DEFAULT '';
CREATE TABLE tbl_customer_follow_up_reminder_setting (
    owner_uid TEXT NOT NULL PRIMARY KEY,
    enabled INTEGER NOT NULL DEFAULT 0,
    timeout_seconds INTEGER NOT NULL DEFAULT 30,
    status_mask INTEGER NOT NULL DEFAULT 12
);

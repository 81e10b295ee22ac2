-- ZenraTix schema 5 -> 6: WhatsApp identity of customer notes.
CREATE TABLE tbl_comment_platform_identity (
    owner_uid TEXT NOT NULL,
    window_id INTEGER NOT NULL,
    platform_account TEXT NOT NULL,
    contact_key TEXT NOT NULL,
    comment_id INTEGER NOT NULL UNIQUE REFERENCES tbl_comment(comment_id) ON DELETE CASCADE,
    PRIMARY KEY (owner_uid, window_id, platform_account, contact_key)
);

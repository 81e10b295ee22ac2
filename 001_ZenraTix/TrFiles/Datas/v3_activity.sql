-- ZenraTix schema 2 -> 3: marketing activities, events and quick replies (ActivityStore).
CREATE TABLE tbl_activity (
    activity_id INTEGER PRIMARY KEY AUTOINCREMENT,
    activity_owner_uid TEXT NOT NULL,
    activity_name TEXT NOT NULL,
    activity_start_at TEXT NOT NULL,
    activity_end_at TEXT NOT NULL,
    activity_status INTEGER NOT NULL,
    activity_created_by TEXT NOT NULL,
    activity_created_at TEXT NOT NULL,
    activity_updated_at TEXT NOT NULL
);
CREATE TABLE tbl_activity_event (
    event_id INTEGER PRIMARY KEY AUTOINCREMENT,
    activity_id INTEGER NOT NULL,
    activity_owner_uid TEXT NOT NULL,
    operator_uid TEXT NOT NULL,
    event_type TEXT NOT NULL,
    contact_key TEXT NOT NULL,
    event_at TEXT NOT NULL,
    event_value INTEGER NOT NULL,
    event_source TEXT NOT NULL
);
CREATE INDEX ix_activity_event_activity ON tbl_activity_event(activity_id, event_type);
CREATE TABLE tbl_activity_quick_reply (
    reply_id INTEGER PRIMARY KEY AUTOINCREMENT,
    activity_id INTEGER NOT NULL,
    activity_owner_uid TEXT NOT NULL,
    reply_title TEXT NOT NULL,
    reply_language TEXT NOT NULL,
    reply_keywords TEXT NOT NULL,
    reply_synonyms TEXT NOT NULL,
    reply_text TEXT NOT NULL,
    reply_priority INTEGER NOT NULL,
    reply_is_active INTEGER NOT NULL,
    reply_version INTEGER NOT NULL,
    reply_created_by TEXT NOT NULL,
    reply_created_at TEXT NOT NULL,
    reply_updated_at TEXT NOT NULL
);
CREATE TABLE tbl_activity_quick_reply_usage (
    usage_id INTEGER PRIMARY KEY AUTOINCREMENT,
    activity_id INTEGER NOT NULL,
    reply_id INTEGER NOT NULL,
    activity_owner_uid TEXT NOT NULL,
    operator_uid TEXT NOT NULL,
    contact_key TEXT NOT NULL,
    matched_keyword TEXT NOT NULL,
    recommended_at TEXT NOT NULL,
    used_at TEXT,
    sent_at TEXT
);

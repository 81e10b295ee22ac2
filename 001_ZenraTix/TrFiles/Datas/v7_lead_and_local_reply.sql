-- ZenraTix schema 6 -> 7: local lead ledger and local quick replies.
CREATE TABLE tbl_lead_cache (
    leadcache_main_uid TEXT NOT NULL,
    leadcache_uid TEXT NOT NULL,
    leadcache_producer TEXT NOT NULL,
    leadcache_sequence INTEGER NOT NULL DEFAULT 0,
    leadcache_configuration TEXT NOT NULL DEFAULT '',
    leadcache_protected_key TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (leadcache_main_uid, leadcache_uid)
);
CREATE TABLE tbl_lead_local (
    leadlocal_main_uid TEXT NOT NULL,
    leadlocal_uid TEXT NOT NULL,
    leadlocal_id TEXT NOT NULL,
    leadlocal_producer TEXT NOT NULL,
    leadlocal_sequence INTEGER NOT NULL,
    leadlocal_version INTEGER NOT NULL,
    leadlocal_hash TEXT NOT NULL,
    leadlocal_json TEXT NOT NULL,
    leadlocal_protected_phone TEXT NOT NULL,
    leadlocal_state TEXT NOT NULL DEFAULT 'pending',
    leadlocal_reason TEXT NOT NULL DEFAULT '',
    leadlocal_confirmed_at TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (leadlocal_main_uid, leadlocal_uid, leadlocal_id),
    UNIQUE (leadlocal_main_uid, leadlocal_uid, leadlocal_producer, leadlocal_sequence)
);
CREATE TABLE tbl_lead_receipt (
    leadreceipt_main_uid TEXT NOT NULL,
    leadreceipt_uid TEXT NOT NULL,
    leadreceipt_key TEXT NOT NULL,
    PRIMARY KEY (leadreceipt_main_uid, leadreceipt_uid, leadreceipt_key)
);
CREATE TABLE tbl_local_reply (
    reply_id INTEGER PRIMARY KEY,
    reply_uid TEXT NOT NULL,
    reply_key TEXT NOT NULL,
    reply_title TEXT NOT NULL DEFAULT '',
    reply_group TEXT NOT NULL DEFAULT '',
    reply_code TEXT NOT NULL DEFAULT '',
    reply_language TEXT NOT NULL DEFAULT '',
    reply_text TEXT NOT NULL DEFAULT '',
    reply_keywords TEXT NOT NULL DEFAULT '',
    reply_activity_code TEXT NOT NULL DEFAULT '',
    reply_priority INTEGER NOT NULL DEFAULT 0,
    reply_enabled INTEGER NOT NULL DEFAULT 1,
    reply_updated_at TEXT NOT NULL DEFAULT '',
    UNIQUE (reply_uid, reply_key)
);
CREATE TABLE tbl_local_reply_rule (
    rule_id INTEGER PRIMARY KEY,
    rule_uid TEXT NOT NULL,
    rule_key TEXT NOT NULL,
    rule_reply_key TEXT NOT NULL,
    rule_platform TEXT NOT NULL DEFAULT '',
    rule_match_mode TEXT NOT NULL DEFAULT 'contains',
    rule_terms TEXT NOT NULL DEFAULT '',
    rule_priority INTEGER NOT NULL DEFAULT 0,
    rule_cooldown_seconds INTEGER NOT NULL DEFAULT 60,
    rule_enabled INTEGER NOT NULL DEFAULT 1,
    UNIQUE (rule_uid, rule_key)
);
CREATE TABLE tbl_reply_dispatch (
    dispatch_id INTEGER PRIMARY KEY,
    dispatch_uid TEXT NOT NULL,
    dispatch_platform TEXT NOT NULL,
    dispatch_self_key TEXT NOT NULL,
    dispatch_peer_key TEXT NOT NULL,
    dispatch_message_id TEXT NOT NULL,
    dispatch_rule_key TEXT NOT NULL,
    dispatch_state TEXT NOT NULL,
    dispatch_created_at TEXT NOT NULL,
    dispatch_updated_at TEXT NOT NULL,
    UNIQUE (dispatch_uid, dispatch_platform, dispatch_self_key, dispatch_peer_key, dispatch_message_id)
);
CREATE TABLE tbl_local_reply_migration (
    migration_uid TEXT NOT NULL,
    migration_source TEXT NOT NULL,
    PRIMARY KEY (migration_uid, migration_source)
);

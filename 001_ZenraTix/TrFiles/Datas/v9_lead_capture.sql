-- ZenraTix schema 8 -> 9: lead capture queue, capture cursors and ledger observation columns.
ALTER TABLE tbl_lead_local ADD COLUMN leadlocal_receipt_json TEXT NOT NULL DEFAULT '';
ALTER TABLE tbl_lead_local ADD COLUMN leadlocal_decision_version INTEGER NOT NULL DEFAULT 0;
ALTER TABLE tbl_lead_local ADD COLUMN leadlocal_captured_at TEXT NOT NULL DEFAULT '';
ALTER TABLE tbl_lead_local ADD COLUMN leadlocal_last_occurred_at TEXT NOT NULL DEFAULT '';
ALTER TABLE tbl_lead_local ADD COLUMN leadlocal_observation_count INTEGER NOT NULL DEFAULT 1;
CREATE TABLE tbl_lead_capture (
    capture_main_uid TEXT NOT NULL,
    capture_uid TEXT NOT NULL,
    capture_receipt TEXT NOT NULL,
    capture_protected_observation TEXT NOT NULL,
    capture_metadata TEXT NOT NULL,
    capture_state TEXT NOT NULL DEFAULT 'pending',
    capture_reason TEXT NOT NULL DEFAULT '',
    capture_created_at TEXT NOT NULL,
    capture_updated_at TEXT NOT NULL,
    PRIMARY KEY (capture_main_uid, capture_uid, capture_receipt)
);
CREATE TABLE tbl_lead_capture_cursor (
    cursor_main_uid TEXT NOT NULL,
    cursor_uid TEXT NOT NULL,
    cursor_platform TEXT NOT NULL,
    cursor_account TEXT NOT NULL,
    cursor_chat TEXT NOT NULL,
    cursor_json TEXT NOT NULL,
    cursor_updated_at TEXT NOT NULL,
    PRIMARY KEY (cursor_main_uid, cursor_uid, cursor_platform, cursor_account, cursor_chat)
);

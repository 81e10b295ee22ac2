-- ZenraTix schema 1 -> 2: scheduled mass-send tasks (MassBroadcastTaskStore).
CREATE TABLE tbl_mass_send_task (
    task_id INTEGER PRIMARY KEY AUTOINCREMENT,
    task_owner_uid TEXT NOT NULL,
    task_name TEXT NOT NULL,
    task_platform TEXT NOT NULL,
    task_window_id TEXT NOT NULL,
    task_window_title TEXT NOT NULL,
    planned_recipient_count INTEGER NOT NULL,
    actual_recipient_count INTEGER NOT NULL,
    interval_seconds INTEGER NOT NULL,
    planned_start_at TEXT NOT NULL,
    actual_start_at TEXT,
    actual_completed_at TEXT,
    task_status INTEGER NOT NULL,
    next_recipient_index INTEGER NOT NULL,
    error_message TEXT NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE TABLE tbl_mass_send_task_item (
    task_item_id INTEGER PRIMARY KEY AUTOINCREMENT,
    task_id INTEGER NOT NULL REFERENCES tbl_mass_send_task(task_id) ON DELETE CASCADE,
    task_owner_uid TEXT NOT NULL,
    item_index INTEGER NOT NULL,
    contact_name TEXT NOT NULL,
    contact_id TEXT NOT NULL,
    tab_id TEXT NOT NULL,
    tab_title TEXT NOT NULL,
    contact_type TEXT NOT NULL,
    payload_json TEXT NOT NULL,
    item_status INTEGER NOT NULL,
    sent_at TEXT,
    error_message TEXT NOT NULL
);
CREATE INDEX ix_mass_send_task_item_task ON tbl_mass_send_task_item(task_id, item_index);
CREATE TABLE tbl_mass_send_runtime (
    runtime_owner_uid TEXT NOT NULL PRIMARY KEY,
    is_paused INTEGER NOT NULL,
    updated_at TEXT NOT NULL
);

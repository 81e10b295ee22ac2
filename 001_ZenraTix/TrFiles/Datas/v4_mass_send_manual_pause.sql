-- ZenraTix schema 3 -> 4: manual pause flag of mass-send tasks.
ALTER TABLE tbl_mass_send_task ADD COLUMN task_is_manually_paused INTEGER NOT NULL DEFAULT 0;

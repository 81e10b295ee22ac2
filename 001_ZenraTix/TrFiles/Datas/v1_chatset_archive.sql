-- ZenraTix schema 0 -> 1: chat window archive settings.
ALTER TABLE tbl_chatset ADD COLUMN chatset_archive_trans INTEGER NOT NULL DEFAULT 0;
ALTER TABLE tbl_chatset ADD COLUMN chatset_archive_notify INTEGER NOT NULL DEFAULT 0;

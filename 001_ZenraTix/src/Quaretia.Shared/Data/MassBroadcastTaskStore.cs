/*
 * Stores bulk-send tasks, their per-recipient items and each owner's global pause flag in a SQLite
 * database, and moves tasks between statuses. Every public method opens its own connection through
 * Open, runs one or a few parameterized statements, and filters every row by owner uid, so one
 * owner's calls never read or change another owner's rows. Calls that change more than one row or
 * table run inside one transaction and commit at the end. A scheduler is expected to list due or
 * pending tasks, read their recipients, then report back through UpdateStatus, UpdateProgress and
 * UpdateRecipient. Dates are written as round-trip text and read back with ParseDate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Quaretia.Shared.Data;

/// <summary>
/// Holds no open connection or cache between calls, so each method sees whatever the database holds
/// at that moment.
/// </summary>
public sealed class MassBroadcastTaskStore
{
    /// <summary>
    /// Called on every Open rather than read once, so a path that changes between calls is picked
    /// up by the next call.
    /// </summary>
    private readonly Func<string> _databasePath;

    public MassBroadcastTaskStore(Func<string> databasePath)
    {
        _databasePath = databasePath ?? throw new ArgumentNullException(nameof(databasePath));
    }

    /// <summary>
    /// Opens a new read-write connection to an existing database file; ReadWrite mode does not
    /// create the file. Pooling is off, so disposing the connection closes it, and DefaultTimeout
    /// sets a 30-second command timeout.
    /// </summary>
    private SqliteConnection Open()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath(),
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
            DefaultTimeout = 30
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        // SQLite leaves foreign key enforcement off by default and scopes it to one connection, so
        // it must be switched on every time a connection is opened.
        using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA foreign_keys = ON;";
        pragma.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Inserts a new task when TaskId is 0 or less and otherwise updates the stored row, then
    /// optionally replaces its recipient items, all in one transaction. Returns the task id, or 0
    /// when validation fails or the update matched no row. The passed task object is normalized and
    /// changed in place, even when 0 is returned.
    /// </summary>
    public long SaveTask(MassBroadcastTaskInfo task, IEnumerable<MassBroadcastRecipientInfo>? recipients = null)
    {
        // A task without owner, name, platform or window id is rejected before any database work.
        if (task == null || string.IsNullOrWhiteSpace(task.OwnerUid) ||
            string.IsNullOrWhiteSpace(task.TaskName) ||
            string.IsNullOrWhiteSpace(task.Platform) ||
            string.IsNullOrWhiteSpace(task.WindowId))
            return 0;
        task.TaskName = task.TaskName.Trim();
        task.Platform = task.Platform.Trim();
        task.WindowId = task.WindowId.Trim();
        task.WindowTitle = (task.WindowTitle ?? string.Empty).Trim();
        // Negative counts and intervals are clamped to 0; for example an IntervalSeconds of -5 is
        // saved as 0.
        task.PlannedRecipientCount = Math.Max(0, task.PlannedRecipientCount);
        task.ActualRecipientCount = Math.Max(0, task.ActualRecipientCount);
        task.IntervalSeconds = Math.Max(0, task.IntervalSeconds);
        task.UpdatedAt = DateTime.Now;
        // A default (unset) planned start or creation time takes the same timestamp as UpdatedAt,
        // so a new task with no planned start is due at once.
        if (task.PlannedStartAt == default) task.PlannedStartAt = task.UpdatedAt;
        if (task.CreatedAt == default) task.CreatedAt = task.UpdatedAt;
        // The manual-pause flag survives only while the status is Paused; any other status clears
        // it.
        task.IsManuallyPaused = task.Status == MassBroadcastTaskStatus.Paused && task.IsManuallyPaused;
        // IsTerminal is read from the task type; when it holds and no completion time is set, the
        // save time becomes the completion time.
        if (task.IsTerminal && !task.ActualCompletedAt.HasValue)
            task.ActualCompletedAt = task.UpdatedAt;

        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // On insert, last_insert_rowid() in the same batch returns the new row id as the scalar.
        if (task.TaskId <= 0)
        {
            command.CommandText = @"
INSERT INTO tbl_mass_send_task
(task_owner_uid, task_name, task_platform, task_window_id, task_window_title,
 planned_recipient_count, actual_recipient_count, interval_seconds, planned_start_at,
 actual_start_at, actual_completed_at, task_status, task_is_manually_paused, next_recipient_index,
 error_message, created_at, updated_at)
VALUES ($owner, $name, $platform, $windowId, $windowTitle, $plannedCount, $actualCount,
 $interval, $plannedStart, $actualStart, $actualCompleted, $status, $manuallyPaused, $nextIndex,
 $error, $createdAt, $updatedAt);
SELECT last_insert_rowid();";
        }
        else
        {
            // SQLite evaluates every right-hand expression in an UPDATE against the old row, so
            // task_status and actual_completed_at inside the CASEs mean the stored values, not the
            // ones being written. A stored Completed or Cancelled task keeps its status, pause
            // flag and completion time; so does any non-Failed task with a completion time. A
            // stored Failed task saved as NotStarted or Paused gets its completion time cleared,
            // so it can run again. Example: stored Failed with a completion time, saved as Paused:
            // completion becomes NULL and status becomes Paused. Rows that are currently Running
            // are not touched, and actual_start_at and created_at are never changed here.
            command.CommandText = @"
UPDATE tbl_mass_send_task SET task_name=$name, task_platform=$platform,
 task_window_id=$windowId, task_window_title=$windowTitle,
 planned_recipient_count=$plannedCount, actual_recipient_count=$actualCount,
 interval_seconds=$interval, planned_start_at=$plannedStart,
 actual_completed_at=CASE
     WHEN task_status IN ($completed, $cancelled) THEN actual_completed_at
     WHEN task_status=$failed AND $status IN ($waiting, $paused) THEN NULL
     WHEN $status IN ($completed, $cancelled, $failed) THEN COALESCE(actual_completed_at, $updatedAt)
     ELSE actual_completed_at END,
 task_status=CASE WHEN task_status IN ($completed, $cancelled) OR
     (actual_completed_at IS NOT NULL AND task_status<>$failed) THEN task_status ELSE $status END,
 task_is_manually_paused=CASE WHEN task_status IN ($completed, $cancelled) OR
     (actual_completed_at IS NOT NULL AND task_status<>$failed) THEN task_is_manually_paused ELSE $manuallyPaused END,
 next_recipient_index=$nextIndex, error_message=$error,
 updated_at=$updatedAt
WHERE task_id=$id AND task_owner_uid=$owner AND task_status<>$running;
SELECT $id WHERE changes() > 0;";
            // These status values feed the CASE expressions and the Running guard, so only the
            // update statement needs them.
            command.Parameters.AddWithValue("$id", task.TaskId);
            command.Parameters.AddWithValue("$completed", (int)MassBroadcastTaskStatus.Completed);
            command.Parameters.AddWithValue("$cancelled", (int)MassBroadcastTaskStatus.Cancelled);
            command.Parameters.AddWithValue("$failed", (int)MassBroadcastTaskStatus.Failed);
            command.Parameters.AddWithValue("$waiting", (int)MassBroadcastTaskStatus.NotStarted);
            command.Parameters.AddWithValue("$paused", (int)MassBroadcastTaskStatus.Paused);
            command.Parameters.AddWithValue("$running", (int)MassBroadcastTaskStatus.Running);
        }
        // Both statements take their shared values from AddTaskParameters; each statement only
        // uses the names it contains.
        AddTaskParameters(command, task);
        var scalar = command.ExecuteScalar();
        // The update selects $id only when changes() reports a written row. A null scalar
        // therefore means no matching, non-Running row for this owner. Returning here disposes the
        // transaction without Commit, which rolls it back.
        if (scalar == null || scalar is DBNull) return 0;
        task.TaskId = Convert.ToInt64(scalar, CultureInfo.InvariantCulture);

        // A null recipient list leaves the stored items as they are. Any non-null list, including
        // an empty one, first deletes all items of the task and then writes the new ones.
        if (recipients != null)
        {
            using var delete = connection.CreateCommand();
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM tbl_mass_send_task_item WHERE task_id=$task AND task_owner_uid=$owner;";
            delete.Parameters.AddWithValue("$task", task.TaskId);
            delete.Parameters.AddWithValue("$owner", task.OwnerUid);
            delete.ExecuteNonQuery();
            foreach (var recipient in recipients)
            {
                // Null entries are skipped; the index written is the recipient's own ItemIndex,
                // not its position in the sequence.
                if (recipient == null) continue;
                using var insert = connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = @"
INSERT INTO tbl_mass_send_task_item
(task_id, task_owner_uid, item_index, contact_name, contact_id, tab_id, tab_title,
 contact_type, payload_json, item_status, sent_at, error_message)
VALUES ($task, $owner, $index, $name, $contact, $tab, $tabTitle, $type,
 $payload, $status, $sentAt, $error);";
                insert.Parameters.AddWithValue("$task", task.TaskId);
                insert.Parameters.AddWithValue("$owner", task.OwnerUid);
                insert.Parameters.AddWithValue("$index", recipient.ItemIndex);
                insert.Parameters.AddWithValue("$name", recipient.ContactName ?? string.Empty);
                insert.Parameters.AddWithValue("$contact", recipient.ContactId ?? string.Empty);
                insert.Parameters.AddWithValue("$tab", recipient.TabId ?? string.Empty);
                insert.Parameters.AddWithValue("$tabTitle", recipient.TabTitle ?? string.Empty);
                // A blank contact type is stored as "contact"; the other null text fields become
                // empty strings.
                insert.Parameters.AddWithValue("$type", string.IsNullOrWhiteSpace(recipient.ContactType) ? "contact" : recipient.ContactType);
                insert.Parameters.AddWithValue("$payload", recipient.PayloadJson ?? string.Empty);
                insert.Parameters.AddWithValue("$status", (int)recipient.Status);
                insert.Parameters.AddWithValue("$sentAt", DateValue(recipient.SentAt));
                insert.Parameters.AddWithValue("$error", recipient.ErrorMessage ?? string.Empty);
                insert.ExecuteNonQuery();
            }
        }
        // The task row and all item rows are committed together. An exception before this point
        // leaves the transaction uncommitted, and disposing it rolls back both.
        transaction.Commit();
        return task.TaskId;
    }

    /// <summary>
    /// Returns null for a bad id or owner, and also when no row has this id for this owner.
    /// </summary>
    public MassBroadcastTaskInfo? GetTask(long taskId, string ownerUid)
    {
        if (taskId <= 0 || string.IsNullOrWhiteSpace(ownerUid)) return null;
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = SelectTaskSql + " WHERE task_id=$id AND task_owner_uid=$owner LIMIT 1;";
        command.Parameters.AddWithValue("$id", taskId);
        command.Parameters.AddWithValue("$owner", ownerUid);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadTask(reader) : null;
    }

    /// <summary>
    /// Returns the owner's tasks newest planned start first, with ties broken by the higher id.
    /// When includeCancelled is false, Cancelled tasks are filtered out.
    /// </summary>
    public IReadOnlyList<MassBroadcastTaskInfo> ListTasks(string ownerUid, bool includeCancelled = true)
    {
        if (string.IsNullOrWhiteSpace(ownerUid)) return Array.Empty<MassBroadcastTaskInfo>();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = SelectTaskSql + " WHERE task_owner_uid=$owner" +
            (includeCancelled ? string.Empty : " AND task_status <> $cancelled") +
            " ORDER BY planned_start_at DESC, task_id DESC;";
        command.Parameters.AddWithValue("$owner", ownerUid);
        // The parameter is bound only when the extra clause was appended to the SQL text.
        if (!includeCancelled) command.Parameters.AddWithValue("$cancelled", (int)MassBroadcastTaskStatus.Cancelled);
        using var reader = command.ExecuteReader();
        var tasks = new List<MassBroadcastTaskInfo>();
        while (reader.Read()) tasks.Add(ReadTask(reader));
        return tasks;
    }

    /// <summary>
    /// Returns NotStarted tasks whose planned start is at or before now (the local clock by
    /// default). A task must have no completion time, no manual pause, and at least one item whose
    /// item_status is 0, oldest planned start first. The time comparison is done on the stored
    /// round-trip text.
    /// </summary>
    public IReadOnlyList<MassBroadcastTaskInfo> ListDueTasks(string ownerUid, DateTime? now = null)
    {
        if (string.IsNullOrWhiteSpace(ownerUid)) return Array.Empty<MassBroadcastTaskInfo>();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = SelectTaskSql + @"
 WHERE task_owner_uid=$owner AND task_status=$status AND planned_start_at <= $now
 AND actual_completed_at IS NULL AND task_is_manually_paused=0 AND EXISTS
(SELECT 1 FROM tbl_mass_send_task_item AS pending
 WHERE pending.task_id=tbl_mass_send_task.task_id
 AND pending.task_owner_uid=tbl_mass_send_task.task_owner_uid AND pending.item_status=0)
 ORDER BY planned_start_at ASC, task_id ASC;";
        command.Parameters.AddWithValue("$owner", ownerUid);
        command.Parameters.AddWithValue("$status", (int)MassBroadcastTaskStatus.NotStarted);
        command.Parameters.AddWithValue("$now", DateValue((now ?? DateTime.Now)));
        using var reader = command.ExecuteReader();
        var tasks = new List<MassBroadcastTaskInfo>();
        while (reader.Read()) tasks.Add(ReadTask(reader));
        return tasks;
    }

    /// <summary>
    /// Like ListDueTasks, but ignores the planned start time and accepts NotStarted, Running and
    /// Paused tasks. A task paused by the global pause is therefore still listed, while a manually
    /// paused one is not.
    /// </summary>
    public IReadOnlyList<MassBroadcastTaskInfo> ListPendingTasks(string ownerUid)
    {
        if (string.IsNullOrWhiteSpace(ownerUid)) return Array.Empty<MassBroadcastTaskInfo>();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = SelectTaskSql + @"
 WHERE task_owner_uid=$owner AND task_status IN ($waiting, $running, $paused)
 AND actual_completed_at IS NULL AND task_is_manually_paused=0 AND EXISTS
(SELECT 1 FROM tbl_mass_send_task_item AS pending
 WHERE pending.task_id=tbl_mass_send_task.task_id
 AND pending.task_owner_uid=tbl_mass_send_task.task_owner_uid AND pending.item_status=0)
 ORDER BY planned_start_at ASC, task_id ASC;";
        command.Parameters.AddWithValue("$owner", ownerUid);
        command.Parameters.AddWithValue("$waiting", (int)MassBroadcastTaskStatus.NotStarted);
        command.Parameters.AddWithValue("$running", (int)MassBroadcastTaskStatus.Running);
        command.Parameters.AddWithValue("$paused", (int)MassBroadcastTaskStatus.Paused);
        using var reader = command.ExecuteReader();
        var tasks = new List<MassBroadcastTaskInfo>();
        while (reader.Read()) tasks.Add(ReadTask(reader));
        return tasks;
    }

    /// <summary>
    /// Items come back in item_index order, with the row id breaking ties between equal indexes. A
    /// bad id or owner gives an empty list.
    /// </summary>
    public IReadOnlyList<MassBroadcastRecipientInfo> ListRecipients(long taskId, string ownerUid)
    {
        if (taskId <= 0 || string.IsNullOrWhiteSpace(ownerUid)) return Array.Empty<MassBroadcastRecipientInfo>();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT task_item_id, task_id, item_index, contact_name, contact_id,
tab_id, tab_title, contact_type, payload_json, item_status, sent_at, error_message
FROM tbl_mass_send_task_item WHERE task_id=$task AND task_owner_uid=$owner ORDER BY item_index ASC, task_item_id ASC;";
        command.Parameters.AddWithValue("$task", taskId);
        command.Parameters.AddWithValue("$owner", ownerUid);
        using var reader = command.ExecuteReader();
        var recipients = new List<MassBroadcastRecipientInfo>();
        while (reader.Read()) recipients.Add(ReadRecipient(reader));
        return recipients;
    }

    /// <summary>
    /// A Running task is never deleted; the result is false for it, for a missing row, or for
    /// another owner's task.
    /// </summary>
    public bool DeleteTask(long taskId, string ownerUid)
    {
        if (taskId <= 0 || string.IsNullOrWhiteSpace(ownerUid)) return false;
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM tbl_mass_send_task WHERE task_id=$task AND task_owner_uid=$owner AND task_status <> $running;";
        command.Parameters.AddWithValue("$task", taskId);
        command.Parameters.AddWithValue("$owner", ownerUid);
        command.Parameters.AddWithValue("$running", (int)MassBroadcastTaskStatus.Running);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Moves a task to a new status and returns whether a row changed. The update only happens
    /// while the task has no completion time and is not Completed, Cancelled or Failed, so terminal
    /// tasks are frozen here. A move to Running also needs the current status to be NotStarted or
    /// Running, the manual-pause flag off, and no paused runtime row for the owner. Example: a
    /// Paused task asked to go Running returns false. The first move to Running stamps
    /// actual_start_at; a move to any terminal status stamps the completion time unless one is
    /// already set.
    /// </summary>
    public bool UpdateStatus(long taskId, string ownerUid, MassBroadcastTaskStatus status, string? errorMessage = null)
    {
        if (taskId <= 0 || string.IsNullOrWhiteSpace(ownerUid)) return false;
        var now = DateTime.Now;
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"UPDATE tbl_mass_send_task
SET task_status=$status,
 actual_start_at=CASE WHEN $status=$running AND actual_start_at IS NULL THEN $now ELSE actual_start_at END,
 actual_completed_at=CASE WHEN $status IN ($completed, $cancelled, $failed) THEN COALESCE(actual_completed_at, $now) ELSE actual_completed_at END,
 error_message=$error, updated_at=$now
WHERE task_id=$task AND task_owner_uid=$owner
 AND actual_completed_at IS NULL AND task_status NOT IN ($completed, $cancelled, $failed)
 AND ($status<>$running OR (task_status IN ($waiting, $running) AND task_is_manually_paused=0
   AND NOT EXISTS (SELECT 1 FROM tbl_mass_send_runtime WHERE runtime_owner_uid=$owner AND is_paused<>0)));";
        command.Parameters.AddWithValue("$status", (int)status);
        command.Parameters.AddWithValue("$running", (int)MassBroadcastTaskStatus.Running);
        command.Parameters.AddWithValue("$completed", (int)MassBroadcastTaskStatus.Completed);
        command.Parameters.AddWithValue("$cancelled", (int)MassBroadcastTaskStatus.Cancelled);
        command.Parameters.AddWithValue("$failed", (int)MassBroadcastTaskStatus.Failed);
        command.Parameters.AddWithValue("$waiting", (int)MassBroadcastTaskStatus.NotStarted);
        command.Parameters.AddWithValue("$now", DateValue(now));
        // The error message is always overwritten; a null argument clears it to an empty string.
        command.Parameters.AddWithValue("$error", errorMessage ?? string.Empty);
        command.Parameters.AddWithValue("$task", taskId);
        command.Parameters.AddWithValue("$owner", ownerUid);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Records how far sending has got; negative values are stored as 0. No status check is made,
    /// so this applies to a task in any state.
    /// </summary>
    public bool UpdateProgress(long taskId, string ownerUid, int nextRecipientIndex, int actualRecipientCount)
    {
        if (taskId <= 0 || string.IsNullOrWhiteSpace(ownerUid)) return false;
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"UPDATE tbl_mass_send_task SET next_recipient_index=$index,
actual_recipient_count=$count, updated_at=$now
WHERE task_id=$task AND task_owner_uid=$owner;";
        command.Parameters.AddWithValue("$index", Math.Max(0, nextRecipientIndex));
        command.Parameters.AddWithValue("$count", Math.Max(0, actualRecipientCount));
        command.Parameters.AddWithValue("$now", DateValue(DateTime.Now));
        command.Parameters.AddWithValue("$task", taskId);
        command.Parameters.AddWithValue("$owner", ownerUid);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Sets one item's status, sent time and error, matched by item_index rather than row id. A
    /// null sentAt writes NULL and a null error writes an empty string, so both replace earlier
    /// values. If several items share the index, all of them change.
    /// </summary>
    public bool UpdateRecipient(long taskId, string ownerUid, int itemIndex, MassBroadcastRecipientStatus status,
        DateTime? sentAt = null, string? errorMessage = null)
    {
        if (taskId <= 0 || string.IsNullOrWhiteSpace(ownerUid) || itemIndex < 0) return false;
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"UPDATE tbl_mass_send_task_item SET item_status=$status,
sent_at=$sentAt, error_message=$error
WHERE task_id=$task AND task_owner_uid=$owner AND item_index=$index;";
        command.Parameters.AddWithValue("$status", (int)status);
        command.Parameters.AddWithValue("$sentAt", DateValue(sentAt));
        command.Parameters.AddWithValue("$error", errorMessage ?? string.Empty);
        command.Parameters.AddWithValue("$task", taskId);
        command.Parameters.AddWithValue("$owner", ownerUid);
        command.Parameters.AddWithValue("$index", itemIndex);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Writes the owner's runtime pause flag and updates that owner's open tasks in the same
    /// transaction. Pausing turns NotStarted and Running tasks into Paused without setting the
    /// manual flag. Unpausing turns only Paused tasks without the manual flag back into NotStarted,
    /// so tasks that were Running resume as NotStarted. Always returns true once committed;
    /// database errors surface as exceptions.
    /// </summary>
    public bool SetGlobalPaused(string ownerUid, bool paused)
    {
        if (string.IsNullOrWhiteSpace(ownerUid)) return false;
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The upsert creates the runtime row on first use and afterwards only changes its flag and
        // time.
        command.CommandText = @"INSERT INTO tbl_mass_send_runtime (runtime_owner_uid, is_paused, updated_at)
VALUES ($owner, $paused, $now)
ON CONFLICT(runtime_owner_uid) DO UPDATE SET is_paused=excluded.is_paused, updated_at=excluded.updated_at;";
        command.Parameters.AddWithValue("$owner", ownerUid);
        command.Parameters.AddWithValue("$paused", paused ? 1 : 0);
        command.Parameters.AddWithValue("$now", DateValue(DateTime.Now));
        command.ExecuteNonQuery();
        using var changeTasks = connection.CreateCommand();
        changeTasks.Transaction = transaction;
        changeTasks.CommandText = paused
            ? "UPDATE tbl_mass_send_task SET task_status=$paused, updated_at=$now WHERE task_owner_uid=$owner AND actual_completed_at IS NULL AND task_status IN ($waiting, $running);"
            : "UPDATE tbl_mass_send_task SET task_status=$waiting, updated_at=$now WHERE task_owner_uid=$owner AND actual_completed_at IS NULL AND task_status=$paused AND task_is_manually_paused=0;";
        changeTasks.Parameters.AddWithValue("$owner", ownerUid);
        changeTasks.Parameters.AddWithValue("$paused", (int)MassBroadcastTaskStatus.Paused);
        changeTasks.Parameters.AddWithValue("$waiting", (int)MassBroadcastTaskStatus.NotStarted);
        changeTasks.Parameters.AddWithValue("$running", (int)MassBroadcastTaskStatus.Running);
        changeTasks.Parameters.AddWithValue("$now", DateValue(DateTime.Now));
        changeTasks.ExecuteNonQuery();
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Pauses every open task of the owner, then sets back to NotStarted only the selected ones
    /// that qualify, all in one transaction. A selected task qualifies when it is Paused, has no
    /// completion time, is not manually paused, and has an item with item_status 0.
    /// </summary>
    public bool ResumeSelectedTasks(string ownerUid, IReadOnlyCollection<long> selectedIds)
    {
        if (string.IsNullOrWhiteSpace(ownerUid) || selectedIds == null) return false;
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var now = DateValue(DateTime.Now);
        // This step also covers tasks that are already Paused, refreshing their updated_at, so the
        // whole open set starts from Paused before any are resumed.
        using var pauseAll = connection.CreateCommand();
        pauseAll.Transaction = transaction;
        pauseAll.CommandText = @"UPDATE tbl_mass_send_task SET task_status=$paused, updated_at=$now
WHERE task_owner_uid=$owner AND actual_completed_at IS NULL AND task_status IN ($waiting, $running, $paused);";
        pauseAll.Parameters.AddWithValue("$owner", ownerUid);
        pauseAll.Parameters.AddWithValue("$waiting", (int)MassBroadcastTaskStatus.NotStarted);
        pauseAll.Parameters.AddWithValue("$running", (int)MassBroadcastTaskStatus.Running);
        pauseAll.Parameters.AddWithValue("$paused", (int)MassBroadcastTaskStatus.Paused);
        pauseAll.Parameters.AddWithValue("$now", now);
        pauseAll.ExecuteNonQuery();

        using var resume = connection.CreateCommand();
        resume.Transaction = transaction;
        resume.CommandText = @"UPDATE tbl_mass_send_task SET task_status=$waiting, updated_at=$now
WHERE task_id=$id AND task_owner_uid=$owner AND task_status=$paused
 AND actual_completed_at IS NULL AND task_is_manually_paused=0 AND EXISTS
(SELECT 1 FROM tbl_mass_send_task_item AS pending
 WHERE pending.task_id=tbl_mass_send_task.task_id
 AND pending.task_owner_uid=tbl_mass_send_task.task_owner_uid AND pending.item_status=0);";
        resume.Parameters.AddWithValue("$owner", ownerUid);
        resume.Parameters.AddWithValue("$waiting", (int)MassBroadcastTaskStatus.NotStarted);
        resume.Parameters.AddWithValue("$paused", (int)MassBroadcastTaskStatus.Paused);
        resume.Parameters.AddWithValue("$now", now);
        // One command is reused for every id, with only the value of this parameter changed on
        // each run.
        var id = resume.Parameters.Add("$id", SqliteType.Integer);
        var resumed = 0;
        // The HashSet drops duplicate ids so each task is counted once. Example: ids {5, 5, 9},
        // where only 9 has pending items, run twice and leave resumed at 1.
        foreach (var taskId in new HashSet<long>(selectedIds))
        {
            id.Value = taskId;
            resumed += resume.ExecuteNonQuery();
        }

        using var runtime = connection.CreateCommand();
        runtime.Transaction = transaction;
        runtime.CommandText = @"INSERT INTO tbl_mass_send_runtime (runtime_owner_uid, is_paused, updated_at)
VALUES ($owner, $paused, $now)
ON CONFLICT(runtime_owner_uid) DO UPDATE SET is_paused=excluded.is_paused, updated_at=excluded.updated_at;";
        runtime.Parameters.AddWithValue("$owner", ownerUid);
        // The runtime stays paused when nothing could be resumed, including an empty selection.
        // Otherwise it is unpaused, so the resumed tasks are not blocked by the global pause check
        // in UpdateStatus.
        runtime.Parameters.AddWithValue("$paused", resumed == 0 ? 1 : 0);
        runtime.Parameters.AddWithValue("$now", now);
        runtime.ExecuteNonQuery();
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// A blank owner gives an empty default object; an owner without a runtime row gives a default
    /// object carrying only that owner uid.
    /// </summary>
    public MassBroadcastRuntimeInfo GetRuntime(string ownerUid)
    {
        if (string.IsNullOrWhiteSpace(ownerUid)) return new MassBroadcastRuntimeInfo();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT runtime_owner_uid, is_paused, updated_at FROM tbl_mass_send_runtime WHERE runtime_owner_uid=$owner LIMIT 1;";
        command.Parameters.AddWithValue("$owner", ownerUid);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return new MassBroadcastRuntimeInfo { OwnerUid = ownerUid };
        return new MassBroadcastRuntimeInfo
        {
            OwnerUid = reader.GetString(0),
            IsPaused = reader.GetInt32(1) != 0,
            UpdatedAt = ParseDate(reader.GetString(2))
        };
    }

    /// <summary>
    /// Binds every task value both the insert and the update use, normalizing the next index to 0
    /// or more and a null error to an empty string.
    /// </summary>
    private static void AddTaskParameters(SqliteCommand command, MassBroadcastTaskInfo task)
    {
        command.Parameters.AddWithValue("$owner", task.OwnerUid);
        command.Parameters.AddWithValue("$name", task.TaskName);
        command.Parameters.AddWithValue("$platform", task.Platform);
        command.Parameters.AddWithValue("$windowId", task.WindowId);
        command.Parameters.AddWithValue("$windowTitle", task.WindowTitle);
        command.Parameters.AddWithValue("$plannedCount", task.PlannedRecipientCount);
        command.Parameters.AddWithValue("$actualCount", task.ActualRecipientCount);
        command.Parameters.AddWithValue("$interval", task.IntervalSeconds);
        command.Parameters.AddWithValue("$plannedStart", DateValue(task.PlannedStartAt));
        command.Parameters.AddWithValue("$actualStart", DateValue(task.ActualStartAt));
        command.Parameters.AddWithValue("$actualCompleted", DateValue(task.ActualCompletedAt));
        command.Parameters.AddWithValue("$status", (int)task.Status);
        command.Parameters.AddWithValue("$manuallyPaused", task.IsManuallyPaused ? 1 : 0);
        command.Parameters.AddWithValue("$nextIndex", Math.Max(0, task.NextRecipientIndex));
        command.Parameters.AddWithValue("$error", task.ErrorMessage ?? string.Empty);
        command.Parameters.AddWithValue("$createdAt", DateValue(task.CreatedAt));
        command.Parameters.AddWithValue("$updatedAt", DateValue(task.UpdatedAt));
    }

    /// <summary>
    /// Ordinals follow the column order of SelectTaskSql, with the manual-pause flag last at 17;
    /// changing either side without the other misreads columns.
    /// </summary>
    private static MassBroadcastTaskInfo ReadTask(SqliteDataReader reader)
        => new()
        {
            TaskId = reader.GetInt64(0),
            OwnerUid = reader.GetString(1),
            TaskName = reader.GetString(2),
            Platform = reader.GetString(3),
            WindowId = reader.GetString(4),
            WindowTitle = reader.GetString(5),
            PlannedRecipientCount = reader.GetInt32(6),
            ActualRecipientCount = reader.GetInt32(7),
            IntervalSeconds = reader.GetInt32(8),
            PlannedStartAt = ParseDate(reader.GetString(9)),
            ActualStartAt = ParseNullableDate(reader, 10),
            ActualCompletedAt = ParseNullableDate(reader, 11),
            Status = ParseStatus(reader.GetInt32(12)),
            NextRecipientIndex = reader.GetInt32(13),
            ErrorMessage = reader.GetString(14),
            CreatedAt = ParseDate(reader.GetString(15)),
            UpdatedAt = ParseDate(reader.GetString(16)),
            IsManuallyPaused = reader.GetInt32(17) != 0
        };

    /// <summary>
    /// Ordinals follow the SELECT list in ListRecipients.
    /// </summary>
    private static MassBroadcastRecipientInfo ReadRecipient(SqliteDataReader reader)
        => new()
        {
            TaskItemId = reader.GetInt64(0),
            TaskId = reader.GetInt64(1),
            ItemIndex = reader.GetInt32(2),
            ContactName = reader.GetString(3),
            ContactId = reader.GetString(4),
            TabId = reader.GetString(5),
            TabTitle = reader.GetString(6),
            ContactType = reader.GetString(7),
            PayloadJson = reader.GetString(8),
            Status = ParseRecipientStatus(reader.GetInt32(9)),
            SentAt = ParseNullableDate(reader, 10),
            ErrorMessage = reader.GetString(11)
        };

    /// <summary>
    /// A stored number outside the enum is read back as NotStarted instead of throwing.
    /// </summary>
    private static MassBroadcastTaskStatus ParseStatus(int value)
        => Enum.IsDefined(typeof(MassBroadcastTaskStatus), value)
            ? (MassBroadcastTaskStatus)value
            : MassBroadcastTaskStatus.NotStarted;

    /// <summary>
    /// A stored number outside the enum is read back as Pending.
    /// </summary>
    private static MassBroadcastRecipientStatus ParseRecipientStatus(int value)
        => Enum.IsDefined(typeof(MassBroadcastRecipientStatus), value)
            ? (MassBroadcastRecipientStatus)value
            : MassBroadcastRecipientStatus.Pending;

    /// <summary>
    /// Dates are stored as round-trip "O" text in the invariant culture, and a null date becomes a
    /// database NULL.
    /// </summary>
    private static object DateValue(DateTime? value)
        => value.HasValue ? value.Value.ToString("O", CultureInfo.InvariantCulture) : DBNull.Value;

    /// <summary>
    /// RoundtripKind keeps the Kind written by DateValue; text that cannot be parsed yields
    /// DateTime.MinValue instead of an exception.
    /// </summary>
    private static DateTime ParseDate(string value)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var result) ? result : DateTime.MinValue;

    private static DateTime? ParseNullableDate(SqliteDataReader reader, int index)
        => reader.IsDBNull(index) ? null : ParseDate(reader.GetString(index));

    private const string ResumableTaskSql = @"actual_completed_at IS NULL AND task_is_manually_paused=0 AND EXISTS
(SELECT 1 FROM tbl_mass_send_task_item AS pending
 WHERE pending.task_id=tbl_mass_send_task.task_id
 AND pending.task_owner_uid=tbl_mass_send_task.task_owner_uid AND pending.item_status=0)";

    /// <summary>
    /// Callers append their own WHERE, ORDER BY and LIMIT clauses to this text, so it ends without
    /// a terminator.
    /// </summary>
    private static readonly string SelectTaskSql = @"SELECT task_id, task_owner_uid, task_name, task_platform,
task_window_id, task_window_title, planned_recipient_count, actual_recipient_count,
interval_seconds, planned_start_at, actual_start_at, actual_completed_at, task_status,
next_recipient_index, error_message, created_at, updated_at, task_is_manually_paused FROM tbl_mass_send_task";
}

/*
 * Defines the activity status set, how a status is worked out from a start/end window, and how it
 * maps to a stored integer, plus plain data records for activities, their events, per-type
 * counters, quick replies and quick-reply usage. ActivityInfo.RefreshStatus feeds its own window
 * into Resolve, so a cancelled activity stays cancelled and a manual pause survives while the
 * window is still open. Statuses are stored as their integer value, and FromStorageValue turns any
 * unknown integer into NotStarted.
 */
using System;
using System.Globalization;

namespace Quaretia.Shared.Data;

public enum ActivityStatus
{
    NotStarted = 0,
    Running = 1,
    Paused = 2,
    Finished = 3,
    Cancelled = 4
}

public static class ActivityStatusExtensions
{
    /// <summary>
    /// Cancelled wins over any time; otherwise start is inclusive and end exclusive: with start
    /// 10:00 and end 12:00, 09:59 gives NotStarted, 10:00 and 11:59 give Running, 12:00 gives
    /// Finished. A null now falls back to local DateTime.Now, so the window should be in local time
    /// too. If endAt is not after startAt, any time from startAt on gives Finished.
    /// </summary>
    public static ActivityStatus Resolve(DateTime startAt, DateTime endAt, bool cancelled, DateTime? now = null)
    {
        if (cancelled)
            return ActivityStatus.Cancelled;

        var current = now ?? DateTime.Now;
        if (current < startAt)
            return ActivityStatus.NotStarted;
        if (current >= endAt)
            return ActivityStatus.Finished;
        return ActivityStatus.Running;
    }

    public static string ToStorageValue(this ActivityStatus status)
    {
        // The invariant culture keeps the stored digits the same under any thread culture; Paused
        // is written as "2".
        return ((int)status).ToString(CultureInfo.InvariantCulture);
    }

    public static ActivityStatus FromStorageValue(int value)
    {
        // An integer outside 0–4, for example 7, yields NotStarted instead of throwing.
        return Enum.IsDefined(typeof(ActivityStatus), value) ? (ActivityStatus)value : ActivityStatus.NotStarted;
    }
}

public sealed class ActivityInfo
{
    public long activity_id { get; set; }
    public string activity_owner_uid { get; set; } = string.Empty;
    public string activity_name { get; set; } = string.Empty;
    public DateTime activity_start_at { get; set; }
    public DateTime activity_end_at { get; set; }
    public ActivityStatus activity_status { get; set; } = ActivityStatus.NotStarted;
    public string activity_created_by { get; set; } = string.Empty;
    public DateTime activity_created_at { get; set; } = DateTime.Now;
    public DateTime activity_updated_at { get; set; } = DateTime.Now;

    public bool IsReadOnly { get; set; }

    public void RefreshStatus(DateTime? now = null)
    {
        // Passing the current Cancelled state as the flag makes Resolve return Cancelled again, so
        // refreshing never lifts a cancellation.
        var resolved = ActivityStatusExtensions.Resolve(
            activity_start_at,
            activity_end_at,
            activity_status == ActivityStatus.Cancelled,
            now);
        // A pause is kept only while the window would say Running; once the end passes it becomes
        // Finished, and before the start it becomes NotStarted.
        if (activity_status == ActivityStatus.Paused && resolved == ActivityStatus.Running)
            return;
        activity_status = resolved;
    }
}

public sealed class ActivityEventInfo
{
    public long event_id { get; set; }
    public long activity_id { get; set; }
    public string activity_owner_uid { get; set; } = string.Empty;
    public string operator_uid { get; set; } = string.Empty;
    public string event_type { get; set; } = string.Empty;
    public string contact_key { get; set; } = string.Empty;
    public DateTime event_at { get; set; } = DateTime.Now;
    /// <summary>
    /// Defaults to 1, so an event weighs one unless a value is set.
    /// </summary>
    public long event_value { get; set; } = 1;
    public string event_source { get; set; } = string.Empty;
}

public sealed class ActivityCounterInfo
{
    public long activity_id { get; set; }
    public string event_type { get; set; } = string.Empty;
    public long event_count { get; set; }
    public long distinct_contact_count { get; set; }
}

public sealed class ActivityQuickReplyInfo
{
    public long reply_id { get; set; }
    public long activity_id { get; set; }
    public string activity_owner_uid { get; set; } = string.Empty;
    public string reply_title { get; set; } = string.Empty;
    public string reply_language { get; set; } = string.Empty;
    public string reply_keywords { get; set; } = string.Empty;
    public string reply_synonyms { get; set; } = string.Empty;
    public string reply_text { get; set; } = string.Empty;
    public int reply_priority { get; set; }
    public bool reply_is_active { get; set; } = true;
    public int reply_version { get; set; } = 1;
    public string reply_created_by { get; set; } = string.Empty;
    public DateTime reply_created_at { get; set; } = DateTime.Now;
    public DateTime reply_updated_at { get; set; } = DateTime.Now;
}

public sealed class ActivityQuickReplyUsageInfo
{
    public long usage_id { get; set; }
    public long activity_id { get; set; }
    public string activity_owner_uid { get; set; } = string.Empty;
    public long reply_id { get; set; }
    public string operator_uid { get; set; } = string.Empty;
    public string contact_key { get; set; } = string.Empty;
    public string matched_keyword { get; set; } = string.Empty;
    public DateTime recommended_at { get; set; } = DateTime.Now;
    public DateTime? used_at { get; set; }
    public DateTime? sent_at { get; set; }
}

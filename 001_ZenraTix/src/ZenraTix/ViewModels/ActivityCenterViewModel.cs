/*
 * Keeps the selected activity id and three observable lists for the UI, filling them from an
 * ActivityService and refreshing them after each successful change. Reload refills Activities,
 * then selects the current id again, and that selection reloads Counters. Recording events and
 * recommending replies do nothing until an activity is selected. Counters can be exported as CSV.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using Quaretia.Shared.Data;
using ZenraTix.Models.Activity;

namespace ZenraTix.ViewModels;

public sealed class ActivityCenterViewModel
{
    private readonly ActivityService _service = new();
    private long _selectedActivityId;
    public ObservableCollection<ActivityInfo> Activities { get; } = [];
    public ObservableCollection<ActivityCounterInfo> Counters { get; } = [];
    public ObservableCollection<ActivityQuickReplyInfo> RecommendedReplies { get; } = [];
    public bool CanManage => _service.CanManage;
    public bool IsReadOnly => !CanManage;

    public void Reload(bool includeCancelled = true)
    {
        Activities.Clear();
        foreach (var activity in _service.ListActivities(includeCancelled)) Activities.Add(activity);
        // Selecting again is what refreshes Counters for the current activity after the list is
        // rebuilt.
        if (_selectedActivityId > 0) SelectActivity(_selectedActivityId);
    }

    public bool SaveActivity(string name, DateTime startAt, DateTime endAt)
    {
        var input = new ActivityInfo { activity_id = _selectedActivityId, activity_name = name?.Trim() ?? string.Empty, activity_start_at = startAt, activity_end_at = endAt };
        var ok = _service.SaveActivity(input) > 0;
        // The id is read back from input after the save, so any id the service writes into it
        // becomes the selection.
        if (ok) { _selectedActivityId = input.activity_id; Reload(); }
        return ok;
    }

    public bool CancelSelectedActivity()
    {
        if (_selectedActivityId <= 0) return false;
        var ok = _service.CancelActivity(_selectedActivityId);
        if (ok) Reload();
        return ok;
    }

    public void SelectActivity(long activityId)
    {
        _selectedActivityId = activityId;
        Counters.Clear();
        foreach (var counter in _service.GetCounters(activityId)) Counters.Add(counter);
    }

    /// <summary>
    /// Returns false without calling the service when no activity is selected.
    /// </summary>
    public bool RecordEvent(string eventType, string contactKey = "", long value = 1, string source = "") =>
        _selectedActivityId > 0 && _service.RecordEvent(_selectedActivityId, eventType, contactKey, value, source);

    public void RecommendReplies(string incomingText, string? language = null)
    {
        RecommendedReplies.Clear();
        if (_selectedActivityId <= 0) return;
        foreach (var reply in _service.RecommendQuickReplies(_selectedActivityId, incomingText, language)) RecommendedReplies.Add(reply);
    }

    public bool SaveQuickReply(ActivityQuickReplyInfo reply)
    {
        // A missing reply id is filled from the selection, but a reply that already has a positive
        // activity id keeps it.
        if (_selectedActivityId > 0 && reply.activity_id <= 0) reply.activity_id = _selectedActivityId;
        var ok = _service.SaveQuickReply(reply) > 0;
        // Refreshes the recommendations with empty incoming text.
        if (ok) RecommendReplies(string.Empty);
        return ok;
    }

    public string ExportCountersCsv()
    {
        var sb = new StringBuilder();
        sb.AppendLine("activity_id,event_type,event_count,distinct_contact_count");
        // Invariant formatting keeps the numbers free of culture separators, such as a decimal
        // comma, that could split a field.
        foreach (var counter in Counters)
            sb.Append(counter.activity_id.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(Escape(counter.event_type)).Append(',')
              .Append(counter.event_count.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(counter.distinct_contact_count.ToString(CultureInfo.InvariantCulture)).AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, quote or line break, and doubles inner quotes, so
    /// a"b,c becomes "a""b,c".
    /// </summary>
    private static string Escape(string value) =>
        value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}

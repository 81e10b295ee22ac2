/*
 * Wraps an ActivityStore opened on the SQLite path so that each call is scoped to the active user.
 * Every member resolves the current scope again and passes its owner uid, or the whole scope, to
 * the store. A child account is mapped to its parent's uid as owner, while the child's own uid
 * stays as operator. As a result, a child reads and records under the parent's activities.
 */
using System;
using System.Collections.Generic;
using Quaretia.Shared.Data;
using ZenraTix.Models.Data;

namespace ZenraTix.Models.Activity
{
    internal sealed class ActivityService
    {
        /// <summary>
        /// The path is passed as a lambda, not a value, so it is not read when the service is
        /// constructed.
        /// </summary>
        private readonly ActivityStore _store = new(() => QiUtil.getSqlitePath());

        public ActivityUserScope GetCurrentScope()
        {
            var user = new Curruser().getActiveCurrUser();
            // With no active user or a blank uid, both uids are empty and the child flag is passed
            // as true.
            if (user is null || string.IsNullOrWhiteSpace(user.curruser_uid))
                return new ActivityUserScope(string.Empty, string.Empty, true);

            // For example, a child with uid C and parent P gets owner P and operator C. A child
            // with a blank parent id falls back to owner C, and a non-child gets C for both.
            var mainUid = user.curruser_ischild && !string.IsNullOrWhiteSpace(user.curruser_parentid)
                ? user.curruser_parentid
                : user.curruser_uid;
            return new ActivityUserScope(mainUid, user.curruser_uid, user.curruser_ischild);
        }

        /// <summary>
        /// This is recomputed from the active user on each access, so it follows user switches.
        /// </summary>
        public bool CanManage => GetCurrentScope().CanManage;

        public long SaveActivity(ActivityInfo activity)
        {
            var scope = GetCurrentScope();
            return _store.SaveActivity(activity, scope);
        }

        public bool CancelActivity(long activityId) => _store.CancelActivity(activityId, GetCurrentScope());

        public IReadOnlyList<ActivityInfo> ListActivities(bool includeCancelled = true)
        {
            var scope = GetCurrentScope();
            // Each loaded activity has RefreshStatus called on it before the list is returned, and
            // GetActivity does the same for a single activity.
            var activities = _store.ListActivities(scope.MainUid, includeCancelled);
            foreach (var activity in activities)
                activity.RefreshStatus();
            return activities;
        }

        public ActivityInfo? GetActivity(long activityId)
        {
            var scope = GetCurrentScope();
            var activity = _store.GetActivity(activityId, scope.MainUid);
            activity?.RefreshStatus();
            return activity;
        }

        public bool RecordEvent(long activityId, string eventType, string contactKey = "", long value = 1, string source = "")
        {
            var scope = GetCurrentScope();
            // Without an owner uid nothing is written and false is returned. The event timestamp
            // is local time, not UTC.
            if (string.IsNullOrWhiteSpace(scope.MainUid)) return false;
            return _store.RecordEvent(new ActivityEventInfo
            {
                activity_id = activityId,
                activity_owner_uid = scope.MainUid,
                operator_uid = scope.OperatorUid,
                event_type = eventType,
                contact_key = contactKey,
                event_value = value,
                event_source = source,
                event_at = DateTime.Now
            });
        }

        public IReadOnlyList<ActivityCounterInfo> GetCounters(long activityId)
        {
            var scope = GetCurrentScope();
            return _store.GetCounters(activityId, scope.MainUid);
        }

        public long SaveQuickReply(ActivityQuickReplyInfo reply)
        {
            return _store.SaveQuickReply(reply, GetCurrentScope());
        }

        public IReadOnlyList<ActivityQuickReplyInfo> ListQuickReplies(long activityId, bool includeInactive = false)
        {
            var scope = GetCurrentScope();
            return _store.ListQuickReplies(activityId, scope.MainUid, includeInactive);
        }

        public IReadOnlyList<ActivityQuickReplyInfo> RecommendQuickReplies(
            long activityId,
            string incomingText,
            string? language = null,
            int maxResults = 5)
        {
            var scope = GetCurrentScope();
            return _store.RecommendQuickReplies(activityId, scope.MainUid, incomingText, language, maxResults);
        }

        public bool RecordQuickReplyUsage(ActivityQuickReplyUsageInfo usage)
        {
            var scope = GetCurrentScope();
            // Owner and operator are filled from the current scope only when the caller left them
            // blank, so values set explicitly are kept.
            if (string.IsNullOrWhiteSpace(usage.activity_owner_uid))
                usage.activity_owner_uid = scope.MainUid;
            if (string.IsNullOrWhiteSpace(usage.operator_uid))
                usage.operator_uid = scope.OperatorUid;
            return _store.RecordQuickReplyUsage(usage);
        }
    }
}

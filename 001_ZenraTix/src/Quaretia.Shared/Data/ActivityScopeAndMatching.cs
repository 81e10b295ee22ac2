/*
 * Holds a user scope value that allows management only for a non-child user with a non-blank main
 * uid, and ranks quick replies against incoming text. Recommend normalizes the text and language,
 * skips inactive, empty or other-language replies, scores each reply by keyword or synonym hits
 * from SplitTerms plus a clamped priority, and returns the best-ranked replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quaretia.Shared.Data;

public readonly record struct ActivityUserScope(string MainUid, string OperatorUid, bool IsChild)
{
    public bool CanManage => !IsChild && !string.IsNullOrWhiteSpace(MainUid);
}

public static class ActivityQuickReplyMatcher
{
    public static IReadOnlyList<ActivityQuickReplyInfo> Recommend(
        IEnumerable<ActivityQuickReplyInfo> replies,
        string? incomingText,
        string? language = null,
        int maxResults = 5)
    {
        if (string.IsNullOrWhiteSpace(incomingText))
            return Array.Empty<ActivityQuickReplyInfo>();

        var normalizedText = Normalize(incomingText);
        var normalizedLanguage = Normalize(language ?? string.Empty);
        var scored = new List<(ActivityQuickReplyInfo Reply, int Score)>();

        foreach (var reply in replies)
        {
            if (!reply.reply_is_active || string.IsNullOrWhiteSpace(reply.reply_text))
                continue;

            var replyLanguage = Normalize(reply.reply_language);
            // The language filter applies only when both the requested and the reply language are
            // non-empty, so a blank on either side passes.
            if (!string.IsNullOrEmpty(normalizedLanguage) && !string.IsNullOrEmpty(replyLanguage) &&
                !string.Equals(normalizedLanguage, replyLanguage, StringComparison.OrdinalIgnoreCase))
                continue;

            // The score is a maximum, not a sum: any keyword hit gives 100 and a synonym-only hit
            // gives 80, and extra hits add nothing.
            var score = 0;
            foreach (var keyword in SplitTerms(reply.reply_keywords))
            {
                if (normalizedText.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                    score = Math.Max(score, 100);
            }

            foreach (var synonym in SplitTerms(reply.reply_synonyms))
            {
                if (normalizedText.Contains(synonym, StringComparison.OrdinalIgnoreCase))
                    score = Math.Max(score, 80);
            }

            if (score <= 0)
                continue;

            // A keyword hit with priority 70 gives 100+50=150, while a synonym hit with priority
            // -60 gives 80-50=30 and is still kept.
            score += Math.Clamp(reply.reply_priority, -50, 50);
            scored.Add((reply, score));
        }

        // Ties are broken by the raw, unclamped priority, then by title ignoring case.
        return scored
            .OrderByDescending(item => item.Score)
            .ThenByDescending(item => item.Reply.reply_priority)
            .ThenBy(item => item.Reply.reply_title, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, maxResults))
            .Select(item => item.Reply)
            .ToList();
    }

    public static IReadOnlyList<string> SplitTerms(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Array.Empty<string>();

        // Terms are trimmed, lowercased and deduplicated, and blank pieces are dropped.
        return value
            .Split(new[] { ',', ';', '\n', '\r', '|', '，', '、' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(Normalize)
            .Where(term => term.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Null becomes an empty string, so nullable reply fields can be passed in directly.
    /// </summary>
    private static string Normalize(string value)
        => (value ?? string.Empty).Trim().ToLowerInvariant();
}

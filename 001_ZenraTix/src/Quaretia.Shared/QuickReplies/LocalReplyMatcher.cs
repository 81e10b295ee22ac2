/*
 * Matches incoming text and slash-typed tokens against locally stored quick replies and keyword
 * rules, and normalizes the keyword, platform and language strings those rules carry. All
 * comparisons run on text passed through Normalize, so stored values and input meet in the same
 * compatibility-folded, trimmed, upper-case form. Match filters rules by platform, language and
 * keyword terms and ranks hits by how many terms matched; MatchSlash and FindShortcut resolve
 * shortcuts. ReplyImportPreview collects parsed replies, rules and errors before an import is
 * allowed.
 */
using System.Globalization;
using System.Text;

namespace Quaretia.Shared.QuickReplies;

public static class LocalReplyMatcher
{
    /// <summary>
    /// Numeric language keys are looked up only after NormalizeLanguage has upper-cased the value
    /// and turned underscores into hyphens; a key found here is replaced by its tag before any
    /// language comparison.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NumericLanguages = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["1011"] = "ZH-CN",
        ["1012"] = "ZH-TW",
        ["1021"] = "EN",
        ["1022"] = "EN-GB",
        ["1023"] = "EN-US",
        ["1024"] = "JA",
        ["1026"] = "FR",
        ["1027"] = "ES",
        ["1029"] = "DE",
        ["1031"] = "RU",
        ["1032"] = "PT",
        ["1033"] = "PT-BR",
        ["1034"] = "PT-PT",
        ["1035"] = "ID",
        ["1050"] = "VI",
        ["1051"] = "TH",
        ["1053"] = "AR",
    };

    /// <summary>
    /// Terms found here are dropped from a rule's term list before matching, so a rule made only of
    /// these never fires.
    /// </summary>
    private static readonly HashSet<string> LowSignal = new(StringComparer.Ordinal)
    {
        "好", "好的", "嗯", "恩", "哦", "噢", "是", "对", "行", "收到", "谢谢",
        "OK", "OKAY", "YES", "THANKS", "THANK YOU", "THX", "NOTED",
    };

    /// <summary>
    /// Splits on pipes, newlines, semicolons, commas, spaces and tabs (full-width comma and
    /// semicolon included), normalizes each piece and keeps the first of any duplicates, so
    /// "refund, Refund|price" yields ["REFUND", "PRICE"]. Null gives an empty list; because spaces
    /// split too, a multi-word phrase becomes separate terms.
    /// </summary>
    public static IReadOnlyList<string> Terms(string terms)
    {
        return (terms ?? string.Empty)
            .Normalize(NormalizationForm.FormKC)
            .Replace('，', ',')
            .Replace('；', ';')
            .Split(['|', '\n', '\r', ';', ',', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(Normalize)
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Throws on null, so callers pass string.Empty where a value may be missing.
    /// </summary>
    public static string Normalize(string value) => value.Normalize(NormalizationForm.FormKC).Trim().ToUpperInvariant();

    /// <summary>
    /// Gives the stored, comma-joined form of a keyword list, e.g. " a;B ,a" becomes "A,B".
    /// </summary>
    public static string NormalizeKeywordText(string value)
    {
        return string.Join(",", Terms(value ?? string.Empty));
    }

    /// <summary>
    /// Example: "whatsapp; telegram_k, TG" maps to WA, TG, TG and the case-insensitive Distinct
    /// leaves "WA,TG". "Telegram" keeps its own spelling here, so it is not merged with "TG".
    /// </summary>
    public static string NormalizePlatformList(string value)
    {
        var platforms = (value ?? string.Empty)
            .Split([',', ';', '|', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .Select(NormalizePlatformSelection)
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return string.Join(",", platforms);
    }

    /// <summary>
    /// Blank counts as supported because an empty selection means every platform in
    /// PlatformMatches.
    /// </summary>
    public static bool IsSupportedPlatform(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }
        var normalized = NormalizePlatformSelection(value);
        return normalized is "WA" or "TG" or "Telegram" or "Line";
    }

    /// <summary>
    /// Both sides go through CanonicalPlatform, so a selection of "Telegram" matches a runtime of
    /// "TG" or "telegram_a". An empty selection matches everything, but an unknown runtime (blank)
    /// matches nothing.
    /// </summary>
    public static bool PlatformMatches(string selection, string runtimePlatform)
    {
        if (string.IsNullOrWhiteSpace(selection))
        {
            return true;
        }
        var runtime = CanonicalPlatform(runtimePlatform);
        if (runtime.Length == 0)
        {
            return false;
        }
        return selection
            .Split([',', ';', '|', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .Select(CanonicalPlatform)
            .Any(x => x.Length > 0 && x == runtime);
    }

    /// <summary>
    /// Unlike NormalizePlatformSelection, every Telegram spelling folds to "TG" and Line to
    /// upper-case "LINE", so this form is meant for equality checks rather than display.
    /// </summary>
    private static string CanonicalPlatform(string value)
    {
        var normalized = Normalize(value ?? string.Empty).Replace('_', '-');
        return normalized switch
        {
            "WA" or "WHATSAPP" => "WA",
            "TG" or "TELEGRAM" or "TELEGRAM-K" or "TELEGRAM-A" => "TG",
            "LINE" or "LINEBIZ" => "LINE",
            _ => normalized,
        };
    }

    /// <summary>
    /// Produces the display spelling stored in platform lists; unrecognized names pass through
    /// upper-cased with hyphens.
    /// </summary>
    private static string NormalizePlatformSelection(string value)
    {
        var normalized = Normalize(value ?? string.Empty).Replace('_', '-');
        return normalized switch
        {
            "WA" or "WHATSAPP" => "WA",
            "TG" => "TG",
            "TELEGRAM" => "Telegram",
            "TELEGRAM-K" or "TELEGRAM-A" => "TG",
            "LINE" or "LINEBIZ" => "Line",
            _ => normalized,
        };
    }

    public static bool IsLowSignal(string term) => LowSignal.Contains(Normalize(term));

    /// <summary>
    /// Returns null unless the trimmed input starts with '/'. The reply's Shortcut is compared when
    /// set, otherwise its Code; ties prefer scope exactly "company", then higher Priority, then the
    /// ordinal smallest Key.
    /// </summary>
    public static LocalQuickReply? FindShortcut(IEnumerable<LocalQuickReply> replies, string input)
    {
        var value = (input ?? string.Empty).Trim();
        if (!value.StartsWith('/'))
        {
            return null;
        }
        var shortcut = Normalize(value[1..]);
        if (shortcut.Length == 0)
        {
            return null;
        }
        return replies
            .Where(x => x.Enabled && !string.IsNullOrWhiteSpace(x.Text))
            .Where(x => Normalize(x.Shortcut.Length > 0 ? x.Shortcut : x.Code) == shortcut)
            .OrderByDescending(x => x.Scope == "company")
            .ThenByDescending(x => x.Priority)
            .ThenBy(x => x.Key, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// Three tiers are tried in order: replies whose shortcut or code equals the query (second flag
    /// true), then any whose shortcut or code starts with it (both flags false), then a text search
    /// over Title and Text (third flag true). With token "/ref", a reply coded "REF" wins outright
    /// over one coded "REFUND".
    /// </summary>
    public static QuickReplySlashMatch MatchSlash(IEnumerable<LocalQuickReply> replies, string token, string? preferredLanguage = null)
    {
        var query = Normalize((token ?? string.Empty).Trim().TrimStart('/'));
        if (query.Length == 0)
        {
            return new QuickReplySlashMatch([], false, false);
        }

        var enabled = replies
            .Where(x => x.Enabled && !string.IsNullOrWhiteSpace(x.Text))
            .ToList();
        var prefix = enabled
            .Where(x => ShortcutValues(x).Any(candidate => candidate.StartsWith(query, StringComparison.Ordinal)))
            .ToList();
        if (prefix.Any(x => ShortcutValues(x).Any(candidate => candidate.Equals(query, StringComparison.Ordinal))))
        {
            return new QuickReplySlashMatch(OrderByLanguage(
                prefix.Where(x => ShortcutValues(x).Any(candidate => candidate.Equals(query, StringComparison.Ordinal))),
                preferredLanguage), true, false);
        }
        if (prefix.Count > 0)
        {
            return new QuickReplySlashMatch(OrderByLanguage(prefix, preferredLanguage), false, false);
        }
        return new QuickReplySlashMatch(
            OrderByLanguage(
                enabled.Where(x => ContainsIgnoreCase(x.Title, query) || ContainsIgnoreCase(x.Text, query)),
                preferredLanguage),
            false,
            true);
    }

    /// <summary>
    /// Shortcut and Code are both normalized and stripped of a leading '/', blanks removed and a
    /// duplicate collapsed, so a reply can yield zero, one or two values.
    /// </summary>
    public static IReadOnlyList<string> ShortcutValues(LocalQuickReply reply)
    {
        return new[] { reply.Shortcut, reply.Code }
            .Select(value => Normalize(value ?? string.Empty).TrimStart('/'))
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The query is already normalized, so normalizing the value makes this an upper-case ordinal
    /// search.
    /// </summary>
    private static bool ContainsIgnoreCase(string value, string query)
    {
        return !string.IsNullOrWhiteSpace(value) && Normalize(value).Contains(query, StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps only the replies with the lowest LanguageScore and drops the rest, so with preferred
    /// "FR" and both French and English replies only the French ones return; with no French reply,
    /// English ones survive and Chinese ones are dropped.
    /// </summary>
    private static IReadOnlyList<LocalQuickReply> OrderByLanguage(IEnumerable<LocalQuickReply> replies, string? preferredLanguage)
    {
        var values = replies.ToList();
        if (values.Count == 0)
        {
            return values;
        }
        var best = values.Min(x => LanguageScore(x.Language, preferredLanguage));
        return values
            .Where(x => LanguageScore(x.Language, preferredLanguage) == best)
            .OrderByDescending(x => x.Scope.Equals("company", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(x => x.Priority)
            .ThenBy(x => x.Title, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Key, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Lower is better: 0 when the reply language matches the preferred one by LanguageMatches, 1
    /// for any English tag, 2 for any Chinese tag, 3 otherwise, including a blank language.
    /// </summary>
    private static int LanguageScore(string language, string? preferred)
    {
        var value = NormalizeLanguage(language);
        var preferredValue = NormalizeLanguage(preferred ?? string.Empty);
        if (preferredValue.Length > 0 && value.Length > 0 && LanguageMatches(value, preferredValue))
        {
            return 0;
        }
        if (value is "EN" or "EN-US" or "EN-GB" || value.StartsWith("EN-", StringComparison.Ordinal))
        {
            return 1;
        }
        if (value is "ZH" or "ZH-CN" or "ZH-HANS" || value.StartsWith("ZH-", StringComparison.Ordinal))
        {
            return 2;
        }
        return 3;
    }

    /// <summary>
    /// Enabled replies with text are indexed by Key, and ToDictionary throws if two of them share a
    /// key. A rule is skipped when disabled, on another platform, pointing at an absent reply, in a
    /// mismatched language, or left with no terms after low-signal removal.
    /// </summary>
    public static IReadOnlyList<ReplyRuleMatch> Match(IEnumerable<LocalQuickReply> replies, IEnumerable<LocalReplyRule> rules, string platform, string text, string? messageLanguage = null)
    {
        var byKey = replies.Where(x => x.Enabled && !string.IsNullOrWhiteSpace(x.Text)).ToDictionary(x => x.Key);
        var input = Normalize(text);
        if (input.Length == 0)
        {
            return [];
        }

        var actualLanguage = NormalizeLanguage(messageLanguage ?? string.Empty);
        var matches = new List<ReplyRuleMatch>();
        foreach (var rule in rules)
        {
            if (!rule.Enabled || !PlatformMatches(rule.Platform, platform) || !byKey.ContainsKey(rule.ReplyKey))
            {
                continue;
            }

            var requiredLanguage = NormalizeLanguage(rule.TriggerLanguage);
            // The language filter applies only when both rule and message carry a language, so an
            // unknown message language lets every rule through.
            if (requiredLanguage.Length > 0 && actualLanguage.Length > 0 && !LanguageMatches(requiredLanguage, actualLanguage))
            {
                continue;
            }

            var parsedTerms = Terms(rule.Terms);
            var terms = parsedTerms.Where(x => !IsLowSignal(x)).ToList();
            if (terms.Count == 0)
            {
                continue;
            }

            // MatchMode values other than "exact" and "contains" count nothing, so such rules are
            // skipped below.
            var matchCount = terms.Count(term =>
                rule.MatchMode == "exact"
                    ? input == term
                    : rule.MatchMode == "contains"
                        && ContainsTerm(input, term));

            if (matchCount == 0)
            {
                continue;
            }
            // Example: terms REFUND and PRICE with input "I WANT A REFUND" gives 1 of 2, ratio
            // 0.5; ranking uses this ratio before raw count, so one full match outranks two of
            // four.
            var ratio = (double)matchCount / terms.Count;
            matches.Add(new ReplyRuleMatch(rule, byKey[rule.ReplyKey], ratio, matchCount, terms.Count));
        }

        return matches
            .OrderByDescending(x => x.MatchRatio)
            .ThenByDescending(x => x.MatchCount)
            .ThenByDescending(x => x.Rule.Priority)
            .ThenByDescending(x => x.Reply.Priority)
            .ThenBy(x => x.Rule.Key, StringComparer.Ordinal)
            .ToList();
    }

    private static string NormalizeLanguage(string value)
    {
        var normalized = Normalize(value ?? string.Empty).Replace('_', '-');
        return NumericLanguages.TryGetValue(normalized, out var canonical) ? canonical : normalized;
    }

    /// <summary>
    /// A single CJK character term matches only when it is the entire input, so short words do not
    /// fire inside longer sentences.
    /// </summary>
    private static bool ContainsTerm(string input, string term)
    {
        if (term.Length == 1 && IsCjk(term[0]))
        {
            return input == term;
        }
        // Terms with Latin letters or digits must sit on token boundaries, so "OK" is not found in
        // "BOOK" but is in "OK!"; other terms match anywhere.
        var requiresBoundary = term.Any(IsLatinOrNumber);
        var index = 0;
        while ((index = input.IndexOf(term, index, StringComparison.Ordinal)) >= 0)
        {
            if (!requiresBoundary)
            {
                return true;
            }
            var end = index + term.Length;
            // The boundary is checked only on a side where the term's own edge character is a
            // token character, so a term ending in punctuation needs no boundary there.
            var leftBoundary = !IsTokenCharacter(term[0]) || index <= 0 || !IsTokenCharacter(input[index - 1]);
            var rightBoundary = !IsTokenCharacter(term[^1]) || end >= input.Length || !IsTokenCharacter(input[end]);
            if (leftBoundary && rightBoundary)
            {
                return true;
            }
            // Steps one character forward so overlapping later occurrences are still tested.
            index++;
        }
        return false;
    }

    private static bool IsLatinOrNumber(char c)
    {
        return char.IsDigit(c)
            || c is >= 'a' and <= 'z' or >= 'A' and <= 'Z'
            || c is >= '\u00C0' and <= '\u024F'
            || c is >= '\u1E00' and <= '\u1EFF';
    }

    private static bool IsTokenCharacter(char c)
    {
        return char.IsLetterOrDigit(c)
            || c == '_'
            || char.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark;
    }

    private static bool IsCjk(char c) => c is >= '\u3400' and <= '\u4DBF' or >= '\u4E00' and <= '\u9FFF' or >= '\uF900' and <= '\uFAFF';

    /// <summary>
    /// Falls back to primary subtags, so "EN-GB" matches "EN-US"; a one-letter primary never
    /// matches this way.
    /// </summary>
    private static bool LanguageMatches(string left, string right)
    {
        if (left.Equals(right, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        var leftPrimary = left.Split('-', 2)[0];
        var rightPrimary = right.Split('-', 2)[0];
        return leftPrimary.Length > 1 && leftPrimary.Equals(rightPrimary, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Built during import parsing; IgnoredRows is set only within the assembly.
/// </summary>
public sealed class ReplyImportPreview
{
    public List<LocalQuickReply> Replies { get; } = new();
    public List<LocalReplyRule> Rules { get; } = new();
    public List<string> Errors { get; } = new();
    public int IgnoredRows { get; internal set; }
    /// <summary>
    /// Import needs at least one reply and no errors; rules alone are not enough.
    /// </summary>
    public bool CanImport => Errors.Count == 0 && Replies.Count > 0;
    public string Summary => $"话术 {Replies.Count} 条，规则 {Rules.Count} 条，错误 {Errors.Count} 条";
}

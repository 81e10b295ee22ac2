/*
 * Decides what client-side lead data may leave the device and in what redacted form. It normalises
 * platform names and identities, and masks phone numbers, display names and account names into a
 * single bounded star run between short visible anchors. It also validates or tightens masks that
 * the device supplies. Keyword-matching methods pick the activity and rule for a message after
 * filtering on enabled state, time window, platform, rule qualifiers and account scope. When the
 * main account belongs to several candidate activities, only activities that include it are kept.
 * The methods keep no state; each result depends only on its arguments and the `LeadSettings`
 * passed in.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Quaretia.Shared.Leads;

/// <summary>
/// Applies account-level client raw-data redaction before a backend upload item is written.
/// </summary>
public static class LeadPrivacy
{
    /// <summary>
    /// Normalises client-visible platform names to the stable upload contract tokens.
    /// </summary>
    public static string Platform(string value) => (value ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "wa" or "whatsapp" => "whatsapp", "tg" or "telegram" => "telegram",
        _ => string.Empty
    };

    /// <summary>
    /// Checks that a value is a platform-stable identity.
    /// </summary>
    public static bool IsStableIdentity(string platform, string value) =>
        platform == "whatsapp" && Regex.IsMatch(value ?? "", @"\Awa:jid:(?:[1-9][0-9]{2,19}@(c\.us|s\.whatsapp\.net)|[A-Za-z0-9._-]{1,128}@lid)\z")
        || platform == "telegram" && Regex.IsMatch(value ?? "", @"\Atg:user:[1-9][0-9]{0,19}\z");

    /// <summary>
    /// Returns the direct-chat user JID spelling ending in @c.us.
    /// Group and newer account identifiers are returned unchanged.
    /// </summary>
    public static string CanonicalIdentity(string platform, string value) =>
        platform == "whatsapp" && value.EndsWith("@s.whatsapp.net", StringComparison.Ordinal) ? value[..^15] + "@c.us" : value;

    /// <summary>
    /// Extracts the direct-chat phone-number digits from a client-owned identity.
    /// </summary>
    public static string PhoneFromIdentity(string platform, string identity) =>
        platform != "whatsapp" ? string.Empty : Regex.Match(identity ?? "", @"\Awa:jid:([1-9][0-9]{2,19})@(c\.us|s\.whatsapp\.net)\z") is { Success: true } match ? match.Groups[1].Value : string.Empty;

    /// <summary>
    /// Masks a phone number's digits using the configured visible prefix and suffix.
    /// </summary>
    public static string MaskPhone(string phone, LeadSettings settings)
    {
        // Blank or whitespace input yields empty rather than a mask, so callers can treat empty as
        // "nothing to show".
        if (string.IsNullOrWhiteSpace(phone)) return string.Empty;
        // Only ASCII digits survive, so "+86 138-1234-5678" becomes "8613812345678" (13 digits)
        // before masking.
        string digits = new(phone.Where(char.IsAsciiDigit).ToArray());
        // More than 20 digits is not treated as a phone number; it is dropped rather than partly
        // revealed.
        if (digits.Length == 0 || digits.Length > 20) return string.Empty;
        // With prefix 3, suffix 4 and the 13 digits above, MaskValue returns "861" plus 6 stars
        // plus "5678". The "+" is added only when the country code may be shown.
        return (settings.ShowCountryCode ? "+" : "") + MaskValue(digits, settings.PhonePrefixVisible, settings.PhoneSuffixVisible,
            settings.ShortIdentifierFallback);
    }

    /// <summary>
    /// Masks a messaging-account display name using the separate identity configuration.
    /// Telegram code-only mode deliberately returns no name, and no empty configuration
    /// implicitly re-enables a complete name.
    /// </summary>
    public static string MaskDisplayName(string platform, string name, LeadSettings settings)
    {
        // Any platform other than the two normalised tokens yields no name, so callers must pass
        // the output of Platform().
        bool supported = platform is "whatsapp" or "telegram";
        if (!supported || platform == "telegram" && settings.TelegramDisplayMode == "code") return string.Empty;
        // Stars are removed first so a real name cannot add to, or pass itself off as, the
        // generated mask run.
        string safe = (name ?? string.Empty).Trim().Replace("*", string.Empty);
        // Names with control, separator or most format characters are rejected outright instead of
        // being cleaned.
        if (safe.Length == 0 || safe.Length > 1024 || !SafeDisplay(safe)) return string.Empty;
        // WhatsApp names reuse the phone anchor allowances; only Telegram has separate name
        // allowances.
        int prefix = platform == "telegram" ? settings.TelegramPrefixVisible : settings.PhonePrefixVisible;
        int suffix = platform == "telegram" ? settings.TelegramSuffixVisible : settings.PhoneSuffixVisible;
        return MaskValue(safe, prefix, suffix, settings.ShortIdentifierFallback);
    }

    /// <summary>
    /// Produces the non-personal main-account display string with a fixed-length mask.
    /// </summary>
    public static string MaskAccountName(string name)
    {
        // A single leading '@' is stripped, so "@alice_1" and "alice_1" mask the same way.
        string trimmed = (name ?? string.Empty).Trim();
        if (trimmed.StartsWith('@')) trimmed = trimmed[1..];
        // Only 1 to 32 ASCII letters, digits and underscores are accepted; anything else returns
        // empty.
        if (trimmed.Length == 0 || trimmed.Length > 32 || trimmed.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_')) return string.Empty;
        // The mask is always four stars whatever the length: "ab" stays "ab", "abc" gives
        // "a****c", and "alice_1" gives "al****_1".
        return trimmed.Length <= 2 ? trimmed : trimmed.Length <= 4
            ? trimmed[0] + "****" + trimmed[^1] : trimmed[..2] + "****" + trimmed[^2..];
    }

    /// <summary>Accepts only a value the backend can store and validate as account identity display text.</summary>
    public static bool ValidAccountDisplay(string value) =>
        value is not null && value.Length <= 128 &&
        (value.Length == 0 || SafeDisplay(value));

    /// <summary>
    /// Prefers the incoming display text, but never replaces an existing
    /// non-phone display with a bare phone number.
    /// </summary>
    public static string PreferAccountDisplay(string? current, string? incoming)
    {
        // A phone display is '+' followed only by digits, 4 to 21 characters in total, such as
        // "+8613812345678".
        bool IsPhone(string value) => value.Length is >= 4 and <= 21 && value.StartsWith('+') && value.AsSpan(1).IndexOfAnyExceptInRange('0', '9') < 0;
        // The 128-character limit in ValidAccountDisplay applies to the untrimmed value; trimming
        // happens only after it passes.
        string existing = !string.IsNullOrWhiteSpace(current) && ValidAccountDisplay(current) ? current!.Trim() : string.Empty;
        string supplied = !string.IsNullOrWhiteSpace(incoming) && ValidAccountDisplay(incoming) ? incoming!.Trim() : string.Empty;
        if (supplied.Length == 0) return existing;
        // Given existing "Alice" and incoming "+8613812345678", "Alice" is kept. Any other valid
        // incoming value, including a phone replacing a phone, wins.
        return existing.Length > 0 && IsPhone(supplied) && !IsPhone(existing) ? existing : supplied;
    }

    /// <summary>Accepts the backend wire contract for an optional non-reversible phone mask.</summary>
    public static bool ValidAccountMask(string? value)
    {
        // Null means the field is malformed; empty means no mask and is accepted.
        if (value is null || value.Length > 64) return false;
        if (value.Length == 0) return true;
        if (value.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '*' && c != '_')) return false;
        int first = value.IndexOf('*');
        int last = value.LastIndexOf('*');
        // Without stars the value must be at most two characters, the same short form
        // MaskAccountName returns unchanged.
        if (first < 0) return value.Length <= 2;
        // Stars must form one contiguous run of at least four, with at most two characters on each
        // side. "ab****cd" passes, "abc****" fails, and "a*b***" fails because 'b' sits inside the
        // run.
        return last - first + 1 >= 4 && !value[first..(last + 1)].Any(character => character != '*') &&
            value[..first].Length <= 2 && value[(last + 1)..].Length <= 2;
    }

    /// <summary>Keeps phone redaction to a non-reversible prefix, masked interior and bounded suffix.</summary>
    public static string RestrictPhoneMask(string? value, LeadSettings settings)
    {
        // Empty input stays empty; an invalid shape is replaced by a bare four-star mask rather
        // than rejected.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (!ValidPhoneMask(value)) return "****";
        // A leading '+' is kept only when the settings allow the country code to be shown.
        string prefix = value.StartsWith('+') && settings.ShowCountryCode ? "+" : string.Empty;
        string digits = value.TrimStart('+');
        // ValidPhoneMask guarantees at least four contiguous stars, so first and last are never -1
        // here.
        int first = digits.IndexOf('*');
        int last = digits.LastIndexOf('*');
        // Visible digits are limited both by what the device sent and by the settings, clamped to
        // 0..9, so a mask can only lose digits here, never gain them.
        int allowedPrefix = Math.Min(first, Math.Clamp(settings.PhonePrefixVisible, 0, 9));
        int allowedSuffix = Math.Min(digits.Length - last - 1, Math.Clamp(settings.PhoneSuffixVisible, 0, 9));
        string head = digits[..allowedPrefix];
        // The star count absorbs any hidden digits. "861****5678" with prefix 2 and suffix 4 gives
        // head "86", 5 stars and tail "5678", i.e. "86*****5678".
        string mask = new('*', Math.Clamp(digits.Length - allowedPrefix - allowedSuffix, 4, 20));
        string tail = allowedSuffix == 0 ? string.Empty : digits[^allowedSuffix..];
        return prefix + head + mask + tail;
    }

    /// <summary>Bounds an account name to the configured surrounding text-element allowances.</summary>
    private static string MaskValue(string value, int prefix, int suffix, bool fallback)
    {
        // Counting text elements rather than chars keeps an emoji or a base letter with combining
        // marks whole, so the cut never splits one.
        string[] elements = TextElements(value);
        prefix = Math.Clamp(prefix, 0, 9); suffix = Math.Clamp(suffix, 0, 9);
        // One or two elements are never shown in full: "Al" becomes "A****", or "****" when no
        // prefix is allowed.
        if (elements.Length <= 2) return prefix <= 0 ? "****" : elements[0] + "****";
        // When the anchors would cover the whole value, each side drops to one element if fallback
        // is on, otherwise to none. "Anna" with prefix 3 and suffix 2 gives "A****a" or "****".
        if (elements.Length <= prefix + suffix) { prefix = fallback && prefix > 0 ? 1 : 0; suffix = fallback && suffix > 0 ? 1 : 0; }
        // The star run is 4 to 20 long whatever the hidden length, so a long name cannot give a
        // precise length.
        int mask = Math.Clamp(elements.Length - prefix - suffix, 4, 20);
        string result = string.Concat(elements.Take(prefix)) + new string('*', mask) + string.Concat(elements.Skip(elements.Length - suffix));
        // Results over 128 chars, possible with wide text elements, collapse to "****".
        return result.Length <= 128 ? result : "****";
    }

    /// <summary>
    /// Restricts a device-supplied phone mask to a bounded, non-identifying shape.
    /// </summary>
    public static bool ValidPhoneMask(string? value) => value is not null && (value == "" ||
        Regex.IsMatch(value, @"\A\+?[0-9]{0,9}\*{4,20}[0-9]{0,9}\z") && value.Count(char.IsAsciiDigit) <= 18);

    /// <summary>
    /// Restricts an account-name mask to visible character data with bounded leading
    /// and trailing anchors around exactly one non-identifying star run.
    /// </summary>
    public static bool ValidNameMask(string? value) => value is not null && (value == "" ||
        TryNameMask(value, out string[] before, out string[] after) && before.Length <= 9 && after.Length <= 9);

    /// <summary>
    /// Checks that a name mask's visible anchors stay within the configured platform allowances.
    /// </summary>
    public static bool NameMaskAllowed(string platform, string value, LeadSettings settings)
    {
        if (value == "") return true;
        bool supported = platform is "whatsapp" or "telegram";
        if (!supported || platform == "telegram" && settings.TelegramDisplayMode == "code" ||
            !ValidNameMask(value) || !TryNameMask(value, out string[] before, out string[] after)) return false;
        return before.Length <= (platform == "telegram" ? settings.TelegramPrefixVisible : settings.PhonePrefixVisible) &&
            after.Length <= (platform == "telegram" ? settings.TelegramSuffixVisible : settings.PhoneSuffixVisible);
    }

    /// <summary>Keeps account-name redaction to bounded anchors around a non-identifying mask run.</summary>
    public static string RestrictNameMask(string platform, string value, LeadSettings settings)
    {
        if (value == "" || platform == "telegram" && settings.TelegramDisplayMode == "code") return "";
        if (!ValidNameMask(value) || !TryNameMask(value, out string[] before, out string[] after)) return "****";
        int visibleBefore = Math.Min(before.Length, Math.Clamp(platform == "telegram"
            ? settings.TelegramPrefixVisible : settings.PhonePrefixVisible, 0, 9));
        int visibleAfter = Math.Min(after.Length, Math.Clamp(platform == "telegram"
            ? settings.TelegramSuffixVisible : settings.PhoneSuffixVisible, 0, 9));
        int first = value.IndexOf('*');
        int last = value.LastIndexOf('*');
        int visibleMask = Math.Clamp(last - first + 1 + before.Length - visibleBefore + after.Length - visibleAfter,
            4, 20);
        return string.Concat(before.Take(visibleBefore)) + new string('*', visibleMask) + string.Concat(after.Skip(after.Length - visibleAfter));
    }

    /// <summary>
    /// Parses a name mask into the text elements before and after its star run; the outputs are
    /// meaningful only when it returns true.
    /// </summary>
    private static bool TryNameMask(string value, out string[] before, out string[] after)
    {
        before = after = Array.Empty<string>();
        // Applies the same character rules as MaskDisplayName output, plus a 128-char cap.
        if (value.Length > 128 || !SafeDisplay(value)) return false;
        int first = value.IndexOf('*'), last = value.LastIndexOf('*');
        // Because first and last are the outermost stars, every star must lie in one run of 4 to
        // 20, so the anchors themselves never contain '*'.
        if (first < 0 || last - first + 1 is < 4 or > 20 ||
            value[first..(last + 1)].Any(c => c != '*')) return false;
        before = TextElements(value[..first]); after = TextElements(value[(last + 1)..]);
        return true;
    }

    /// <summary>
    /// Splits a string into text elements with the standard .NET enumerator; an empty string yields
    /// an empty array.
    /// </summary>
    private static string[] TextElements(string value)
    {
        List<string> result = [];
        TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(value);
        while (enumerator.MoveNext()) result.Add(enumerator.GetTextElement());
        return [.. result];
    }

    /// <summary>Rejects control, line and paragraph separator, and zero-width format characters from claimed account names.</summary>
    private static bool SafeDisplay(string value) => value.EnumerateRunes().All(r =>
        r.Value != 0xFFFD && Rune.GetUnicodeCategory(r) is not
        (UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Control) &&
        (Rune.GetUnicodeCategory(r) != UnicodeCategory.Format || r.Value == 0x200D));

    /// <summary>
    /// Produces the stable server-scoped change identifier used for idempotency and ordering.
    /// </summary>
    public static string StableId(byte[] key, params string[] values) => Convert.ToHexString(
        HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(string.Join("|", values)))).ToLowerInvariant();

    /// <summary>
    /// Determines whether a normalised client snapshot permits an observation on a platform.
    /// </summary>
    public static bool Allows(LeadSettings settings, string platform, DateTime occurredUtc, DateTime nowUtc) =>
        settings.Enabled && settings.Version > 0 && settings.CacheExpiresUtc > nowUtc &&
        settings.EffectiveFromUtc <= occurredUtc && (settings.EffectiveToUtc is null || occurredUtc < settings.EffectiveToUtc.Value) &&
        (platform == "whatsapp" && settings.WhatsAppEnabled || platform == "telegram" && settings.TelegramEnabled);

    /// <summary>
    /// Determines whether a lead activity covers the supplied platform.
    /// </summary>
    public static bool ActivityAllowsPlatform(LeadActivity activity, string platform) => Platform(platform) switch
    {
        "whatsapp" => activity.WhatsAppEnabled, "telegram" => activity.TelegramEnabled, _ => false
    };

    /// <summary>
    /// Validates an activity's serialised baseline and note before preferences are applied.
    /// </summary>
    public static bool ValidActivityMetrics(LeadActivity activity) => activity is not null &&
        activity.PlannedLeadCount is >= 0 and <= 999999 &&
        activity.InitialLeadCount is >= 0 and <= 999999 &&
        activity.Note is not null && activity.Note.Length <= 2000;

    /// <summary>
    /// Evaluates activity-specific main-account inclusion.
    /// </summary>
    public static bool ActivityExcludesMain(LeadActivity activity, string mainUserId) =>
        activity.ExcludeMainAccount is { } value
            ? value
        : activity.AssignedUserIds is null || activity.AssignedUserIds.Count > 0 &&
              !activity.AssignedUserIds.Contains(mainUserId, StringComparer.Ordinal);

    /// <summary>
    /// Applies an activity's account scope.
    /// </summary>
    public static bool ActivityIncludesUser(LeadActivity activity, string userId, string mainUserId)
    {
        if (string.IsNullOrEmpty(userId)) return false;
        if (userId == mainUserId) return !ActivityExcludesMain(activity, mainUserId);
        return activity.AssignedUserIds is not null &&
               (activity.AssignedUserIds.Count == 0 || activity.AssignedUserIds.Contains(userId, StringComparer.Ordinal));
    }

    /// <summary>Returns the single activity matched by the text, together with its first rule by identifier.</summary>
    public static (LeadActivity Activity, LeadActivityRule Rule)? Match(
        IEnumerable<LeadActivity> activities, string text, string platform, string selfFingerprint, DateTime occurredUtc) =>
        MatchCore(activities, text, platform, selfFingerprint, occurredUtc);

    /// <summary>
    /// Returns every unique rule whose keyword and qualifiers match.
    /// Activities without rules contribute no rule rows.
    /// </summary>
    public static List<LeadActivityRule> MatchRules(LeadActivity activity, string text, string platform, string selfFingerprint, DateTime occurredUtc) =>
        MatchCandidates([activity], text, platform, selfFingerprint, occurredUtc).Select(match => match.Rule)
            .Where(rule => !string.IsNullOrEmpty(rule.RuleId)).DistinctBy(rule => rule.RuleId, StringComparer.Ordinal)
            .OrderBy(rule => rule.RuleId, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Matches both the original and the translated text and merges the unique rules.
    /// </summary>
    public static List<LeadActivityRule> MatchRules(
        LeadActivity activity, string text, string translatedText, string platform, string selfFingerprint, DateTime occurredUtc) =>
        MatchRules(activity, text, platform, selfFingerprint, occurredUtc)
            .Concat(MatchRules(activity, translatedText, platform, selfFingerprint, occurredUtc))
            .DistinctBy(rule => rule.RuleId, StringComparer.Ordinal)
            .OrderBy(rule => rule.RuleId, StringComparer.Ordinal).ToList();
    /// <summary>
    /// Matches original text, falling back to translated text, within the user's activity scope,
    /// and returns a result only when exactly one activity matches.
    /// </summary>
    public static (LeadActivity Activity, LeadActivityRule Rule)? Match(
        IEnumerable<LeadActivity> activities, string text, string translatedText, string platform,
        string selfFingerprint, DateTime occurredUtc, string userId, string mainUserId)
    {
        // The main account sees every activity; other users see only activities whose scope
        // includes them.
        bool isMain = !string.IsNullOrEmpty(mainUserId) && userId == mainUserId;
        List<(LeadActivity Activity, LeadActivityRule Rule)> results = MessageCandidates(activities
            .Where(a => isMain || ActivityIncludesUser(a, userId, mainUserId)).ToList(), text, translatedText, platform,
            selfFingerprint, occurredUtc);
        // When the main account matches several activities, those that include it are preferred.
        // Exclusion is decided afterwards by ShouldExcludeMainObservation.
        if (isMain && results.Any(x => !ActivityExcludesMain(x.Activity, mainUserId)))
            results = results.Where(x => !ActivityExcludesMain(x.Activity, mainUserId)).ToList();
        // Several distinct activities count as ambiguous and give null; otherwise the ordinally
        // lowest RuleId within that activity is chosen.
        return results.Select(x => x.Activity.ActivityId).Distinct(StringComparer.Ordinal).Count() == 1
            ? results.OrderBy(x => x.Rule.RuleId, StringComparer.Ordinal).First() : null;
    }

    /// <summary>
    /// True only for the main account when at least one activity matches and every match excludes
    /// the main account. Other users and unmatched messages are never excluded here.
    /// </summary>
    public static bool ShouldExcludeMainObservation(
        IEnumerable<LeadActivity> activities, string text, string? translatedText, string platform,
        string selfFingerprint, DateTime occurredUtc, string userId, string mainUserId)
    {
        if (string.IsNullOrEmpty(mainUserId) || userId != mainUserId) return false;
        var matches = MessageCandidates(activities, text, translatedText, platform, selfFingerprint, occurredUtc);
        return matches.Count > 0 && matches.All(x => ActivityExcludesMain(x.Activity, mainUserId));
    }

    /// <summary>
    /// Original text takes priority: the translation is consulted only when the original produced
    /// no rule with a non-empty RuleId.
    /// </summary>
    private static List<(LeadActivity Activity, LeadActivityRule Rule)> MessageCandidates(
        IEnumerable<LeadActivity> activities, string text, string? translatedText, string platform,
        string selfFingerprint, DateTime occurredUtc)
    {
        // Materialised once because the sequence is filtered up to twice.
        var collection = activities.ToList();
        var matches = MatchCandidates(collection, text, platform, selfFingerprint, occurredUtc);
        if (matches.Any(x => x.Rule.RuleId.Length > 0)) return matches;
        // When neither text hits a real rule, the original result is returned, which may hold only
        // the rule-less activities' fallback entries.
        var translated = MatchCandidates(collection, translatedText!, platform, selfFingerprint, occurredUtc);
        return translated.Any(x => x.Rule.RuleId.Length > 0) ? translated : matches;
    }

    /// <summary>
    /// Same scoping as the translated overload, but for original text only; MatchCore applies the
    /// main-account preference.
    /// </summary>
    public static (LeadActivity Activity, LeadActivityRule Rule)? Match(
        IEnumerable<LeadActivity> activities, string text, string platform, string selfFingerprint, DateTime occurredUtc,
        string userId, string mainUserId)
    {
        bool isMain = !string.IsNullOrEmpty(mainUserId) && userId == mainUserId;
        return MatchCore(activities.Where(a => isMain || ActivityIncludesUser(a, userId, mainUserId)), text, platform,
            selfFingerprint, occurredUtc, isMain, mainUserId);
    }

    public static bool ShouldExcludeMainObservation(
        IEnumerable<LeadActivity> activities, string text, string platform,
        string selfFingerprint, DateTime occurredUtc, string userId, string mainUserId)
    {
        if (string.IsNullOrEmpty(mainUserId) || userId != mainUserId) return false;
        var matches = MatchCandidates(activities, text, platform, selfFingerprint, occurredUtc);
        return matches.Count > 0 && matches.All(x => ActivityExcludesMain(x.Activity, mainUserId));
    }

    /// <summary>
    /// Defaults give plain matching with no main-account preference, as used by the unscoped Match
    /// overload.
    /// </summary>
    private static (LeadActivity Activity, LeadActivityRule Rule)? MatchCore(
        IEnumerable<LeadActivity> activities, string text, string platform, string selfFingerprint, DateTime occurredUtc,
        bool preferMainParticipation = false, string mainUserId = "")
    {
        var matches = MatchCandidates(activities, text, platform, selfFingerprint, occurredUtc);
        if (preferMainParticipation && matches.Any(x => !ActivityExcludesMain(x.Activity, mainUserId)))
            matches = matches.Where(x => !ActivityExcludesMain(x.Activity, mainUserId)).ToList();

        return matches.Select(x => x.Activity.ActivityId).Distinct(StringComparer.Ordinal).Count() == 1
            ? matches.OrderBy(x => x.Rule.RuleId, StringComparer.Ordinal).First() : null;
    }

    /// <summary>
    /// Builds every (activity, rule) pair that matches. If none match, activities with an empty
    /// rule list are returned instead, paired with a new default rule.
    /// </summary>
    private static List<(LeadActivity Activity, LeadActivityRule Rule)> MatchCandidates(
        IEnumerable<LeadActivity> activities, string text, string platform, string selfFingerprint, DateTime occurredUtc)
    {
        // Platform names are normalised here so callers may pass "wa" or "tg".
        platform = Platform(platform);
        // NFKC folds compatibility forms such as full-width letters and digits to their ASCII
        // equivalents before comparison; keywords are folded the same way.
        string normalized = (text ?? "").Normalize(NormalizationForm.FormKC).Trim();
        // The activity window includes its start and excludes its end; activities whose rule list
        // is null are ignored entirely.
        List<LeadActivity> applicableActivities = [.. activities.Where(a =>
            !a.Deleted && a.Enabled && a.StartUtc <= occurredUtc && occurredUtc < a.EndUtc &&
            ActivityAllowsPlatform(a, platform) && a.Rules is not null)];
        // An empty rule platform or fingerprint acts as a wildcard; a set fingerprint must equal
        // the caller's exactly.
        var matches = applicableActivities.SelectMany(a => a.Rules!.Where(r =>
                     !string.IsNullOrWhiteSpace(r.Keyword) &&
                     (string.IsNullOrEmpty(r.Platform) || Platform(r.Platform) == platform) &&
                     (string.IsNullOrEmpty(r.SelfFingerprint) || r.SelfFingerprint == selfFingerprint) &&
                     ContainsCode(normalized, r.Keyword.Normalize(NormalizationForm.FormKC).Trim()))
                 .Select(r => (a, r))).ToList();
        // Rule-less activities count as catch-all matches only when no keyword hit anywhere, so
        // any keyword hit takes priority over them.
        return matches.Count > 0
            ? matches
            : [.. applicableActivities.Where(a => a.Rules!.Count == 0).Select(a => (a, new LeadActivityRule()))];
    }

    /// <summary>
    /// Case-insensitive ordinal search that requires word boundaries only at keyword ends that are
    /// ASCII letters or digits.
    /// </summary>
    private static bool ContainsCode(string text, string keyword)
    {
        // An empty keyword never matches, although IndexOf would find it at offset 0.
        if (keyword.Length == 0) return false;
        for (int offset = 0; offset <= text.Length - keyword.Length;)
        {
            int index = text.IndexOf(keyword, offset, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return false;
            int after = index + keyword.Length;
            // A keyword starting with a symbol such as "#promo" needs no boundary before it;
            // "AB12" needs a non-alphanumeric character or the start of the text.
            bool beforeBoundary = !char.IsAsciiLetterOrDigit(keyword[0]) || index == 0 ||
                                  !char.IsAsciiLetterOrDigit(text[index - 1]);
            bool afterBoundary = !char.IsAsciiLetterOrDigit(keyword[^1]) || after == text.Length ||
                                 !char.IsAsciiLetterOrDigit(text[after]);
            if (beforeBoundary && afterBoundary) return true;
            // Restarts one character after the rejected hit, so "xab12 ab12" still matches "AB12"
            // at its second occurrence.
            offset = index + 1;
        }

        return false;
    }
}

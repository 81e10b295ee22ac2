namespace Quaretia.Shared.Leads;

/// <summary>Единая классификация нового/старого подписчика для локальной базы,
/// подтверждений, команды и витрин.</summary>
public static class LeadFanTypes
{
    public const string New = "new";
    public const string Existing = "existing";
    public const string DefaultNew = "default_new";
    public const string Pending = "pending";

    public static bool IsNew(string? value) => value is "new" or "default_new";

    public static bool MatchesFilter(string value, string filter) =>
        filter.Length == 0 || (filter == "new"
            ? IsNew(value)
            : value == filter);

    public static bool ValidLocal(string? value) =>
        value is "" or "new" or "existing";

    /// <summary>Классификация, которую отправка не станет перезатирать: та же
    /// истина в окне истории, тот же вердикт и узел своего pending; для
    /// устаревших пакетов — живые ограничения до полного обновления команды.</summary>
    public static bool SameLocalClassification(LeadUploadItem previous, LeadUploadItem current) =>
        current.ChatPolicyVersion == LeadChatPolicy.Version
            ? LeadChatPolicy.SameEvidenceRevision(previous, current) &&
              current.LocalFanType is "" or "new" or "existing" or "pending"
            : ValidLocal(current.LocalFanType) &&
              (previous.LocalFanType == current.LocalFanType || previous.LocalFanType == "");

    /// <summary>Итоговый тип подписчика по подтверждению. При политике чата v1
    /// неопределенное значение остается pending.</summary>
    public static string Resolve(LeadReceipt receipt, LeadUploadItem? item = null) =>
        item?.ChatPolicyVersion == LeadChatPolicy.Version
            ? (receipt.FanType is "new" or "default_new" or "existing") ? receipt.FanType : "pending"
            : (item?.LocalFanType is "new" or "existing")
                ? item.LocalFanType
                : (receipt.FanType is "new" or "default_new" or "existing") ? receipt.FanType :
                  receipt.NewContactValidity == "existing" ? "existing" : "new";
}

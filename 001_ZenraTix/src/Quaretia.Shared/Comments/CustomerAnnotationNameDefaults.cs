using System.Globalization;

namespace Quaretia.Shared.Comments;

/// <summary>
/// WhatsApp 客户标注的默认备注名：未手动填写时取平台昵称，昵称为空时取客户标识。
/// </summary>
public static class CustomerAnnotationNameDefaults
{
    /// <summary>备注名最多 12 个字（与编辑界面一致）。</summary>
    public const int MaxRemarkLength = 12;

    public static string GetRemarkName(string? nickName, string? userCode)
    {
        var name = string.IsNullOrWhiteSpace(nickName) ? userCode?.Trim() ?? string.Empty : nickName.Trim();
        var text = new StringInfo(name);
        return text.LengthInTextElements > MaxRemarkLength ? text.SubstringByTextElements(0, MaxRemarkLength) : name;
    }

    /// <summary>值是电话号码时返回其数字，否则返回 null。</summary>
    public static string? GetPhoneDigits(string? value)
    {
        var text = value?.Trim() ?? string.Empty;
        if (text.Length == 0 || text.Any(ch => !char.IsAsciiDigit(ch) && ch is not ('+' or ' ' or '-' or '(' or ')' or '.')
                && char.GetUnicodeCategory(ch) != UnicodeCategory.Format))
        {
            return null;
        }
        var digits = new string(text.Where(char.IsAsciiDigit).ToArray());
        return digits.Length is >= 5 and <= 20 ? digits : null;
    }

    /// <summary>备注名只是昵称或客户标识（含同一电话号码的不同写法）时视为默认值，而非手动备注。</summary>
    public static bool IsDuplicateRemark(string? name, string? nickName, string? userCode)
    {
        var remark = name?.Trim() ?? string.Empty;
        if (remark.Length == 0)
        {
            return false;
        }
        if (remark == GetRemarkName(nickName, userCode))
        {
            return true;
        }
        var remarkDigits = GetPhoneDigits(remark);
        foreach (var candidate in new[] { nickName, userCode })
        {
            var value = candidate?.Trim() ?? string.Empty;
            if (value.Length > 0 && (remark == value || remarkDigits != null && remarkDigits == GetPhoneDigits(value)))
            {
                return true;
            }
        }
        return false;
    }
}

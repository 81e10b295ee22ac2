/*
 * Checks whether a code is the user prefix followed by a positive decimal number with no leading
 * zero, and chooses which of two codes to save.
 */
namespace Quaretia.Shared.Comments;

public static class TelegramCommentIdentity
{
    public const string UserPrefix = "tg:user:";

    public static bool IsUserCode(string? userCode)
    {
        if (string.IsNullOrEmpty(userCode) || !userCode.StartsWith(UserPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var rawValue = userCode.AsSpan(UserPrefix.Length);
        // A bare prefix or a leading zero fails, as in "tg:user:012".
        if (rawValue.IsEmpty || rawValue[0] is not (>= '1' and <= '9'))
        {
            return false;
        }

        foreach (var character in rawValue)
        {
            if (character is not (>= '0' and <= '9'))
            {
                return false;
            }
        }

        return true;
    }

    public static string GetSaveUserCode(string? originalUserCode, string? editedUserCode)
    {
        // If the original code is invalid, the edited code is returned unchecked, even if null.
        return IsUserCode(originalUserCode)
            ? originalUserCode!
            : editedUserCode!;
    }
}

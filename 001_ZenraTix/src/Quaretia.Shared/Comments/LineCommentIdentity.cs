/*
 * Checks LINE user codes, treats any code starting with "line:" in any case as reserved, and picks
 * the code to save so that a valid existing LINE identity is never overwritten by an edit.
 */
namespace Quaretia.Shared.Comments;

/// <summary>
/// Pure validation and editor policy for LINE-native user identities.
/// </summary>
public static class LineCommentIdentity
{
    public const string UserPrefix = "line:user:";
    public const int MaximumUserCodeLength = 128;

    public static bool IsUserCode(string? userCode)
    {
        // The 128-character limit counts the prefix too.
        if (string.IsNullOrEmpty(userCode) ||
            userCode.Length > MaximumUserCodeLength ||
            !userCode.StartsWith(UserPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // After the prefix, the value needs 'U' plus at least one more letter, digit, '_' or '-':
        // "line:user:Ua_1" passes, and "line:user:U" fails.
        var rawValue = userCode.AsSpan(UserPrefix.Length);
        if (rawValue.Length < 2 || rawValue[0] != 'U')
        {
            return false;
        }

        foreach (var character in rawValue[1..])
        {
            if (!(character is >= '0' and <= '9' or
                    >= 'A' and <= 'Z' or
                    >= 'a' and <= 'z' or '_' or '-'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reserves user-supplied codes in the LINE identity namespace.
    /// </summary>
    public static bool IsReservedCode(string? userCode)
    {
        return userCode?.StartsWith("line:", StringComparison.OrdinalIgnoreCase) == true;
    }

    public static string GetSaveUserCode(string? originalUserCode, string? editedUserCode)
    {
        // A valid original code always wins; otherwise the edited value is returned unchanged,
        // which may be null.
        return IsUserCode(originalUserCode)
            ? originalUserCode!
            : editedUserCode!;
    }
}

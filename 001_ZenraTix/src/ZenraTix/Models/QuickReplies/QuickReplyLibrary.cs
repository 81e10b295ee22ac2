/*
 * Opens the local quick-reply store at the app's SQLite path. When a user is logged in, it
 * migrates legacy entries under the root account id, which is the parent for a child account and
 * otherwise the user itself.
 */
namespace ZenraTix.Models.QuickReplies;

using ZenraTix.Models.Data;
using Quaretia.Shared.QuickReplies;

internal static class QuickReplyLibrary
{
    /// <summary>
    /// Empty string when no user is active.
    /// </summary>
    public static string UserId =>
        new Curruser().getActiveCurrUser()?.curruser_uid ?? string.Empty;

    public static LocalQuickReplyStore Open()
    {
        var store = new LocalQuickReplyStore(QiUtil.getSqlitePath);
        var user = new Curruser().getActiveCurrUser();
        if (user is not null && !string.IsNullOrWhiteSpace(user.curruser_uid))
        {
            store.MigrateLegacy(user.curruser_uid,
                user.curruser_ischild ? user.curruser_parentid : user.curruser_uid);
        }
        return store;
    }
}

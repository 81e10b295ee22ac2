/*
 * A remember flag with username and password strings that default to empty.
 */
namespace ZenraTix.Models;

public class RemindLoginInfo
{
    public bool isremind { get; set; }

    public string username { get; set; } = string.Empty;

    public string password { get; set; } = string.Empty;
}

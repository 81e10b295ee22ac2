namespace ZenraTix.Models;

/// <summary>
/// Current login user information.
/// </summary>
internal class CurrLoginUser
{
    /// <summary>
    /// Gets or sets current login username.
    /// </summary>
    public string? currusername { get; set; }

    /// <summary>
    /// Gets or sets current login password.
    /// </summary>
    public string? currpassword { get; set; }

    /// <summary>
    /// Gets or sets current login token.
    /// </summary>
    public string? token { get; set; }

    /// <summary>
    /// Gets or sets token expiration time.
    /// </summary>
    public DateTime expires { get; set; }

    /// <summary>
    /// Gets or sets current login user id.
    /// </summary>
    public string? userid { get; set; }

    /// <summary>
    /// Gets or sets current login real name.
    /// </summary>
    public string? realname { get; set; }
}

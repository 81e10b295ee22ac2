/*
 * Holds one chat radio option's icon, display name and value as plain settable properties.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenraTix.TransControls.Chat;

public class ChatRadioItemInfo
{
    /// <summary>
    /// Starts null despite its non-nullable type, so callers must assign it before use.
    /// </summary>
    public Bitmap ChatIcon { get; set; } = null!;
    public string ChatName { get; set; } = string.Empty;
    public string ChatValue { get; set; } = string.Empty;
}

/*
 * Loads the window's markup, then sets as data context a view model given this window.
 */
using Avalonia.Controls;
using SukiUI.Controls;

namespace ZenraTix.TransControls.CacheSet;

public partial class CacheSetWindow : SukiWindow
{
    public CacheSetWindow()
    {
        InitializeComponent();
        DataContext = new CacheSetViewModel(this);
    }
}

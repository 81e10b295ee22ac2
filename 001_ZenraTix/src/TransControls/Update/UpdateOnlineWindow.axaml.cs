/*
 * Builds the update-check window by loading its markup, then binding it to a view model that
 * receives the window itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using SukiUI.Controls;
using ZenraTix.Common;

namespace ZenraTix.TransControls.Update
{
    /// <summary>
    /// 检查更新窗口
    /// </summary>
    public partial class UpdateOnlineWindow : SukiWindow
    {
        public UpdateOnlineWindow()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so the markup's controls exist before the view model
            // is attached.
            DataContext = new UpdateOnlineViewModel(this);
        }
    }
}

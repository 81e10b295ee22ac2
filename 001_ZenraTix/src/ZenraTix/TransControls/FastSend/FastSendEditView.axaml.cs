/*
 * User control whose full constructor loads the markup, then sets a view model built from this
 * view, dialog and toast services, the parent list view and an id.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SukiUI.Dialogs;
using SukiUI.Toasts;

namespace ZenraTix.TransControls.FastSend
{
    public partial class FastSendEditView : UserControl
    {
        /// <summary>
        /// Loads only the markup and leaves DataContext unset.
        /// </summary>
        public FastSendEditView() => InitializeComponent();

        public FastSendEditView(ISukiDialog suDialog, ISukiToastManager suToast,
            FastSendListView parentView, long id = 0)
        {
            InitializeComponent();
            DataContext = new FastSendEditViewModel(this, suDialog, suToast, parentView, id);
        }
    }
}

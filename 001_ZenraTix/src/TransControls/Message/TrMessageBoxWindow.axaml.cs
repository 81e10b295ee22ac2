/*
 * A confirmation window whose yes and no buttons store a boolean result and close it. The static
 * ShowDialog builds the window over the message and cancel flag, applies the optional width and
 * minimum height, waits until it closes and then reads the result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SukiUI.Controls;
using System;
using System.Threading.Tasks;

namespace ZenraTix.TransControls.Message
{
    public partial class TrMessageBoxWindow : SukiWindow
    {
        /// <summary>
        /// Starts false, so closing the window without pressing either button reports false.
        /// </summary>
        public bool DialogResult { get; private set; }
        public TrMessageBoxWindow() : this(string.Empty)
        {
        }

        public TrMessageBoxWindow(string boxMessage, bool isShowCancel = true)
        {
            InitializeComponent();
            DataContext = new TrMessageBoxViewModel(boxMessage, isShowCancel);
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public static async Task<bool> ShowDialog(Window parent, string boxMessage, bool showCancel = true, double? dialogWidth = null, double? minimumHeight = null)
        {
            var dialog = new TrMessageBoxWindow(boxMessage, showCancel);

            if (dialogWidth.HasValue)
                dialog.Width = dialogWidth.Value;

            if (minimumHeight.HasValue)
                dialog.MinHeight = minimumHeight.Value;

            // The result is read only after the modal closes, once a button handler has set it.
            await dialog.ShowDialog(parent);

            return dialog.DialogResult;
        }
    }
}

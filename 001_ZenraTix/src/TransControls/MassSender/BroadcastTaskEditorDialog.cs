/*
 * Shows an editor window as a modal dialog over an owner window, keeping it inside the owner's
 * screen working area and optionally running a load step while the editor's content is disabled.
 * ShowAsync fits the window before showing it and again when it opens. It starts the dialog,
 * awaits the load, restores the content's enabled state and then waits for the dialog to close.
 * The finally block unhooks the handler, restores the state again and closes the editor if it is
 * still visible, for example when the load throws. FitToWorkingArea caps the size in
 * device-independent units and clamps the position in physical pixels.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform;
using System;
using System.Threading.Tasks;

namespace ZenraTix.TransControls.MassSender
{
    public static class BroadcastTaskEditorDialog
    {
        private const double WorkingAreaPadding = 16;

        public static async Task ShowAsync(Window editor, Window owner, Func<Task>? loadTask = null)
        {
            editor.CanMinimize = false;
            if (editor is SukiUI.Controls.SukiWindow sukiWindow)
                sukiWindow.CanMinimize = false;
            FitToWorkingArea(editor, owner);
            // Fitting again on Opened uses the real frame size, which may not be known before the
            // window opens; FitToWorkingArea then falls back to ClientSize.
            void FitOpenedDialog(object? sender, EventArgs args) => FitToWorkingArea(editor, owner);
            editor.Opened += FitOpenedDialog;

            var content = editor.Content as Control;
            // True when there is no content or it is enabled, so the original state is what gets
            // restored later.
            var contentWasEnabled = content?.IsEnabled != false;
            try
            {
                if (loadTask is not null && content is not null)
                    content.IsEnabled = false;

                // The dialog task is started but not awaited here, so loadTask runs while the
                // dialog is already visible.
                var editorTask = editor.ShowDialog(owner);
                if (loadTask is not null)
                    await loadTask();
                if (content is not null)
                    content.IsEnabled = contentWasEnabled;

                await editorTask;
            }
            finally
            {
                editor.Opened -= FitOpenedDialog;
                if (content is not null)
                    content.IsEnabled = contentWasEnabled;

                // Reached with the editor still open only if the load or restore step threw;
                // closing it keeps an abandoned modal from staying on screen.
                if (editor.IsVisible)
                    editor.Close();
            }
        }

        internal static void FitToWorkingArea(Window dialog, Window owner)
        {
            var screen = owner.Screens.ScreenFromWindow(owner) ?? owner.Screens.Primary;
            if (screen is null)
                return;

            var workingArea = screen.WorkingArea;
            var scaling = screen.Scaling;
            var frameSize = dialog.FrameSize ?? dialog.ClientSize;
            var borderWidth = Math.Max(0, frameSize.Width - dialog.ClientSize.Width);
            var borderHeight = Math.Max(0, frameSize.Height - dialog.ClientSize.Height);
            // Example: a 1920 px wide working area at scaling 1.5 is 1280 units, minus 32 of
            // padding and a 0 border, giving 1248; the value is never below 1.
            var maximumWidth = Math.Max(1, workingArea.Width / scaling - WorkingAreaPadding * 2 - borderWidth);
            var maximumHeight = Math.Max(1, workingArea.Height / scaling - WorkingAreaPadding * 2 - borderHeight);

            dialog.MinWidth = Math.Min(dialog.MinWidth, maximumWidth);
            dialog.MinHeight = Math.Min(dialog.MinHeight, maximumHeight);
            dialog.MaxWidth = Math.Min(dialog.MaxWidth, maximumWidth);
            dialog.MaxHeight = Math.Min(dialog.MaxHeight, maximumHeight);

            if (double.IsFinite(dialog.Width))
                dialog.Width = Math.Min(dialog.Width, maximumWidth);
            if (double.IsFinite(dialog.Height))
                dialog.Height = Math.Min(dialog.Height, maximumHeight);

            // The padding is converted to physical pixels and rounded up, so 16 × 1.5 gives 24.
            var padding = (int)Math.Ceiling(WorkingAreaPadding * scaling);
            var width = double.IsFinite(dialog.Width) ? dialog.Width : dialog.ClientSize.Width;
            var height = double.IsFinite(dialog.Height) ? dialog.Height : dialog.ClientSize.Height;
            var outerWidth = (int)Math.Ceiling((width + borderWidth) * scaling);
            var outerHeight = (int)Math.Ceiling((height + borderHeight) * scaling);
            var minimumX = workingArea.X + padding;
            var minimumY = workingArea.Y + padding;
            // Math.Max keeps each upper bound at or above the lower bound when the dialog is
            // larger than the area, so Math.Clamp gets a valid range and pins the dialog to the
            // top-left padding.
            dialog.Position = new PixelPoint(
                Math.Clamp(dialog.Position.X, minimumX, Math.Max(minimumX, workingArea.Right - padding - outerWidth)),
                Math.Clamp(dialog.Position.Y, minimumY, Math.Max(minimumY, workingArea.Bottom - padding - outerHeight)));
        }
    }
}

/*
 * Code-behind that connects the mass sender window's controls to its view model. It routes the
 * view model's log-scroll callback onto the UI thread and forwards the combo, button, tab and
 * drag-drop events to view model calls. It edits the message template text box directly. Each
 * event handler that uses the view model first checks that DataContext is a MassSenderViewModel
 * and does nothing otherwise. Closing the window stops any running send task before the base
 * closing logic runs.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using SukiUI.Controls;
using ZenraTix.Models;
using ZenraTix.TransControls.MassSender;

namespace ZenraTix.TransControls.MassSender;

/// <summary>
/// Mass sender toolbox window (MVVM-enabled code-behind).
/// </summary>
public partial class MassSenderWindow : SukiWindow
{
    public MassSenderWindow(MassSenderViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.LogScrollToEndAction = () =>
        {
            // Posting at Background priority defers the scroll until pending higher-priority work
            // such as layout is done, so the scroller can reach newly added log text.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                LogScroller?.ScrollToEnd();
            }, Avalonia.Threading.DispatcherPriority.Background);
        };
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (DataContext is MassSenderViewModel vm)
        {
            // This runs on every close attempt, including ones that a Closing handler may later
            // cancel.
            vm.ForceStopSendTask();
        }

        base.OnClosing(e);
    }

    private void PlatformCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not MassSenderViewModel vm)
        {
            return;
        }

        if (sender is ComboBox combo)
        {
            // Options with a blank Value are ignored, so the view model keeps its previous
            // platform.
            if (combo.SelectedItem is ComboOption item && !string.IsNullOrWhiteSpace(item.Value))
            {
                vm.SelectedPlatform = item.Value;
            }
        }
    }

    private void DeduplicateContacts_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MassSenderViewModel vm)
        {
            vm.DeduplicateContactsNow();
        }
    }

    private void DeduplicateGroups_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MassSenderViewModel vm)
        {
            vm.DeduplicateGroupsNow();
        }
    }

    private void TabSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton tg) return;
        if (tg.DataContext is not TabOption tab) return;

        // When a radio-style toggle gets checked, update all options.
        if (tg.IsChecked == true && DataContext is MassSenderViewModel vm)
        {
            foreach (var option in vm.TabItems ?? Enumerable.Empty<TabOption>())
            {
                // Reference equality selects exactly the checked tab and clears the rest, even if
                // two options would compare equal by value.
                option.IsSelected = ReferenceEquals(option, tab);
            }

            vm.NotifySelectedWindowChanged();
        }
    }

    private static readonly string[] RandomWords =
    [
        "Hi", "Hey", "Hello", "Yo", "Howdy", "Greetings", "Hola", "Cheers", "Sup"
    ];

    private static readonly string[] Emojis =
    [
        "😊", "👋", "✨", "💫", "🌟", "❤️", "💕", "🔥", "🎉", "💯",
        "👍", "🙏", "😄", "🤝", "💪", "⭐", "🎯", "🌈", "☀️", "🍀"
    ];

    private void InsertNameTag_Click(object sender, RoutedEventArgs e)
    {
        InsertTextAtCaret("{name}");
    }

    private void InsertRandomWordTag_Click(object sender, RoutedEventArgs e)
    {
        // Random.Shared.Next(0) returns 0, which would index an empty array out of range, so an
        // empty list inserts nothing.
        if (RandomWords.Length == 0)
        {
            return;
        }

        // The word is picked once per click and inserted as literal text, not as a placeholder
        // tag.
        var selectedWord = RandomWords[System.Random.Shared.Next(RandomWords.Length)];
        InsertTextAtCaret(selectedWord);
    }

    private void InsertEmojiTag_Click(object sender, RoutedEventArgs e)
    {
        if (Emojis.Length == 0)
        {
            return;
        }

        var selectedEmoji = Emojis[System.Random.Shared.Next(Emojis.Length)];
        InsertTextAtCaret(selectedEmoji);
    }

    private void InsertTextAtCaret(string textToInsert)
    {
        if (MessageTemplateBox is null || string.IsNullOrEmpty(textToInsert))
        {
            return;
        }

        var currentText = MessageTemplateBox.Text ?? string.Empty;
        // Clamping keeps the selection indices inside the current text. The swap below handles a
        // selection made backwards. Example: in "Hello", a selection from 4 back to 1 becomes
        // start 1 and end 4, so "ell" is replaced and the caret lands at 1 plus the inserted
        // length.
        var selectionStart = Math.Clamp(MessageTemplateBox.SelectionStart, 0, currentText.Length);
        var selectionEnd = Math.Clamp(MessageTemplateBox.SelectionEnd, 0, currentText.Length);

        if (selectionEnd < selectionStart)
        {
            (selectionStart, selectionEnd) = (selectionEnd, selectionStart);
        }

        var updatedText = currentText[..selectionStart] + textToInsert + currentText[selectionEnd..];
        var caretPosition = selectionStart + textToInsert.Length;

        // The selection is set after Text so that the caret sits just past the inserted text.
        // Focus returns to the box after the button click.
        MessageTemplateBox.Text = updatedText;
        MessageTemplateBox.SelectionStart = caretPosition;
        MessageTemplateBox.SelectionEnd = caretPosition;
        MessageTemplateBox.Focus();
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        var files = e.DataTransfer.TryGetFiles();
        // Copy is offered only when the drag carries at least one file.
        e.DragEffects = files is not null && files.Any()
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        // The event is marked handled before the checks, so the drop is consumed even when nothing
        // is added.
        e.Handled = true;

        if (DataContext is not MassSenderViewModel vm)
        {
            return;
        }

        // Only the first storage file is used, and OfType skips folders. The path is null when
        // there is no file or no local path, and it is passed to the view model unchanged.
        var file = e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>().FirstOrDefault();
        var path = file?.TryGetLocalPath();
        await vm.AddAttachmentFromDroppedPathAsync(path);
    }
}

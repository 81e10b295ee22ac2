using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.Activity;

public partial class ActivityCenterView : UserControl
{
    /// <summary>
    /// The view owns one view model for its whole lifetime and sets it as the DataContext, so the
    /// bindings and every handler below share the same selection and data.
    /// </summary>
    private readonly ActivityCenterViewModel _viewModel = new();

    public ActivityCenterView()
    {
        InitializeComponent();
        DataContext = _viewModel;
        // The default range runs from now to one day later, and SaveActivity falls back to these
        // same values when a picker is cleared.
        StartDate.SelectedDate = DateTimeOffset.Now;
        EndDate.SelectedDate = DateTimeOffset.Now.AddDays(1);
        _viewModel.Reload();
    }

    private void SaveActivity(object? sender, RoutedEventArgs e)
    {
        // Taking .DateTime drops the offset, so the clock time shown in the picker is what gets
        // saved.
        var start = (StartDate.SelectedDate ?? DateTimeOffset.Now).DateTime;
        var end = (EndDate.SelectedDate ?? DateTimeOffset.Now.AddDays(1)).DateTime;
        _viewModel.SaveActivity(ActivityName.Text ?? string.Empty, start, end);
        // Reload after saving so the grid shows the new activity.
        _viewModel.Reload();
    }

    private void CancelActivity(object? sender, RoutedEventArgs e)
    {
        if (ActivityGrid.SelectedItem is Quaretia.Shared.Data.ActivityInfo activity)
        {
            _viewModel.SelectActivity(activity.activity_id);
        }
        // This runs even when no grid row is selected, so it acts on whichever activity the view
        // model last selected.
        _viewModel.CancelSelectedActivity();
        _viewModel.Reload();
    }

    private void SelectActivity(object? sender, TappedEventArgs e)
    {
        if (ActivityGrid.SelectedItem is not Quaretia.Shared.Data.ActivityInfo activity)
        {
            return;
        }
        _viewModel.SelectActivity(activity.activity_id);
        // Counters are read right after selecting the row, so they belong to this activity; two
        // counters show as "A: 3; B: 5".
        CounterSummary.Text = string.Join("; ", _viewModel.Counters.Select(item => $"{item.event_type}: {item.event_count}"));
    }

    private void SaveReply(object? sender, RoutedEventArgs e)
    {
        if (ActivityGrid.SelectedItem is not Quaretia.Shared.Data.ActivityInfo activity)
        {
            return;
        }
        // Selecting first keeps the view model's selection in step with the row the reply is
        // attached to.
        _viewModel.SelectActivity(activity.activity_id);
        _viewModel.SaveQuickReply(new Quaretia.Shared.Data.ActivityQuickReplyInfo
        {
            activity_id = activity.activity_id,
            reply_title = ReplyTitle.Text ?? string.Empty,
            reply_language = ReplyLanguage.Text ?? string.Empty,
            reply_keywords = ReplyKeywords.Text ?? string.Empty,
            reply_synonyms = ReplySynonyms.Text ?? string.Empty,
            reply_text = ReplyText.Text ?? string.Empty
        });
    }

    private async void ExportCounters(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }
        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = "activity-counters.csv",
            FileTypeChoices = new[] { new FilePickerFileType("CSV") { Patterns = new[] { "*.csv" } } }
        });
        // A null result means the picker was dismissed, so nothing is written.
        if (file is null)
        {
            return;
        }
        try
        {
            // Disposal runs in reverse order, so the writer flushes its buffered text before the
            // stream closes.
            await using var stream = await file.OpenWriteAsync();
            await using var writer = new System.IO.StreamWriter(stream);
            await writer.WriteAsync(_viewModel.ExportCountersCsv());
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // I/O and access errors appear in the counter summary in place of the counters.
            CounterSummary.Text = ex.Message;
        }
    }
}

// Stand-in for SukiUI's fluent dialog calls, written from ZenraTix's callers:
// manager.CreateDialog().WithTitle(..).WithContent(..).WithActionButton(..)
//     .Dismiss().ByClickingBackground().TryShow(), and WithViewModel(dialog => view).
using System;
using Avalonia.Controls;

namespace SukiUI.Dialogs;

public static class FluentSukiDialogBuilder
{
    public static SukiDialogBuilder CreateDialog(this ISukiDialogManager manager) => new(manager);

    public static SukiDialogBuilder WithTitle(this SukiDialogBuilder builder, object title)
    {
        builder.Dialog.Title = title;
        return builder;
    }

    public static SukiDialogBuilder WithContent(this SukiDialogBuilder builder, object content)
    {
        builder.Dialog.Content = content;
        return builder;
    }

    /// <summary>
    /// Shows what the factory makes from the dialog (a view, or a view model drawn by a data
    /// template) as the dialog's content; with dismissOnBackgroundClick a click beside the
    /// dialog closes it.
    /// </summary>
    public static SukiDialogBuilder WithViewModel(this SukiDialogBuilder builder,
        Func<ISukiDialog, object> viewModel, bool dismissOnBackgroundClick = false)
    {
        builder.Dialog.Content = viewModel(builder.Dialog);
        if (dismissOnBackgroundClick)
            builder.Dialog.CanDismissWithBackgroundClick = true;
        return builder;
    }

    /// <summary>Adds a button that runs onClicked; with dismissOnClick it closes the dialog first.</summary>
    public static SukiDialogBuilder WithActionButton(this SukiDialogBuilder builder, object content,
        Action<ISukiDialog> onClicked, bool dismissOnClick = false, params string[] classes)
    {
        var dialog = builder.Dialog;
        var button = new Button { Content = content };
        button.Classes.AddRange(classes);
        button.Click += (_, _) =>
        {
            if (dismissOnClick)
                dialog.Dismiss();
            onClicked(dialog);
        };
        dialog.ActionButtons.Add(button);
        return builder;
    }

    public static SukiDialogBuilder.DismissDialog Dismiss(this SukiDialogBuilder builder) => new(builder);

    public static SukiDialogBuilder ByClickingBackground(this SukiDialogBuilder.DismissDialog dismiss)
    {
        dismiss.Builder.Dialog.CanDismissWithBackgroundClick = true;
        return dismiss.Builder;
    }

    /// <summary>Shows the dialog; false if the manager is already showing one.</summary>
    public static bool TryShow(this SukiDialogBuilder builder) => builder.Manager.TryShowDialog(builder.Dialog);
}

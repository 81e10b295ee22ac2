/*
 * Builds a SukiUI window, binds a view model that holds this window, and handles Closed by calling
 * Close.
 */
using System;
using Avalonia.Controls;
using SukiUI.Controls;

namespace ZenraTix.TransControls.LoadScript;

public partial class LoadScriptWindow : SukiWindow
{
    public LoadScriptWindow()
    {
        InitializeComponent();
        // Passing this lets the view model reach its own window.
        DataContext = new LoadScriptViewModel(this);
        Closed += OnClosed;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        Close();
    }
}

/*
 * Login window whose view model receives the window itself; closing it ends the whole application
 * process.
 */
using System;
using Avalonia.Controls;
using ZenraTix.ViewModels;

namespace ZenraTix;

public partial class LoginWindow : SukiUI.Controls.SukiWindow
{
	public LoginWindow()
	{
		InitializeComponent();
		DataContext = new LoginWindowViewModel(this);
		this.Closed += OnClosed;
	}

	private void OnClosed(object sender, EventArgs e)
	{
		this.Close();
		// Exits with code 0, even when other windows remain open.
		Environment.Exit(0);
	}
}

#pragma warning disable CS0105
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.ApplicationLifetimes;
using global::Avalonia.Platform;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Interactivity;
using global::Avalonia.Input;
using global::Avalonia.Media;
using global::Avalonia.Media.Imaging;
using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.IO;
using global::Avalonia.Data;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.LogicalTree;
using global::Avalonia.Media.Immutable;
using global::Avalonia.Media.Transformation;
using global::Avalonia.Styling;
using global::Avalonia.Threading;
namespace ZenraTix.TransControls.Chat;

partial class ChatView : Avalonia.Controls.UserControl
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        ChatSplitView = nameScope?.Find<global::Avalonia.Controls.SplitView>("ChatSplitView");
        ChatSetPanel = nameScope?.Find<global::Avalonia.Controls.DockPanel>("ChatSetPanel");
        ChatSetTab = nameScope?.Find<global::Avalonia.Controls.TabControl>("ChatSetTab");
        ChatSettingsScroll = nameScope?.Find<global::Avalonia.Controls.ScrollViewer>("ChatSettingsScroll");
        BaseSettingsCard = nameScope?.Find<global::Avalonia.Controls.Border>("BaseSettingsCard");
        TranslationEnabledToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("TranslationEnabledToggle");
        GroupTranslationToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("GroupTranslationToggle");
        CustomerCommentRow = nameScope?.Find<global::Avalonia.Controls.Grid>("CustomerCommentRow");
        CustomerCommentToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("CustomerCommentToggle");
        DefaultTranslationCard = nameScope?.Find<global::Avalonia.Controls.Border>("DefaultTranslationCard");
        DefaultInterfaceLabel = nameScope?.Find<global::Avalonia.Controls.TextBlock>("DefaultInterfaceLabel");
        PlatformCombo = nameScope?.Find<global::Avalonia.Controls.ComboBox>("PlatformCombo");
        RefreshPlatformButton = nameScope?.Find<global::Avalonia.Controls.Button>("RefreshPlatformButton");
        DefaultLanguageLabel = nameScope?.Find<global::Avalonia.Controls.TextBlock>("DefaultLanguageLabel");
        GlobalTranslationLanguages = nameScope?.Find<global::Avalonia.Controls.TextBlock>("GlobalTranslationLanguages");
        EditGlobalTranslationButton = nameScope?.Find<global::Avalonia.Controls.Button>("EditGlobalTranslationButton");
        IndependentTranslationCard = nameScope?.Find<global::Avalonia.Controls.Border>("IndependentTranslationCard");
        IndependentTranslationToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("IndependentTranslationToggle");
        IndependentSelfLanguage = nameScope?.Find<global::Avalonia.Controls.ComboBox>("IndependentSelfLanguage");
        IndependentTargetLanguage = nameScope?.Find<global::Avalonia.Controls.ComboBox>("IndependentTargetLanguage");
        IndependentTranslationNote = nameScope?.Find<global::Avalonia.Controls.TextBlock>("IndependentTranslationNote");
        ArchiveSettingsCard = nameScope?.Find<global::Avalonia.Controls.Border>("ArchiveSettingsCard");
        ArchiveTranslationLabel = nameScope?.Find<global::Avalonia.Controls.TextBlock>("ArchiveTranslationLabel");
        ArchiveTranslationToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("ArchiveTranslationToggle");
        ArchiveNotificationLabel = nameScope?.Find<global::Avalonia.Controls.TextBlock>("ArchiveNotificationLabel");
        ArchiveNotificationToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("ArchiveNotificationToggle");
        ArchiveSettingsNote = nameScope?.Find<global::Avalonia.Controls.TextBlock>("ArchiveSettingsNote");
        ProxySettingsScroll = nameScope?.Find<global::Avalonia.Controls.ScrollViewer>("ProxySettingsScroll");
        ProxySettingsForm = nameScope?.Find<global::Avalonia.Controls.StackPanel>("ProxySettingsForm");
        ProxyEnabledToggle = nameScope?.Find<global::Avalonia.Controls.ToggleSwitch>("ProxyEnabledToggle");
        ProxyTypeCombo = nameScope?.Find<global::Avalonia.Controls.ComboBox>("ProxyTypeCombo");
        ProxyHostInput = nameScope?.Find<global::Avalonia.Controls.TextBox>("ProxyHostInput");
        ProxyPortInput = nameScope?.Find<global::Avalonia.Controls.TextBox>("ProxyPortInput");
        ProxyUsernameInput = nameScope?.Find<global::Avalonia.Controls.TextBox>("ProxyUsernameInput");
        ProxyPasswordInput = nameScope?.Find<global::Avalonia.Controls.TextBox>("ProxyPasswordInput");
        OpenPaneButton = nameScope?.Find<global::Avalonia.Controls.Button>("OpenPaneButton");
        ChatMainPanel = nameScope?.Find<global::Avalonia.Controls.Decorator>("ChatMainPanel");
        ChatFooterLayout = nameScope?.Find<global::Avalonia.Controls.Grid>("ChatFooterLayout");
        ChatViewPanel = nameScope?.Find<global::Avalonia.Controls.Decorator>("ChatViewPanel");
        CompactReplyPanel = nameScope?.Find<global::Avalonia.Controls.Border>("CompactReplyPanel");
        CompactReplyDescription = nameScope?.Find<global::Avalonia.Controls.StackPanel>("CompactReplyDescription");
        QuickReplyDescriptionText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("QuickReplyDescriptionText");
        QuickReplyHelpButton = nameScope?.Find<global::Avalonia.Controls.Button>("QuickReplyHelpButton");
        CompactReplyActions = nameScope?.Find<global::Avalonia.Controls.Grid>("CompactReplyActions");
        OutSendTextBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("OutSendTextBox");
        ReplySuggestionAnchor = nameScope?.Find<global::Avalonia.Controls.Border>("ReplySuggestionAnchor");
        FooterSendButton = nameScope?.Find<global::Avalonia.Controls.Button>("FooterSendButton");
        FastReplySettingsButton = nameScope?.Find<global::Avalonia.Controls.Button>("FastReplySettingsButton");
        QuickReplySendPositionButton = nameScope?.Find<global::Avalonia.Controls.Button>("QuickReplySendPositionButton");
        ReplySuggestionPopup = nameScope?.Find<global::Avalonia.Controls.Primitives.Popup>("ReplySuggestionPopup");
        CloseReplySuggestionsButton = nameScope?.Find<global::Avalonia.Controls.Button>("CloseReplySuggestionsButton");
        ChatStatusBar = nameScope?.Find<global::Quaretia.Shared.Controls.ChatFooterPanel>("ChatStatusBar");
        BottomTranslationHint = nameScope?.Find<global::Avalonia.Controls.TextBlock>("BottomTranslationHint");
        SendBottomExpButton = nameScope?.Find<global::Avalonia.Controls.Button>("SendBottomExpButton");
        ReplyPanelToggleLabel = nameScope?.Find<global::Avalonia.Controls.TextBlock>("ReplyPanelToggleLabel");
        BottomGroupHint = nameScope?.Find<global::Avalonia.Controls.TextBlock>("BottomGroupHint");
        BottomProxyHint = nameScope?.Find<global::Avalonia.Controls.TextBlock>("BottomProxyHint");
    }

    private void OutSendTextBox_OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs change)
    {
        if (change.Property == TextBox.TextProperty)
            _replyInputRevision++;
    }

    private void OutSendTextBox_OnLostFocus(object? sender, FocusChangedEventArgs e)
        => _replyInputRevision++;
}

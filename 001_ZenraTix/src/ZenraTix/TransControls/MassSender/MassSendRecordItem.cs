/*
 * A plain data record of one contact's send attempt within a mass-send task: who was targeted,
 * through which tab and mode, what was sent, and whether it succeeded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using DocumentFormat.OpenXml.Spreadsheet;
using Material.Icons;
using Material.Icons.Avalonia;
using Newtonsoft.Json;
using SukiUI.Controls;
using System;
using System.Text.Json;
using ZenraTix.Models;

namespace ZenraTix.TransControls.MassSender;

public class MassSendRecordItem
{
    public bool IsManualInput { get; set; }
    public string ContactName { get; set; } = string.Empty;
    public string ContactId { get; set; } = string.Empty;
    public string TabId { get; set; } = string.Empty;
    public string TabTitle { get; set; } = string.Empty;
    /// <summary>
    /// An empty value here is read back as "contact" when failed contacts are rebuilt for a resend.
    /// </summary>
    public string ContactType { get; set; } = "contact";
    public string Platform { get; set; } = string.Empty;
    public string SendMode { get; set; } = string.Empty;
    public string AttachmentType { get; set; } = string.Empty;
    public string MessageSent { get; set; } = string.Empty;
    /// <summary>
    /// Items left false are the ones GetFailedContacts returns for a resend.
    /// </summary>
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public DateTime SendTime { get; set; }
    public string ScriptResult { get; set; } = string.Empty;
}

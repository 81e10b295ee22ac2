using CommunityToolkit.Mvvm.Input;
using Avalonia.Interactivity;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using Newtonsoft.Json;
using SukiUI.Controls;
using ZenraTix.Models;
using ZenraTix.TransControls.Script.ScriptEditor;
using ZenraTix.Utils;
using DocumentFormat.OpenXml.Spreadsheet;
using Avalonia.Controls.Primitives;

namespace ZenraTix.TransControls.MassSender;

public partial class MassSenderWindow : SukiWindow
{
}

/*
 * Keeps the open or closed state of the chat right pane in a JSON file named ui-preferences.json
 * inside a directory that is looked up from the supplied function each time. The constructor reads
 * the file once; SetOpen changes the flag and rewrites the whole document under a lock, using a
 * temporary file that is then moved over the target. Read and write failures go to the error
 * callback, or to Trace when there is none, and are never thrown, so the pane defaults to open.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics;

namespace Quaretia.Shared.Controls;

/// <summary>Loads and persists whether the chat right pane is open.</summary>
internal sealed class ChatRightPanePreference
{
    private const string PreferenceName = "IsChatRightOpen";
    private readonly Func<string> _directory;
    private readonly Action<Exception>? _reportError;
    private readonly object _gate = new();
    /// <summary>
    /// The whole parsed document is kept so that other keys in the same file survive each rewrite.
    /// </summary>
    private JsonObject _document = new();
    private bool _isOpen = true;

    public ChatRightPanePreference(Func<string> directory, Action<Exception>? reportError = null)
    {
        _directory = directory;
        _reportError = reportError;
        try
        {
            var path = GetPath();
            if (!File.Exists(path)) return;
            _document = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
            // A missing, non-boolean or non-object value leaves the default of open.
            if (_document[PreferenceName] is JsonValue stored && stored.TryGetValue<bool>(out var isOpen))
                _isOpen = isOpen;
        }
        catch (Exception exp) { ReportError(exp); }
    }

    public bool IsOpen { get { lock (_gate) return _isOpen; } }
    public bool SetOpen(bool value)
    {
        lock (_gate)
        {
            // Returns false and skips the write when nothing changed.
            if (_isOpen == value) return false;
            // Memory is updated before the save, so a failed write still changes IsOpen and still
            // returns true.
            _isOpen = value; _document[PreferenceName] = value;
            string? temporaryPath = null;
            try
            {
                var path = GetPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // A unique temporary name, then a move with overwrite, replaces the file in one
                // step instead of leaving it partly written.
                temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temporaryPath, _document.ToJsonString(new() { WriteIndented = true }));
                File.Move(temporaryPath, path, true);
            }
            catch (Exception exp) { ReportError(exp); }
            finally
            {
                // After a successful move the temporary path no longer exists, and File.Delete
                // does not throw for a missing file; this cleanup matters only when the write or
                // move failed.
                if (temporaryPath is not null)
                {
                    try { File.Delete(temporaryPath); }
                    catch (Exception cleanupError) { ReportError(cleanupError); }
                }
            }
            return true;
        }
    }
    private string GetPath() => Path.Combine(_directory(), "ui-preferences.json");
    private void ReportError(Exception error)
    {
        if (_reportError is not null)
            _reportError(error);
        else
            Trace.TraceWarning("Chat pane preference could not be read or saved: {0}", error);
    }
}

/*
 * Replaces the contents of the focused editor by sending Chrome DevTools Protocol input through
 * the caller's protocol callback: Ctrl+A selects everything, then Backspace deletes it for empty
 * text, or Input.insertText types the new text. contextMatches runs before and after each key
 * event and stops the sequence with "context-changed" when it turns false. selectionMatches runs
 * once, after select-all. Flags track which keys are held, and the finally block sends key-up for
 * any key still down. The result is "ok", "context-changed", or "failed" when any callback throws.
 */
namespace Quaretia.Shared.Browser;

/// <summary>
/// Sequences focused native input with a caller-provided context probe. A
/// context change cancels pending work.
/// </summary>
internal static class NativeInputSequence
{
    public static async Task<string> ReplaceAsync(
        string text,
        Func<Task<bool>> prepare,
        Func<Task<bool>> contextMatches,
        Func<Task<bool>> selectionMatches,
        Func<string, object, Task> protocol)
    {
        // Each flag is set before its key-down is sent, so a key-down that throws after reaching
        // the page is still released in finally.
        var controlPressed = false;
        var aPressed = false;
        var backspacePressed = false;
        try
        {
            if (!await prepare() || !await contextMatches()) { return "context-changed"; }

            controlPressed = true;
            // Modifier value 2 is the Ctrl bit of the protocol's modifier mask. The Control key-up
            // sends 0 because Ctrl is no longer held at that point.
            await protocol("Input.dispatchKeyEvent", Key("keyDown", "Control", "ControlLeft", 17, 2));
            if (!await contextMatches()) { return "context-changed"; }
            aPressed = true;
            await protocol("Input.dispatchKeyEvent", Key("keyDown", "a", "KeyA", 65, 2));
            if (!await contextMatches()) { return "context-changed"; }
            await protocol("Input.dispatchKeyEvent", Key("keyUp", "a", "KeyA", 65, 2));
            aPressed = false;
            if (!await contextMatches()) { return "context-changed"; }
            await protocol("Input.dispatchKeyEvent", Key("keyUp", "Control", "ControlLeft", 17, 0));
            controlPressed = false;

            if (!await contextMatches() || !await selectionMatches())
            {
                return "context-changed";
            }
            // Empty text clears the selection with a Backspace press instead of inserting
            // anything.
            if (text.Length == 0)
            {
                backspacePressed = true;
                await protocol("Input.dispatchKeyEvent", Key("keyDown", "Backspace", "Backspace", 8, 0));
                if (!await contextMatches()) { return "context-changed"; }
                await protocol("Input.dispatchKeyEvent", Key("keyUp", "Backspace", "Backspace", 8, 0));
                backspacePressed = false;
            }
            else { await protocol("Input.insertText", new { text }); }
            // Checks once more after inserting, so a context switch during insertion reports
            // "context-changed" instead of "ok".
            return await contextMatches() ? "ok" : "context-changed";
        }
        catch { return "failed"; }
        finally
        {
            // CEF may disconnect after a held key-down has escaped an inner
            // catch. Release every key actually sent, in reverse order, before
            // the sequence reports failure or context invalidation.
            if (backspacePressed) { await ReleaseAsync(protocol, "Backspace", "Backspace", 8, 0); }
            // The key-up for 'a' keeps modifier 2 only while Control is still held, which matches
            // its normal key-up.
            if (aPressed) { await ReleaseAsync(protocol, "a", "KeyA", 65, controlPressed ? 2 : 0); }
            if (controlPressed) { await ReleaseAsync(protocol, "Control", "ControlLeft", 17, 0); }
        }
    }

    /// <summary>
    /// Uses the same value for the Windows and native virtual key codes and never marks the event
    /// as auto-repeat.
    /// </summary>
    private static object Key(string type, string key, string code, int virtualKey, int modifiers) =>
        new { type, key, code, windowsVirtualKeyCode = virtualKey, nativeVirtualKeyCode = virtualKey, modifiers, autoRepeat = false };

    /// <summary>
    /// Swallows errors so that one failed release neither skips the later releases nor replaces the
    /// method's returned result.
    /// </summary>
    private static async Task ReleaseAsync(Func<string, object, Task> protocol, string key, string code,
        int virtualKey, int modifiers)
    {
        try { await protocol("Input.dispatchKeyEvent", Key("keyUp", key, code, virtualKey, modifiers)); }
        catch { }
    }
}

namespace LansarelTray;

/// <summary>Delivers the text where the user's cursor is.</summary>
public static class Paster
{
    /// <summary>The text goes on the clipboard, and Ctrl+V to the focused window.</summary>
    public static void PasteAtCursor(string text)
    {
        Clipboard.SetText(text);
        SendKeys.SendWait("^v");
    }
}

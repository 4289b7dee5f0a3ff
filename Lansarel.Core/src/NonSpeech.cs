using System.Text.RegularExpressions;

namespace Lansarel.Core;

/// <summary>
/// Whisper's non-speech markers: [BLANK_AUDIO], [Music], (upbeat music), [ Silence ] and the like.
/// </summary>
public static class NonSpeech
{
    // A bracketed or parenthesised marker with the whitespace before it, so removing one in the
    // middle of a sentence leaves a single space.
    static readonly Regex Marker = new(@"\s*(\[[^\]]*\]|\([^)]*\))");

    /// <summary>The text without its markers, trimmed; "" when the clip held nothing else.</summary>
    public static string Strip(string text) => Marker.Replace(text, "").Trim();
}

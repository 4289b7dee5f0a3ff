using System.Text.RegularExpressions;

namespace LansarelTray;

/// <summary>A proper noun's canonical spelling, and the form Whisper hears it as.</summary>
public sealed record DictionaryEntry(string Heard, string Replacement);

/// <summary>
/// The user's own spellings, dictionary.txt in <see cref="Settings.Dir"/>: one entry a line,
/// "heard = Replacement", or a bare "Replacement" that stands for itself in any case.
/// </summary>
public static class PersonalDictionary
{
    /// <summary>The entries; none when there is no file.</summary>
    public static IReadOnlyList<DictionaryEntry> Load()
    {
        var path = Path.Combine(Settings.Dir, "dictionary.txt");
        if (!File.Exists(path)) return Array.Empty<DictionaryEntry>();
        var entries = new List<DictionaryEntry>();
        foreach (var line in File.ReadAllLines(path))
        {
            var parts = line.Split(new[] { '=' }, 2);
            var (heard, replacement) = (parts[0].Trim(), parts[^1].Trim());
            if (heard.Length > 0 && replacement.Length > 0) entries.Add(new(heard, replacement));
        }
        return entries;
    }

    /// <summary>Replaces whole-word, case-insensitive matches of each heard form.</summary>
    public static string Apply(IReadOnlyList<DictionaryEntry> entries, string text)
    {
        foreach (var e in entries)
            text = Regex.Replace(text, $@"(?<!\w){Regex.Escape(e.Heard)}(?!\w)",
                e.Replacement.Replace("$", "$$"), RegexOptions.IgnoreCase);
        return text;
    }
}

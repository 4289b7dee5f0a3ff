using System.Text.Json;

namespace LansarelTray;

/// <summary>
/// The user's settings, kept as settings.json in <see cref="Dir"/>.
/// </summary>
public sealed class Settings
{
    /// <summary>The per-user roaming folder for settings, log, dictionary and models.</summary>
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lansarel");

    static string FilePath => Path.Combine(Dir, "settings.json");

    public string WhisperModelPath { get; set; } = Path.Combine(Dir, "models", "ggml-base.en.bin");
    public string LlmModelPath { get; set; } = Path.Combine(Dir, "models", "cleanup.gguf");
    /// <summary>Virtual-key code of the trigger key; 0xA5 is the right Alt key.</summary>
    public int TriggerVk { get; set; } = 0xA5;
    public bool ConciseMode { get; set; }
    public bool HandsFreeEnabled { get; set; } = true;
    public bool LaunchAtLogin { get; set; }
    public string? LicenseKey { get; set; }

    /// <summary>The saved settings; the defaults when the file is missing or unreadable.</summary>
    public static Settings Load()
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings(); }
        catch { return new Settings(); } // swallow-ok: boundary — no or broken file: the defaults apply
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

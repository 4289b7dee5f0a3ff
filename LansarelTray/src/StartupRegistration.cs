using Microsoft.Win32;

namespace LansarelTray;

/// <summary>
/// Start at sign-in: the per-user Run key's "Lansarel" value, the quoted path of this program.
/// </summary>
public static class StartupRegistration
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "Lansarel";

    /// <summary>
    /// Brings the Run key in line with the flag. Returns a short note when it changed something
    /// or failed, null when it was already in line.
    /// </summary>
    public static string? Sync(bool launchAtLogin)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            var command = $"\"{Application.ExecutablePath}\"";
            var registered = key.GetValue(ValueName) as string;
            if (launchAtLogin)
            {
                if (registered == command) return null;
                key.SetValue(ValueName, command);
                return "startup: registered to start at sign-in";
            }
            if (registered is null) return null;
            key.DeleteValue(ValueName);
            return "startup: no longer starts at sign-in";
        }
        catch (Exception e) { return $"startup: registration failed: {e.Message}"; }
    }
}

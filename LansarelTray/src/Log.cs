namespace LansarelTray;

/// <summary>
/// The program's log, lansarel.log in <see cref="Settings.Dir"/>. Written from the UI, hook,
/// microphone and worker threads.
/// </summary>
public static class Log
{
    static readonly object Gate = new();

    public static string Path => System.IO.Path.Combine(Settings.Dir, "lansarel.log");

    /// <summary>Appends one timestamped line; never throws into its caller.</summary>
    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Settings.Dir);
                File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch { } // swallow-ok: boundary — an unwritable log must not break a take
    }
}

namespace LansarelTray;

static class Program
{
    /// <summary>
    /// The tray program has no main window: TrayApp is the application context. The clipboard
    /// needs the single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayApp());
    }
}

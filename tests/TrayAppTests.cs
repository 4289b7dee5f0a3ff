using System.Diagnostics;
using LansarelTray;
using Xunit;

// The tests share process-wide variables (stand-ins, trial store) and the one keyboard hook.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The dictation job as the program runs it: TrayApp on its UI thread, the trigger key and the
// speech through the stand-ins, the stand-in models, the paste.
public class TrayAppTests
{
    /// <summary>
    /// Polls the log every 100 ms for up to 60 s and returns the first matching line.
    /// </summary>
    static string WaitForLog(string text)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(60))
        {
            var line = File.Exists(Log.Path) ? File.ReadAllLines(Log.Path).FirstOrDefault(l => l.Contains(text)) : null;
            if (line is not null) return line;
            Thread.Sleep(100);
        }
        throw new TimeoutException($"no \"{text}\" in the log");
    }

    [Fact]
    public void AHeldTakeIsTranscribedCleanedAndPasted()
    {
        // Start from default settings and an empty log, so no earlier line can match.
        File.Delete(Path.Combine(Settings.Dir, "settings.json"));
        File.Delete(Log.Path);
        var settings = Settings.Load();
        // Models go where the default settings look for them.
        Directory.CreateDirectory(Path.GetDirectoryName(settings.WhisperModelPath)!);
        File.Copy(ModelTests.StandIn("ggml-base.en.bin"), settings.WhisperModelPath, true);
        File.Copy(ModelTests.StandIn("cleanup.gguf"), settings.LlmModelPath, true);
        var scratch = Path.Combine(Path.GetTempPath(), "lansarel-take-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        // 24000 samples is 1.5 s of loud input.
        var speech = Enumerable.Range(0, 24000).Select(i => (short)(Math.Sin(i / 8.0) * 8000)).ToArray();
        File.WriteAllBytes(Path.Combine(scratch, "mic.wav"), ModelTests.Wav(speech).ToArray());
        Environment.SetEnvironmentVariable("LANSAREL_STUB_MIC", Path.Combine(scratch, "mic.wav"));
        Process.Start("mkfifo", Path.Combine(scratch, "keys"))!.WaitForExit();
        Environment.SetEnvironmentVariable("LANSAREL_STUB_KEYS", Path.Combine(scratch, "keys"));

        Control? ui = null;
        TrayApp? app = null;
        var thread = new Thread(() =>
        {
            // Creating the handle here ties the control to the UI thread, so ui.Invoke below runs
            // there.
            ui = new Control();
            _ = ui.Handle;
            Application.Run(app = new TrayApp());
        });
        // The clipboard needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Keys sent before warm-up ends could arrive before the hook and models are ready.
        WaitForLog("warmup complete");
        // AutoFlush sends each line at once. Otherwise down and up would reach the pipe together
        // after the sleep.
        using (var keys = new StreamWriter(new FileStream(Path.Combine(scratch, "keys"), FileMode.Open, FileAccess.Write)) { AutoFlush = true })
        {
            keys.Write("down 165\n");
            // The trigger is held for 1.2 s.
            Thread.Sleep(1200);
            keys.Write("up 165\n");
        }

        // The raw line must end with some non-blank text.
        Assert.Matches(@"raw \(.*\): \S", WaitForLog("raw ("));
        var cleaned = WaitForLog("cleaned (");
        // The cleaned text is logged before it is pasted, so allow time for the paste.
        Thread.Sleep(500);
        // ExitThread ends Application.Run, which lets the thread join below.
        var pasted = (string)ui!.Invoke(new Func<string>(() => { var text = Clipboard.GetText(); app!.ExitThread(); return text; }));
        Assert.True(thread.Join(10000));
        // The clipboard must hold exactly the cleaned text that was logged.
        Assert.EndsWith("): " + pasted, cleaned);
        Directory.Delete(scratch, true);
    }
}

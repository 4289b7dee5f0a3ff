/*
 * Runs a tray-icon dictation loop: the trigger key starts a recording, and a release, a second tap
 * or detected silence ends it. The finished clip is transcribed, patched with personal-dictionary
 * spellings, cleaned by the local LLM and pasted at the cursor. State is shared across the
 * keyboard-hook, microphone and worker threads through the busy and handsFree flags. UI work is
 * pushed back through a hidden control's BeginInvoke. Startup warms the cleanup model in the
 * background. A licence-or-trial gate is checked each time a non-hands-free take would begin.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using Lansarel.Core;

namespace LansarelTray;

/// <summary>
/// Lansarel tray app: hold the trigger key → speak → release → the *cleaned*
/// text is pasted into the focused window.
/// A licence/trial check runs when a take would start — dictation is blocked,
/// with a dialog, when the free trial is used up and no key is saved.
/// </summary>
public sealed class TrayApp : ApplicationContext
{
    private readonly NotifyIcon tray;
    private readonly KeyboardHook hook;
    private readonly Transcriber transcriber;
    private readonly LlamaEngine engine;
    private readonly TextCleaner cleaner;
    private readonly IReadOnlyList<DictionaryEntry> dictionary;
    private readonly Recorder recorder = new();
    private readonly SpeechEndDetector speechEnd = new();
    /// <summary>
    /// Passed to the warm-up call and to every cleanup call; SetMode changes it from the menu and
    /// also saves it to settings.
    /// </summary>
    private TextCleaner.Mode mode;
    private readonly Stopwatch holdTimer = new();
    /// <summary>
    /// True only between a quick tap and the end of that hands-free take; both the next key-down
    /// and the silence detector clear it before calling FinishTake.
    /// </summary>
    private bool handsFree;
    /// <summary>
    /// A release under this many milliseconds counts as a tap, not a hold. For example, a release
    /// at 200 ms arms hands-free, while a release at 600 ms finishes the take.
    /// </summary>
    private const int TapMaxMs = 350;
    /// <summary>
    /// Set while a clip is in the transcribe/clean pipeline; both key handlers and the auto-stop
    /// callback ignore input until the worker's finally clears it.
    /// </summary>
    private bool busy;

    // One microphone glyph, recolored per state.
    private readonly Icon iconIdle = MicIcon(Color.FromArgb(140, 140, 140));
    private readonly Icon iconRecording = MicIcon(Color.FromArgb(220, 50, 40));
    private readonly Icon iconBusy = MicIcon(Color.FromArgb(235, 160, 30));

    /// <summary>
    /// Draws the icon glyph onto a 16x16 transparent bitmap and turns it into an Icon, so the three
    /// state icons differ only in color.
    /// </summary>
    private static Icon MicIcon(Color color)
    {
        // In-memory 16x16 mic glyph (rounded capsule + stand) in the given color.
        using var bmp = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        using var fill = new SolidBrush(color);
        using var stroke = new Pen(color, 1.3f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        var cap = new RectangleF(5.5f, 1.0f, 5.0f, 6.5f); // rounded capsule
        float d = cap.Width;
        using (var path = new GraphicsPath())
        {
            // Top half-circle of diameter 5 spanning y 1 to 6; the next arc is the bottom
            // half-circle ending at cap.Bottom (1 + 6.5 = 7.5). CloseFigure then joins the two
            // arcs with straight sides, forming the capsule.
            path.AddArc(cap.X, cap.Y, d, d, 180, 180);
            path.AddArc(cap.X, cap.Bottom - d, d, d, 0, 180);
            path.CloseFigure();
            g.FillPath(fill, path);
        }
        // The stand starts at the capsule bottom (y 7.5) and runs down to the base line at y 12.5.
        g.DrawLine(stroke, 8f, cap.Bottom, 8f, 12.5f);   // stand up
        g.DrawLine(stroke, 5.2f, 12.5f, 10.8f, 12.5f);   // base

        return Icon.FromHandle(bmp.GetHicon());
    }

    public TrayApp()
    {
        // The invoker field is initialized before this body runs, even though it is declared
        // further down. Reading Handle creates its window on this thread, which gives the hook,
        // mic and worker threads a target for BeginInvoke.
        _ = invoker.Handle; // create the handle up front so BeginInvoke is safe later

        var settings = Settings.Load();
        mode = settings.ConciseMode ? TextCleaner.Mode.Concise : TextCleaner.Mode.Clean;
        dictionary = PersonalDictionary.Load();

        transcriber = new Transcriber(settings.WhisperModelPath);
        engine = new LlamaEngine(settings.LlmModelPath);
        cleaner = new TextCleaner(engine);

        tray = new NotifyIcon
        {
            Icon = iconIdle,
            Text = "Lansarel — starting…",
            Visible = true,
            ContextMenuStrip = BuildMenu(),
        };

        // Fills the licence line now and again on every menu opening, so trial days left stay
        // current without a timer.
        RefreshLicenseStatus();
        tray.ContextMenuStrip.Opening += (_, _) => RefreshLicenseStatus();

        recorder.Chunk += OnAudioChunk;   // hands-free end-of-speech meter

        hook = new KeyboardHook(settings.TriggerVk);
        hook.Pressed += OnKeyDown;
        hook.Released += OnKeyUp;
        Log.Write($"hook installed on vk=0x{settings.TriggerVk:X2}");

        // Aligns the sign-in registration with the saved preference; a non-null result is only
        // written to the log.
        var startupNote = StartupRegistration.Sync(settings.LaunchAtLogin);
        if (startupNote is not null) Log.Write(startupNote);

        // Heavy first ~(LLM-load + first-decode) lands here, off the UI thread,
        // so the first real take is fast.
        tray.ShowBalloonTip(4000, "Lansarel is starting", "Loading the AI models — I'll tell you when it's ready.", ToolTipIcon.Info);
        // Not awaited, so the constructor returns at once. The worker ends in one of three states:
        // ready, ready with cleanup off (an error string returned), or LLM unavailable (an
        // exception thrown).
        Task.Run(async () =>
        {
            try
            {
                // Gets the same dictionary replacements and mode that CleanAsync receives later.
                var warmErr = await cleaner.WarmUpAsync(dictionary.Select(d => d.Replacement).ToArray(), mode);
                if (warmErr is not null)
                {
                    SetStatus("Lansarel — ready (LLM unavailable, cleanup off)");
                    Log.Write($"warmup failed: {warmErr}");
                    tray.ShowBalloonTip(6000, "Lansarel is ready — cleanup off", "Dictation works, but the text-cleanup model failed to load. Right-click → Open log.", ToolTipIcon.Warning);
                    return;
                }
                SetStatus("Lansarel — ready (hold or tap the trigger key)");
                Log.Write("warmup complete");
                tray.ShowBalloonTip(5000, "Lansarel is ready", "HOLD the RIGHT ALT key and speak; release to paste. Or quick-TAP it, talk, and it stops by itself when you go quiet.", ToolTipIcon.Info);
            }
            catch (Exception e)
            {
                SetStatus("Lansarel — LLM unavailable (dictation still works)");
                Log.Write($"warmup failed: {e}");
            }
        });
    }

    private void OnKeyDown()
    {
        // A tap while hands-free is recording ends the take instead.
        if (busy) return;
        // If hands-free is recording, this press is the stop tap; it returns before the licence
        // check, so ending a take is never blocked.
        if (handsFree)
        {
            handsFree = false;
            Log.Write("hands-free: stopped by tap");
            Sounds.HandsFreeStop();
            FinishTake();
            return;
        }

        // Licence/trial check at the moment a dictation would start. Blocked
        // only when no active licence exists AND the trial is used up.
        var license = LicenseValidator.Validate(Settings.Load().LicenseKey);
        // The property pattern also matches a null result, so a missing or invalid key falls into
        // the trial path.
        if (license is not { UnlocksApp: true })
        {
            // Called on every unlicensed start attempt, before the exhaustion check. The menu
            // shows "starts at first dictation" only while no start day is recorded.
            TrialMeter.MarkStarted();
            if (TrialMeter.IsExhausted())
            {
                Log.Write("trial exhausted — dictation blocked");
                tray.ShowBalloonTip(6000,
                    "Lansarel free trial ended",
                    "Enter your license key to keep dictating (right-click the tray icon → License…).",
                    ToolTipIcon.Warning);
                // The dialog is queued onto the UI thread instead of being shown inside the hook
                // callback; returning here means no recording starts.
                invoker.BeginInvoke(ShowLicenseDialog);
                return;
            }
        }

        // The timer serves two purposes: it decides tap versus hold on release, and it supplies
        // the held-ms figure in FinishTake's logs.
        holdTimer.Restart();
        speechEnd.Reset();
        recorder.Start();
        tray.Icon = iconRecording;
        SetStatus("Lansarel — recording…");
        Log.Write("recording started");
    }

    private void OnKeyUp()
    {
        // Drops releases that follow a stop tap: by then either busy is set or the recorder has
        // stopped.
        if (busy || !recorder.IsRecording) return;
        // Settings are re-read on each release, so toggling hands-free in the menu applies to the
        // very next tap.
        if (holdTimer.ElapsedMilliseconds < TapMaxMs && Settings.Load().HandsFreeEnabled)
        {
            // Quick TAP: start a hands-free take that stops on its own.
            handsFree = true;
            Sounds.HandsFreeStart();
            SetStatus("Lansarel — recording hands-free (stops when you go quiet, or tap again)");
            Log.Write("hands-free armed (tap)");
            return;
        }
        FinishTake();
    }

    // Mic thread → decide on the speech signal, act on the UI thread.
    private void OnAudioChunk(byte[] pcm, int count)
    {
        // ShouldStop runs on every chunk, even during a held take, before the hands-free flag is
        // checked.
        if (!speechEnd.ShouldStop(pcm, count) || !handsFree) return;
        invoker.BeginInvoke(() =>
        {
            // The state is checked again on the UI thread, because a stop tap may have finished
            // the take between the chunk and this callback running.
            if (!handsFree || !recorder.IsRecording || busy) return;
            handsFree = false;
            Log.Write(speechEnd.SpeechSeen ? "hands-free: auto-stop (silence after speech)" : "hands-free: auto-stop (no speech heard)");
            Sounds.HandsFreeStop();
            FinishTake();
        });
    }

    private void FinishTake()
    {
        // Elapsed time and peak are captured before Stop, so the logs describe the take that was
        // just recorded.
        var held = holdTimer.ElapsedMilliseconds;
        var peak = speechEnd.PeakSeen;
        var wav = recorder.Stop();
        if (wav is null)
        {
            Log.Write($"take too short ({held}ms held, peak {peak}) — discarded");
            // A short empty take, such as a 300 ms press, is discarded silently; only presses over
            // 800 ms produce the microphone warning.
            if (held > 800)
                tray.ShowBalloonTip(5000, "No audio captured", "Check your microphone — Bluetooth headsets can drop out; try the built-in mic in Windows Sound settings.", ToolTipIcon.Warning);
            tray.Icon = iconIdle;
            SetStatus("Lansarel — ready");
            return;
        }

        // Set on the calling thread before the worker starts, so no key event can slip in between.
        busy = true;
        tray.Icon = iconBusy;
        SetStatus("Lansarel — transcribing…");

        Task.Run(async () =>
        {
            try
            {
                // Only the exact value "1" turns on saving each clip under a takes folder.
                if (Environment.GetEnvironmentVariable("LOCALFLOW_SAVE_TAKES") == "1")
                {
                    // Side-channel debug recording of the exact clip whisper is fed.
                    try
                    {
                        var dir = Path.Combine(Settings.Dir, "takes");
                        Directory.CreateDirectory(dir);
                        var path = Path.Combine(dir, $"take-{DateTime.Now:yyyyMMdd-HHmmss}.wav");
                        await File.WriteAllBytesAsync(path, wav.ToArray());
                        // Rewinds the clip so the transcriber reads it from the beginning.
                        wav.Position = 0;
                        Log.Write($"take saved: {path}");
                    }
                    catch (Exception e) { Log.Write($"take save failed: {e.Message}"); }
                }

                var sw = Stopwatch.StartNew();
                var raw = await transcriber.TranscribeAsync(wav);
                Log.Write($"raw ({sw.Elapsed.TotalSeconds:F2}s, {held}ms, peak {peak}): {raw}");
                // An empty transcript returns early; the finally block still resets the state.
                if (raw.Length == 0)
                {
                    Log.Write("no speech detected — take discarded");
                    return;
                }

                // Snap known proper nouns to their canonical spellings
                // before the LLM sees the text.
                var hinted = PersonalDictionary.Apply(dictionary, raw);

                // The same stopwatch is reused so each log line times only its own stage.
                sw.Restart();
                var cleaned = await cleaner.CleanAsync(
                    hinted,
                    dictionary.Select(d => d.Replacement).ToArray(),
                    mode);
                Log.Write($"cleaned ({sw.Elapsed.TotalSeconds:F2}s): {cleaned}");

                // Pasting is marshalled to the UI thread; the result is not awaited, so the
                // finally block may run first.
                invoker.BeginInvoke(() => Paster.PasteAtCursor(cleaned));
            }
            catch (Exception e)
            {
                Log.Write($"pipeline error: {e}");
            }
            finally
            {
                // Runs after success, an empty transcript or an error alike, so the icon and
                // status always return to idle.
                wav.Dispose();
                busy = false;
                tray.Icon = iconIdle;
                SetStatus("Lansarel — ready");
            }
        });
    }

    // For marshalling onto the UI thread from hook/worker threads.
    private readonly Control invoker = new();

    // --- Licence/trial UI ---

    private readonly ToolStripMenuItem licenseStatusItem = new() { Enabled = false };

    /// <summary>
    /// Settings are loaded again after the dialog closes, so the save keeps any values changed
    /// meanwhile. The status is refreshed whether the dialog was confirmed or cancelled.
    /// </summary>
    private void ShowLicenseDialog()
    {
        using var dlg = new LicenseDialog(Settings.Load().LicenseKey);
        if (dlg.ShowDialog() == DialogResult.OK)
        {
            var s = Settings.Load();
            s.LicenseKey = dlg.EnteredKey;
            s.Save();
            Log.Write("license key updated via dialog");
        }
        RefreshLicenseStatus();
    }

    private void RefreshLicenseStatus()
    {
        var license = LicenseValidator.Validate(Settings.Load().LicenseKey);
        // The cases are checked in order: a perpetual licence, then any other unlocking tier
        // (shown with its expiry, or a dash), then three trial texts.
        licenseStatusItem.Text = license switch
        {
            { UnlocksApp: true, Tier: LicenseValidator.Tier.License } l => $"Licensed to {l.Email}",
            { UnlocksApp: true } l =>
                $"Subscription until {l.EffectiveExpiry ?? "—"}",
            _ => TrialMeter.IsExhausted()
                ? "Trial ended — enter a license key"
                : TrialMeter.StartDay() == null
                    ? $"Free trial: {TrialMeter.LimitDays} days, starts at first dictation"
                    : $"Free trial: {TrialMeter.DaysRemaining()} of {TrialMeter.LimitDays} days left",
        };
    }

    // --- tray UI ---

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        // Starts with the saved mode checked; SetMode keeps the two items exclusive after a
        // click.
        var clean = new ToolStripMenuItem("Clean mode") { Checked = mode == TextCleaner.Mode.Clean };
        var concise = new ToolStripMenuItem("Concise mode") { Checked = mode == TextCleaner.Mode.Concise };
        clean.Click += (_, _) => SetMode(TextCleaner.Mode.Clean, clean, concise);
        concise.Click += (_, _) => SetMode(TextCleaner.Mode.Concise, concise, clean);
        menu.Items.Add(clean);
        menu.Items.Add(concise);
        menu.Items.Add(new ToolStripSeparator());

        // Recording mode (both always work): hold the RIGHT ALT key while
        // speaking, or quick-tap it to start hands-free and letting Lansarel
        // stop itself once you go quiet.
        var handsFreeItem = new ToolStripMenuItem(
            "Hands-free: tap to start, auto-stop on silence")
        {
            Checked = Settings.Load().HandsFreeEnabled,
            CheckOnClick = true,
        };
        // Each toggle saves at once.
        handsFreeItem.CheckedChanged += (_, _) =>
        {
            var s = Settings.Load();
            s.HandsFreeEnabled = handsFreeItem.Checked;
            s.Save();
        };
        menu.Items.Add(handsFreeItem);

        // Per-user autostart at sign-in.
        var startupItem = new ToolStripMenuItem("Start Lansarel when I sign in")
        {
            Checked = Settings.Load().LaunchAtLogin,
            CheckOnClick = true,
        };
        startupItem.CheckedChanged += (_, _) =>
        {
            var s = Settings.Load();
            s.LaunchAtLogin = startupItem.Checked;
            s.Save();
            // The registration is synced immediately, not just at the next launch.
            var note = StartupRegistration.Sync(s.LaunchAtLogin);
            if (note is not null) Log.Write(note);
        };
        menu.Items.Add(startupItem);

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(licenseStatusItem);
        menu.Items.Add("License…", null, (_, _) => ShowLicenseDialog());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open log", null, (_, _) => Process.Start("notepad.exe", Log.Path));
        // ExitThread ends the message loop through ExitThreadCore below.
        menu.Items.Add("Quit Lansarel", null, (_, _) => ExitThread());
        return menu;
    }

    /// <summary>
    /// `on` and `off` are the two mode items, so exactly one stays checked after a click.
    /// </summary>
    private void SetMode(TextCleaner.Mode m, ToolStripMenuItem on, ToolStripMenuItem off)
    {
        mode = m;
        on.Checked = true;
        off.Checked = false;
        var s = Settings.Load();
        s.ConciseMode = m == TextCleaner.Mode.Concise;
        s.Save();
    }

    /// <summary>
    /// For example, a 70-character status keeps only its first 63 characters.
    /// </summary>
    private void SetStatus(string text) =>
        tray.Text = text.Length > 63 ? text[..63] : text; // NotifyIcon.Text caps at 63

    protected override void ExitThreadCore()
    {
        invoker.Dispose();
        // The hook is released early so no key events arrive while the recorder and models are
        // disposed. The tray is hidden before disposal so the icon leaves the notification area.
        hook.Dispose();
        recorder.Dispose();
        transcriber.Dispose();
        engine.Dispose();
        tray.Visible = false;
        tray.Dispose();
        base.ExitThreadCore();
    }
}

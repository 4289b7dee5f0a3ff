using Lansarel.Core;
using LansarelTray;
using Microsoft.Win32;
using Xunit;

// Settings, log, dictionary and registry live under the scratch HOME that tests/run sets.
public class TrayTests
{
    [Fact]
    public void SettingsRoundTripAndDefaults()
    {
        // Without a settings file, Load gives the defaults.
        File.Delete(Path.Combine(Settings.Dir, "settings.json"));
        var s = Settings.Load();
        // Defaults: trigger 0xA5, concise off, hands-free on, launch at login off, no licence key.
        Assert.Equal((0xA5, false, true, false, null), (s.TriggerVk, s.ConciseMode, s.HandsFreeEnabled, s.LaunchAtLogin, s.LicenseKey));
        Assert.Equal(Path.Combine(Settings.Dir, "models"), Path.GetDirectoryName(s.WhisperModelPath));

        s.ConciseMode = true;
        s.LicenseKey = "key";
        s.Save();
        Assert.Equal((true, "key"), (Settings.Load().ConciseMode, Settings.Load().LicenseKey));

        // A file that cannot be parsed must fall back to defaults instead of throwing.
        File.WriteAllText(Path.Combine(Settings.Dir, "settings.json"), "{ not json");
        Assert.False(Settings.Load().ConciseMode);
    }

    [Fact]
    public void DictionarySnapsWholeWordsInAnyCase()
    {
        Directory.CreateDirectory(Settings.Dir);
        // Lines are "spoken = written". A bare word maps to itself, and blank lines are skipped.
        File.WriteAllText(Path.Combine(Settings.Dir, "dictionary.txt"), "m n q = MNQ\n\nLansarel\nc sharp = C#\n");
        var entries = PersonalDictionary.Load();
        Assert.Equal(new[] { "MNQ", "Lansarel", "C#" }, entries.Select(e => e.Replacement));
        // Matches ignore case and spacing of letters as written, but only whole words, so
        // "lansarelx" stays.
        Assert.Equal("MNQ and Lansarel in C#, not lansarelx",
            PersonalDictionary.Apply(entries, "M N Q and LANSAREL in c sharp, not lansarelx"));

        File.Delete(Path.Combine(Settings.Dir, "dictionary.txt"));
        // With no dictionary file, Load returns an empty list.
        Assert.Empty(PersonalDictionary.Load());
    }

    [Fact]
    public void StartupRegistrationFollowsTheFlag()
    {
        static object? Registered() => Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run", "Lansarel", null);
        // First clear any registration left by an earlier run. Sync returns non-null only when it
        // changed something.
        StartupRegistration.Sync(false);
        Assert.NotNull(StartupRegistration.Sync(true));
        // The Run value is the executable path in quotes.
        Assert.Equal($"\"{Application.ExecutablePath}\"", Registered());
        Assert.Null(StartupRegistration.Sync(true));
        Assert.NotNull(StartupRegistration.Sync(false));
        Assert.Null(Registered());
        Assert.Null(StartupRegistration.Sync(false));
    }

    [Fact]
    public void LogAppendsFromSeveralThreads()
    {
        File.Delete(Log.Path);
        // 200 concurrent writes must each land as one whole line.
        Parallel.For(0, 200, i => Log.Write($"line {i}"));
        var lines = File.ReadAllLines(Log.Path);
        Assert.Equal(200, lines.Length);
        Assert.All(lines, l => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} line \d+$", l));
    }

    [Fact]
    public void LicenceKeysAreRefusedUntilTheMakerSetsItsKey()
    {
        // Null or blank input gives no result, while malformed text gives one that does not
        // unlock.
        Assert.Null(LicenseValidator.Validate(null));
        Assert.Null(LicenseValidator.Validate("  "));
        Assert.False(LicenseValidator.Validate("not a key")!.UnlocksApp);
        Assert.False(LicenseValidator.Validate("%%%.%%%")!.UnlocksApp);

        var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            """{"email":"a@example.com","tier":"subscription","expiry":"2999-01-01"}"""));
        // The payload fields are still reported from a key that does not unlock the app.
        var result = LicenseValidator.Validate(payload + "." + Convert.ToBase64String(new byte[256]))!;
        Assert.Equal((LicenseValidator.Tier.Subscription, "a@example.com", "2999-01-01", false),
            (result.Tier, result.Email, result.EffectiveExpiry, result.UnlocksApp));
    }
}

namespace Lansarel.Core;

/// <summary>
/// An install-bound trial deadline.
///
/// The first recorded use starts the clock, per machine; reinstalling gains
/// nothing. The record is a hidden file written to two per-user folders
/// (<see cref="SecureStore"/>); on read, the earliest valid record of both wins.
/// </summary>
public static class TrialMeter
{
    /// Hidden per-user record file.
    const string FileName = ".lansarel";           // JSON, HMAC-signed and machine-bound
    /// Shared HMAC key for the trial store. Plaintext in a binary the buyer
    /// owns: this raises the cost of reverting the record, it does not make the
    /// gate unbeatable.
    const string MacKey = "REPLACE_WITH_TRIAL_HMAC_KEY";

    /// Trial length in days. Env-overridable for tests only.
    public static int LimitDays
        => int.TryParse(Environment.GetEnvironmentVariable("LOCALFLOW_TRIAL_DAYS"), out var d) && d >= 0
            ? d : 7;

    // Each record is HMAC-signed over (version, day, machine id) and
    // version-tagged; the earliest valid record wins, so planting a FRESH store
    // can never reset the window, and a record copied from another machine has
    // the wrong id baked into its signature and fails.

    /// <summary>The recorded start day (yyyy-MM-dd). Null before first use.</summary>
    public static string? StartDay() => Load();

    /// <summary>
    /// Days used, per the record ONLY. Null before the first use — callers
    /// must treat that as "not started", never as "trial begins".
    /// </summary>
    public static int? DaysUsed()
    {
        // Null or unparsable means not started; DaysRemaining then reports the full limit.
        var start = Load();
        if (start == null || !DateTime.TryParse(start, out var d)) return null;
        // A start day in the future clamps to 0 used, not to a negative number.
        return Math.Max(0, (DateTime.Today - d.Date).Days);
    }

    /// <summary>
    /// Example: limit 7, started 3 days ago gives 4; before the first use it gives 7.
    /// </summary>
    public static int DaysRemaining() => Math.Max(0, LimitDays - (DaysUsed() ?? 0));

    /// <summary>True once the trial clock has run out (false = still trialing or not started).</summary>
    public static bool IsExhausted() => DaysUsed() is int used && used >= LimitDays;

    /// <summary>Mark the trial as started, only if it hasn't been already.</summary>
    public static void MarkStarted() => Record(SecureStore.Today());

    /// <summary>
    /// Record a trial-start day in both stores. Idempotent: if the same or an
    /// earlier day is already recorded, nothing changes.
    /// </summary>
    public static void Record(string day)
    {
        // Only the length is checked. Ordinal comparison orders yyyy-MM-dd strings by date, which
        // the earliest-wins rule depends on.
        if (day.Length != 10) return;                 // sanity: only ever a yyyy-MM-dd date
        var accrued = Load();
        // An equal or earlier recorded day leaves both stores unchanged, so the start can only
        // move earlier.
        if (accrued != null && string.CompareOrdinal(accrued, day) <= 0) return; // trial already started
        var machine = SecureStore.MachineId();
        // SortedDictionary fixes the key order, so the same day and machine always serialize to
        // identical JSON.
        var payload = new System.Collections.Generic.SortedDictionary<string, object>
        {
            ["d"] = day, ["m"] = Mac(day, machine), ["u"] = machine, ["v"] = 2,
        };
        // This rewrites both copies, which also restores a copy that was deleted.
        SecureStore.WriteAll(FileName, System.Text.Json.JsonSerializer.Serialize(payload));
    }

    /// <summary>
    /// The earliest SIGNED record over the union of present stores, for THIS
    /// machine; invalid copies (byte-copies, strangers') are ignored and count
    /// as nil — a read failure must never fail closed into "trial exhausted".
    /// </summary>
    static string? Load()
    {
        // Null here means no copy verified, which reads as not started rather than exhausted.
        string? earliest = null;
        foreach (var text in SecureStore.ReadAll(FileName))
        {
            try
            {
                var obj = System.Text.Json.JsonSerializer.Deserialize<
                    System.Collections.Generic.Dictionary<
                        string, System.Text.Json.JsonElement>>(text);
                // Any failed check skips only this copy. A wrong type in a field throws and is
                // caught below, with the same effect.
                if (obj == null
                    || !obj.TryGetValue("v", out var ver) || ver.GetInt32() != 2
                    || !obj.TryGetValue("d", out var d) || d.GetString() is not { } day
                    || !obj.TryGetValue("u", out var b) || b.GetString() != SecureStore.MachineId()
                    || !obj.TryGetValue("m", out var m) || m.GetString() != Mac(day, SecureStore.MachineId()))
                    continue;                          // wrong version / machine / MAC: not ours
                // The earliest valid day across both copies wins, so restoring an older or newer
                // file cannot move the start later.
                if (earliest == null || string.CompareOrdinal(day, earliest) < 0) earliest = day;
            }
            catch { } // swallow-ok: boundary — corrupt/truncated store: this copy counts as nil
        }
        return earliest;
    }

    /// <summary>
    /// The "2|" prefix ties the signature to the version, so a record signed under another version
    /// does not verify.
    /// </summary>
    static string Mac(string day, string machine) =>
        SecureStore.Hmac(MacKey, "2|" + day + "|" + machine);
}

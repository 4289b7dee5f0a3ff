/*
 * Tests a trial meter that each test points at a fresh temporary store directory and a fixed
 * machine id through environment variables. The tests check the start day, the days remaining and
 * exhaustion. They show that records are kept in copies under subfolders "a" and "b", that the
 * earliest valid record sets the start, and that records from another machine id or with an edited
 * date are not counted.
 */
using Lansarel.Core;
using Xunit;

public class TrialMeterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the new GUID gives each test its own empty
    /// store.
    /// </summary>
    readonly string store = Path.Combine(Path.GetTempPath(), "lansarel-trial-" + Guid.NewGuid().ToString("N"));

    public TrialMeterTests()
    {
        Environment.SetEnvironmentVariable("LANSAREL_TEST_STORE_DIR", store);
        Environment.SetEnvironmentVariable("LANSAREL_TEST_MACHINE_ID", "machine-a");
        // Clearing this override leaves the default trial length, which the first test expects to
        // be 7 days.
        Environment.SetEnvironmentVariable("LOCALFLOW_TRIAL_DAYS", null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LANSAREL_TEST_STORE_DIR", null);
        Environment.SetEnvironmentVariable("LANSAREL_TEST_MACHINE_ID", null);
        if (Directory.Exists(store)) Directory.Delete(store, true);
    }

    /// <summary>
    /// Gives the same yyyy-MM-dd form that StartDay returns; DaysAgo(3) is three days before
    /// today's local date.
    /// </summary>
    static string DaysAgo(int days) => DateTime.Today.AddDays(-days).ToString("yyyy-MM-dd");

    [Fact]
    public void TrialRunsFromTheFirstUse()
    {
        Assert.Null(TrialMeter.StartDay());
        Assert.Equal(7, TrialMeter.DaysRemaining());
        Assert.False(TrialMeter.IsExhausted());

        TrialMeter.MarkStarted();
        Assert.Equal(DaysAgo(0), TrialMeter.StartDay());
        Assert.Equal(7, TrialMeter.DaysRemaining());

        TrialMeter.Record(DaysAgo(3));
        // The earlier record moves the start back three days, leaving 7 − 3 = 4 days.
        Assert.Equal(4, TrialMeter.DaysRemaining());
        Assert.False(TrialMeter.IsExhausted());

        TrialMeter.Record(DaysAgo(7));
        // A start seven days back leaves 7 − 7 = 0 days.
        Assert.Equal(0, TrialMeter.DaysRemaining());
        Assert.True(TrialMeter.IsExhausted());
    }

    [Fact]
    public void TheEarliestValidRecordWins()
    {
        TrialMeter.Record(DaysAgo(2));
        // Saves the copy in store "a" while it still holds the two-days-ago start, so it can be
        // written back later.
        var later = File.ReadAllText(Path.Combine(store, "a", ".lansarel"));
        TrialMeter.Record(DaysAgo(5));
        TrialMeter.MarkStarted();
        Assert.Equal(DaysAgo(5), TrialMeter.StartDay());

        // Restoring the later record in one store does not move the start.
        File.WriteAllText(Path.Combine(store, "a", ".lansarel"), later);
        Assert.Equal(DaysAgo(5), TrialMeter.StartDay());
    }

    [Fact]
    public void TamperedOrOtherMachineRecordsAreIgnored()
    {
        TrialMeter.Record(DaysAgo(30));
        // Under another machine id, the record written for machine-a no longer counts.
        Environment.SetEnvironmentVariable("LANSAREL_TEST_MACHINE_ID", "machine-b");
        Assert.Null(TrialMeter.StartDay());
        Assert.False(TrialMeter.IsExhausted());

        Environment.SetEnvironmentVariable("LANSAREL_TEST_MACHINE_ID", "machine-a");
        foreach (var copy in new[] { "a", "b" })
        {
            var path = Path.Combine(store, copy, ".lansarel");
            // Changing only the date text in both copies makes the records fail validation.
            File.WriteAllText(path, File.ReadAllText(path).Replace(DaysAgo(30), DaysAgo(40)));
        }
        Assert.Null(TrialMeter.StartDay());
    }
}

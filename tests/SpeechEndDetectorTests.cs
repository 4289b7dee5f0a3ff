using Lansarel.Core;
using Xunit;

public class SpeechEndDetectorTests
{
    /// <summary>PCM16 mono 16 kHz at a constant peak, in tenth-of-a-second buffers.</summary>
    static bool Feed(SpeechEndDetector d, int peak, double seconds)
    {
        var buf = new byte[3200];
        for (int i = 0; i < buf.Length; i += 2) { buf[i] = (byte)peak; buf[i + 1] = (byte)(peak >> 8); }
        bool stop = false;
        for (int n = 0; n < Math.Round(seconds * 10); n++) stop = d.ShouldStop(buf, buf.Length);
        return stop;
    }

    [Fact]
    public void EndsAfterSilenceThatFollowsSpeech()
    {
        var d = new SpeechEndDetector();
        Assert.False(Feed(d, 5000, 1));
        Assert.True(d.SpeechSeen);
        Assert.False(Feed(d, 0, 2.4));
        Assert.True(Feed(d, 0, 0.1));
        Assert.Equal(5000, d.PeakSeen);
    }

    [Fact]
    public void StopsOnNoSpeechTimeoutAndOnMaximumDuration()
    {
        var quiet = new SpeechEndDetector();
        Assert.False(Feed(quiet, 100, 15));
        Assert.True(Feed(quiet, 100, 0.1));
        Assert.False(quiet.SpeechSeen);

        var talker = new SpeechEndDetector();
        Assert.False(Feed(talker, 5000, 180));
        Assert.True(Feed(talker, 5000, 0.1));
    }

    [Fact]
    public void LevelBetweenThresholdsKeepsThePreviousState()
    {
        var d = new SpeechEndDetector();
        Feed(d, 5000, 1);
        // Still speaking while the level hovers in the band: no end however long it lasts.
        Assert.False(Feed(d, 1000, 10));
        // From silence, the band stays silent: speech is not armed again.
        d.Reset();
        Feed(d, 0, 1);
        Feed(d, 1000, 1);
        Assert.False(d.SpeechSeen);
    }
}

using System.Collections.Concurrent;
using System.Diagnostics;
using LansarelTray;
using Xunit;

// The keyboard hook and the microphone, through the Windows stand-ins in stubs/.
public class StandInTests
{
    /// <summary>
    /// A fresh GUID per call, so runs never share a pipe or file.
    /// </summary>
    static string Scratch(string name) => Path.Combine(Path.GetTempPath(), $"lansarel-{name}-{Guid.NewGuid():N}");

    [Fact]
    public void TheTriggerIsPressedOnceAndReleased()
    {
        var fifo = Scratch("keys");
        // Opening a FIFO for writing blocks until a reader opens it, so the hook must be listening
        // before the write below.
        Process.Start("mkfifo", fifo)!.WaitForExit();
        Environment.SetEnvironmentVariable("LANSAREL_STUB_KEYS", fifo);
        var events = new BlockingCollection<string>();
        using (var hook = new KeyboardHook(0xA5))
        {
            hook.Pressed += () => events.Add("pressed");
            hook.Released += () => events.Add("released");
            using (var keys = new StreamWriter(new FileStream(fifo, FileMode.Open, FileAccess.Write)))
                keys.Write("down 65\nup 65\ndown 165\ndown 165\ndown 165\nup 165\n");
            Assert.True(events.TryTake(out var first, 5000));
            Assert.True(events.TryTake(out var second, 5000));
            Assert.Equal(("pressed", "released"), (first, second));
            // No further event may follow, such as a second Pressed from the repeats.
            Assert.False(events.TryTake(out _, 300));
        }
        File.Delete(fifo);
    }

    [Fact]
    public void TheRecorderGivesTheTakeAsWav()
    {
        // 8000 samples is half a second of mic input.
        var samples = Enumerable.Range(0, 8000).Select(i => (short)(i * 7)).ToArray();
        var mic = Scratch("mic.wav");
        File.WriteAllBytes(mic, ModelTests.Wav(samples).ToArray());
        Environment.SetEnvironmentVariable("LANSAREL_STUB_MIC", mic);
        using var recorder = new Recorder();
        var heard = 0;
        recorder.Chunk += (_, count) => Interlocked.Add(ref heard, count);

        recorder.Start();
        // Longer than the half-second file, so every sample has been read.
        Thread.Sleep(800);
        var wav = recorder.Stop()!.ToArray();
        // Standard 44-byte header: rate at 24, channels at 22, bits at 34, data length at 40.
        Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
        Assert.Equal((1, 16), (BitConverter.ToInt16(wav, 22), BitConverter.ToInt16(wav, 34)));
        Assert.Equal(wav.Length - 44, BitConverter.ToInt32(wav, 40));
        // The first 16000 data bytes must match the file. The take may run longer.
        Assert.Equal(ModelTests.Wav(samples).ToArray().Skip(44), wav.Skip(44).Take(16000));
        // 16000 is the file's sample data in bytes (8000 × 2).
        Assert.True(heard >= 16000);

        recorder.Start();
        // Stopping straight after starting gives no WAV.
        Assert.Null(recorder.Stop());
        File.Delete(mic);
    }
}

using NAudio.Wave;

namespace LansarelTray;

/// <summary>
/// The microphone: 16 kHz mono 16-bit PCM through winmm. Buffers arrive on winmm's callback
/// thread.
/// </summary>
public sealed class Recorder : IDisposable
{
    const int SampleRate = 16000;
    /// <summary>A quarter of a second of audio: a shorter take cannot hold speech.</summary>
    const int MinimumBytes = SampleRate * 2 / 4;

    readonly object gate = new();
    WaveIn? waveIn;
    MemoryStream? pcm;

    /// <summary>Each buffer as it arrives: the bytes and how many of them were recorded.</summary>
    public event Action<byte[], int>? Chunk;

    public bool IsRecording => waveIn is not null;

    public void Start()
    {
        lock (gate) pcm = new MemoryStream();
        // A function callback: the buffers come back on winmm's thread, with no window needed.
        waveIn = new WaveIn(WaveCallbackInfo.FunctionCallback()) { WaveFormat = new WaveFormat(SampleRate, 16, 1) };
        waveIn.DataAvailable += OnData;
        waveIn.StartRecording();
    }

    void OnData(object? sender, WaveInEventArgs e)
    {
        lock (gate) pcm?.Write(e.Buffer, 0, e.BytesRecorded);
        Chunk?.Invoke(e.Buffer, e.BytesRecorded);
    }

    /// <summary>
    /// Ends the take: a WAV at position 0 with a plain 44-byte header, or null when the take is
    /// too short to hold speech.
    /// </summary>
    public MemoryStream? Stop()
    {
        if (waveIn is null) return null;
        waveIn.StopRecording();
        waveIn.Dispose();
        waveIn = null;
        byte[] data;
        lock (gate) { data = pcm!.ToArray(); pcm = null; }
        if (data.Length < MinimumBytes) return null;

        var wav = new MemoryStream();
        var w = new BinaryWriter(wav);
        w.Write("RIFF".ToCharArray()); w.Write(36 + data.Length); w.Write("WAVEfmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(SampleRate); w.Write(SampleRate * 2);
        w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(data.Length); w.Write(data);
        wav.Position = 0;
        return wav;
    }

    public void Dispose() => waveIn?.Dispose();
}

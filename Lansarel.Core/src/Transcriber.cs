using Whisper.net;

namespace Lansarel.Core;

/// <summary>
/// Local speech-to-text via whisper.cpp (Whisper.net bindings).
/// </summary>
public sealed class Transcriber : IDisposable
{
    readonly WhisperFactory factory;

    public Transcriber(string modelPath)
    {
        // The model file is loaded once and reused for every transcription until Dispose.
        factory = WhisperFactory.FromPath(modelPath);
    }

    public async Task<string> TranscribeAsync(string wavPath, CancellationToken ct = default)
    {
        using var stream = File.OpenRead(wavPath);
        return await TranscribeAsync(stream, ct);
    }

    /// <summary>
    /// Transcribe a 16 kHz mono WAV stream. The wav is read into memory first so
    /// the processor gets a seekable stream.
    /// </summary>
    public async Task<string> TranscribeAsync(Stream wav, CancellationToken ct = default)
    {
        // Not disposed here; the buffer is read by GetBuffer and processed before return.
        var ms = new MemoryStream();
        await wav.CopyToAsync(ms, ct);

        // Skip an all-silence clip instead of transcribing it: Whisper
        // hallucinates on silence/noise. Amplitude gate: int16 peak >= 500.
        if (!HasSpeechEnergy(ms.GetBuffer(), (int)ms.Length)) return "";

        // Rewind after the copy, or the processor would read from the end of the stream.
        ms.Position = 0;
        var builder = factory.CreateBuilder()
            .WithLanguage("en")
            .WithNoSpeechThreshold(0.6f);
        // Without a valid positive override, Whisper.net's default thread count applies.
        if (int.TryParse(Environment.GetEnvironmentVariable("LOCALFLOW_WHISPER_THREADS"), out var threads) && threads > 0)
            builder = builder.WithThreads(threads); // more threads = faster STT on CPU
        await using var processor = builder.Build();

        var text = new System.Text.StringBuilder();
        await foreach (var segment in processor.ProcessAsync(ms, ct))
            text.Append(segment.Text);
        // Segments are joined with no separator, then non-speech markers are stripped.
        return NonSpeech.Strip(text.ToString());
    }

    // A single int16 sample with magnitude >= 500 counts as speech-like.
    // The 44-byte WAV header is skipped.
    static bool HasSpeechEnergy(byte[] buf, int len)
    {
        // Assumes a plain 44-byte header; a clip of 44 bytes or less has no samples and counts as
        // silent.
        for (var i = 44; i + 1 < len; i += 2)
        {
            var sample = (short)(buf[i] | (buf[i + 1] << 8));
            if (sample >= 500 || sample <= -500) return true;
        }
        return false;
    }

    /// <summary>
    /// Disposing the factory frees the native model, so the transcriber is unusable afterwards.
    /// </summary>
    public void Dispose() => factory.Dispose();
}

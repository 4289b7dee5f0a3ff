using Lansarel.Core;
using Xunit;

public class ModelTests
{
    [Fact]
    public void NonSpeechMarkersAreStripped()
    {
        Assert.Equal("", NonSpeech.Strip(" [BLANK_AUDIO]"));
        Assert.Equal("", NonSpeech.Strip("[Music] (upbeat music) [ Silence ] "));
        Assert.Equal("Hello world.", NonSpeech.Strip(" Hello [Music] world (upbeat music)."));
    }

    /// <summary>A 16 kHz mono 16-bit WAV with a plain 44-byte header.</summary>
    internal static MemoryStream Wav(short[] samples)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // RIFF chunk size is the file length minus its first 8 bytes: 36 header bytes plus 2 bytes
        // per sample.
        w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt ".ToCharArray());
        // Format chunk: size 16, PCM, mono, 16000 Hz, byte rate 32000 (16000 × 2), block align 2,
        // 16 bits per sample.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
        // Rewound so the reader starts at the header, not at the end of what was written.
        ms.Position = 0;
        return ms;
    }

    /// <summary>The stand-in models that tests/run makes with stubs/make-models.</summary>
    internal static string StandIn(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models", name);

    [Fact]
    public async Task TranscriberSkipsSilenceAndRunsTheWhisperModel()
    {
        using var transcriber = new Transcriber(StandIn("ggml-base.en.bin"));
        // One second of zero samples (16000 at 16 kHz) must give empty text.
        Assert.Equal("", await transcriber.TranscribeAsync(Wav(new short[16000])));
        // Two seconds of a sine at amplitude 8000. Only that some text comes back is checked, not
        // its wording.
        var loud = Enumerable.Range(0, 32000).Select(i => (short)(Math.Sin(i / 8.0) * 8000)).ToArray();
        Assert.NotNull(await transcriber.TranscribeAsync(Wav(loud)));
    }

    [Fact]
    public async Task LlmLoadsOnWarmUpAndAMissingOneIsReported()
    {
        using var engine = new LlamaEngine(StandIn("cleanup.gguf"));
        // WarmUpAsync returns null when the model loaded.
        Assert.Null(await new TextCleaner(engine).WarmUpAsync(new[] { "Lansarel" }, TextCleaner.Mode.Concise));

        using var missing = new LlamaEngine(Path.Combine(Path.GetTempPath(), "no-such-model.gguf"));
        // A missing model file comes back as the exception instead of being thrown.
        Assert.IsType<FileNotFoundException>(await new TextCleaner(missing).WarmUpAsync());
    }
}

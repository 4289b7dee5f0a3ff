namespace Lansarel.Core;

/// <summary>
/// Voice-activity end detection: stop recording when the speaker falls silent.
/// Every signal here is per-sample amplitude counting, so no model is needed.
///
/// The gate arms only after ~200 ms of voiced audio, and it has three
/// independent stop paths: silence after speech, a no-speech timeout, and a
/// maximum duration.
/// </summary>
public sealed class SpeechEndDetector
{
    // Peak sample amplitude thresholds.
    // Override with LOCALFLOW_VAD_SPEECH / LOCALFLOW_VAD_SILENCE for a
    // different microphone.
    static readonly int SpeechPeak = EnvInt("LOCALFLOW_VAD_SPEECH", 1500);
    /// <summary>
    /// Speech must be strictly louder than silence. The band between 700 and 1500 keeps the
    /// previous state, so a level hovering near one threshold does not flip back and forth.
    /// </summary>
    static readonly int SilencePeak = EnvInt("LOCALFLOW_VAD_SILENCE", 700);

    /// <summary>Silence after speech that counts as the end of the utterance,
    /// in seconds.</summary>
    public const double SilenceAfterSpeech = 2.5;

    /// <summary>How long a recording in which no speech was heard may run,
    /// in seconds.</summary>
    public const double NoSpeechTimeout = 15;

    /// <summary>Fail-safe ceiling: however the detector is misled, a
    /// recording can never run longer than this, in seconds.</summary>
    public const double MaxDuration = 180;

    /// <summary>
    /// The sample rate is assumed, not read from the audio. Feeding another rate skews every
    /// duration below.
    /// </summary>
    const int SampleRate = 16000;
    /// <summary>
    /// 0.2 s x 16000 = 3200 consecutive voiced samples before speech counts as seen.
    /// </summary>
    const double MinSpeechRun = 0.2;

    long samplesFed;
    long speechRun;
    long silenceRun;
    bool speechSeen;
    bool inSpeech;

    /// <summary>Highest sample peak observed, for diagnostics when picking
    /// LOCALFLOW_VAD_SPEECH on a specific microphone.</summary>
    public int PeakSeen { get; private set; }

    /// <summary>True once ~200 ms of audio above the speech threshold has been
    /// fed. Lets a watcher tell "stopped after speech" from "stopped on the
    /// no-speech timeout".</summary>
    public bool SpeechSeen => speechSeen;

    /// <summary>
    /// Call this between recordings; every counter and the peak carry over otherwise.
    /// </summary>
    public void Reset()
    {
        samplesFed = speechRun = silenceRun = 0;
        speechSeen = inSpeech = false;
        PeakSeen = 0;
    }

    /// <summary>
    /// Feed PCM16 mono 16 kHz bytes; returns true once the recording should
    /// end: speech preceded the silence, the no-speech timeout elapsed, or the
    /// maximum duration was passed.
    /// </summary>
    public bool ShouldStop(byte[] pcm, int count)
    {
        // Two bytes per sample. An odd trailing byte is ignored, and fewer than 2 bytes leaves the
        // state untouched.
        int samples = count / 2;
        if (samples == 0) return false;

        int peak = 0;
        for (int i = 0; i + 1 < count; i += 2)
        {
            // Little-endian int16. Negating -32768 gives 32768, which still fits in an int.
            int v = (short)(pcm[i] | (pcm[i + 1] << 8));
            if (v < 0) v = -v;
            if (v > peak) peak = v;
        }
        if (peak > PeakSeen) PeakSeen = peak;

        samplesFed += samples;
        // The decision uses the peak of the whole buffer, so one loud sample marks the entire
        // buffer voiced.
        if (peak >= SpeechPeak)
            inSpeech = true;      // voiced
        else if (peak <= SilencePeak)
            inSpeech = false;     // quiet; between the thresholds the prior state holds

        if (inSpeech)
        {
            speechRun += samples;
            silenceRun = 0;
            // Once set, speechSeen stays true until Reset, even through later silence.
            if (speechRun >= MinSpeechRun * SampleRate) speechSeen = true;
        }
        else
        {
            silenceRun += samples;
            // Any quiet buffer restarts the voiced run, so the 3200 samples must be uninterrupted.
            speechRun = 0;
        }

        double elapsed = samplesFed / (double)SampleRate;
        // 2.5 s x 16000 = 40000 consecutive quiet samples after speech ends the recording.
        if (speechSeen && silenceRun >= SilenceAfterSpeech * SampleRate) return true;   // end of utterance
        // After 15 s (240000 samples) without armed speech, the recording stops. Once speech has
        // been seen, this path never fires.
        if (!speechSeen && elapsed > NoSpeechTimeout) return true;   // nothing said
        return elapsed > MaxDuration;                                // final fail-safe
    }

    /// <summary>
    /// Missing, unparsable, zero or negative values all fall back to the default.
    /// </summary>
    static int EnvInt(string name, int fallback)
        => int.TryParse(Environment.GetEnvironmentVariable(name), out var v) && v > 0 ? v : fallback;
}

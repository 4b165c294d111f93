/*
 * Times each Whisper engine on one WAV clip and appends every result line both to a log file and
 * to the console. The clip is decoded once into 16 kHz mono floats; the GPU engine then runs
 * before the CPU one, each loaded and polled until ready or failed and then timed over three
 * transcriptions.
 */
using System.IO;
using NAudio.Wave;

namespace ZalriRa;

/// <summary>Times each Whisper engine on a recorded WAV and appends the results to
/// benchmark.txt in the log folder.</summary>
internal static class Benchmark
{
    public static async Task Run(string wavPath, string language)
    {
        // Appended, so results from repeated benchmarks pile up in the same file.
        var output = Path.Combine(AppPaths.Logs, "benchmark.txt");
        var samples = ReadWav(wavPath);
        void Out(string line)
        {
            File.AppendAllText(output, line + Environment.NewLine);
            Console.WriteLine(line);
        }
        // Samples are always 16 kHz after ReadWav, so 48000 samples prints 3.0 s.
        Out($"Audio: {samples.Length / (double)SpeechCapture.SampleRate:0.0} s, {Environment.ProcessorCount} logical processors");

        foreach (var engine in new[] { "gpu", "cpu" })
        {
            // Set before the CPU engine is built and never cleared, so the GPU engine has to come
            // first in the loop.
            if (engine == "cpu") Environment.SetEnvironmentVariable("ZALRIRA_WHISPER_CPU", "1");

            var whisper = new LocalWhisper();
            var started = DateTime.UtcNow;
            whisper.EnsureReady();
            // Polled every 50 ms, so the reported load time is accurate to about that step.
            while (whisper.State is not (LocalWhisper.WhisperState.Ready or LocalWhisper.WhisperState.Failed))
                await Task.Delay(50);
            Out($"{whisper.Engine}: loaded in {(DateTime.UtcNow - started).TotalSeconds:0.0} s ({whisper.State})");
            if (whisper.State is LocalWhisper.WhisperState.Failed) continue;

            for (int run = 1; run <= 3; run++)
            {
                var runStarted = DateTime.UtcNow;
                // Every run uses the same samples and the same fixed word list, so the timings
                // stay comparable.
                var text = await whisper.Transcribe(samples, language, ["Jona Rudd", "Elif Borow"], CancellationToken.None);
                Out($"{whisper.Engine} run {run}: {(DateTime.UtcNow - runStarted).TotalMilliseconds:0} ms: {text}");
            }
        }
    }

    /// <summary>16-bit PCM at any rate, mixed down to mono and resampled to 16 kHz by taking
    /// the nearest earlier sample.</summary>
    public static float[] ReadWav(string path)
    {
        using var reader = new WaveFileReader(path);
        var format = reader.WaveFormat;
        var raw = new byte[reader.Length];
        // Each frame is 2 bytes per channel, so 4000 stereo bytes give 1000 frames.
        int frames = reader.Read(raw, 0, raw.Length) / (2 * format.Channels);
        var mono = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            float sum = 0;
            for (int ch = 0; ch < format.Channels; ch++)
                sum += BitConverter.ToInt16(raw, (i * format.Channels + ch) * 2) / 32768f;
            mono[i] = sum / format.Channels;
        }
        if (format.SampleRate == SpeechCapture.SampleRate) return mono;
        // At 48 kHz the ratio is 3, so output sample i takes input sample 3i and the length
        // becomes frames / 3; at 44.1 kHz it is 2.75625, and indexes are truncated.
        double ratio = format.SampleRate / (double)SpeechCapture.SampleRate;
        var resampled = new float[(int)(frames / ratio)];
        for (int i = 0; i < resampled.Length; i++)
            resampled[i] = mono[(int)(i * ratio)];
        return resampled;
    }
}

/*
 * Downloads a speech model to a partial file, checks its SHA-256 against a fixed value, and only
 * then moves it into place and writes a marker file. The model counts as downloaded only when both
 * files exist. EnsureReady starts one background setup: download if needed, load on Vulkan or the
 * processor, warm up once, and report each step through State and Changed. Transcribe waits for
 * that setup, runs one utterance at a time with an audio context sized to its length, and returns
 * empty text for output that looks like no speech.
 */
using System.Diagnostics;
using System.IO;
using Whisper.net;
using LibraryLoader = Whisper.net.LibraryLoader;
using ZalriRa.Core;

namespace ZalriRa;

/// Whisper, on this PC: one 574 MB file, downloaded once from the official source, then every
/// sentence is transcribed on the graphics card, or on the processor when the card can't load it.
/// <example>
/// <code>var whisper = new LocalWhisper();
/// var text = await whisper.Transcribe(pcmFloat32Samples, "en", null, CancellationToken.None);</code>
/// </example>
internal sealed class LocalWhisper
{
    public const string FileName = "ggml-large-v3-turbo-q5_0.bin";
    public const string DownloadUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3-turbo-q5_0.bin";
    /// <summary>
    /// Used as the progress denominator only when the response has no Content-Length.
    /// </summary>
    public const long DownloadBytes = 574_041_195;
    /// <summary>
    /// Compared with the lowercase hex hash of the downloaded file, then written into the marker
    /// file.
    /// </summary>
    public const string Sha256 = "394221709cd5ad1f40c46e6031ca61bce88931e6e088c188294c6d5a55ffa7e2";
    public const string DownloadSize = "574 MB";

    /// <summary>How many threads Whisper uses: all cores but one, at least 2 and at most 16,
    /// unless ZALRIRA_WHISPER_THREADS sets the number.</summary>
    static int Threads => int.TryParse(Build.Switch("ZALRIRA_WHISPER_THREADS"), out var n)
        ? n : Math.Clamp(Environment.ProcessorCount - 1, 2, 16);

    public static readonly LocalWhisper Shared = new();

    /// <summary>
    /// Downloading carries a fraction that stays below 1, and Failed carries the exception message
    /// that Loaded later throws to callers.
    /// </summary>
    public abstract record WhisperState
    {
        public sealed record NotDownloaded : WhisperState;
        public sealed record Downloading(double Progress) : WhisperState;
        /// Downloaded and verified; not in memory yet — that takes a few seconds and only when first used.
        public sealed record Downloaded : WhisperState;
        /// Being read into memory (a few seconds, then every sentence is fast).
        public sealed record Loading : WhisperState;
        public sealed record Ready : WhisperState;
        public sealed record Failed(string Reason) : WhisperState;
    }

    /// <summary>
    /// After construction, State changes only through Set, so every change raises Changed.
    /// </summary>
    public WhisperState State { get; private set; }

    /// <summary>
    /// Carries no arguments, so handlers read State themselves. It is raised on whichever thread
    /// calls Set, often the background setup task.
    /// </summary>
    public event System.Action? Changed;

    WhisperFactory? _factory;
    /// <summary>
    /// Kept after it finishes so Loaded can await a setup that is already done. Setup catches every
    /// exception, so this task does not fault.
    /// </summary>
    Task? _setup;
    /// ggml keeps a single context per factory; transcriptions share it.
    readonly SemaphoreSlim _transcribing = new(1, 1);

    public string? Engine { get; private set; }

    internal LocalWhisper()
    {
        // A verified file on disk starts as Downloaded, not Ready, because nothing is loaded until
        // setup runs.
        State = IsDownloaded ? new WhisperState.Downloaded() : new WhisperState.NotDownloaded();
    }

    static string ModelPath => Path.Combine(AppPaths.Whisper, FileName);
    static string Marker => ModelPath + ".zalrira-complete";

    public bool IsDownloaded => File.Exists(Marker) && File.Exists(ModelPath);
    public bool IsReady => State is WhisperState.Ready;

    /// <summary>
    /// Returns null for Downloaded, Loading and Ready. The cast truncates, so a progress of 0.456
    /// shows as 45%.
    /// </summary>
    public string? NotReadyMessage(string languageName) => State switch
    {
        WhisperState.NotDownloaded => $"{languageName} needs a one-time {DownloadSize} download. It starts now; it runs on this PC.",
        WhisperState.Downloading d => $"{languageName} is still downloading ({(int)(d.Progress * 100)}%). It runs on this PC once it's done.",
        WhisperState.Failed => $"{languageName} couldn't download. Check your connection and try again in Settings → General.",
        _ => null
    };

    void Set(WhisperState state)
    {
        State = state;
        Changed?.Invoke();
    }

    /// Downloads and sets up Whisper in the background. Safe to call more than once.
    public void EnsureReady()
    {
        // The lock makes the check and the start one step, so two callers can't start two setups.
        // A failed setup leaves _factory null, so a later call retries.
        lock (this)
        {
            if (_setup is { IsCompleted: false } || _factory is not null) return;
            _setup = Task.Run(Setup);
        }
    }

    async Task Setup()
    {
        try
        {
            if (!IsDownloaded) await Download();
            Set(new WhisperState.Loading());
            // The timing covers loading and warm-up but not the download.
            var started = DateTime.UtcNow;
            _factory = Load();
            await Warm();
            Set(new WhisperState.Ready());
            Log.Speech.Info($"Whisper ready on {Engine} in {(DateTime.UtcNow - started).TotalSeconds:0.0} s");
        }
        catch (Exception e)
        {
            Log.Speech.Error("Whisper setup failed: " + e.Message);
            // Disposes the factory when loading succeeded but a later step threw, so a retry
            // starts from nothing.
            _factory?.Dispose();
            _factory = null;
            Set(new WhisperState.Failed(e.Message));
        }
    }

    static WhisperFactory LoadWith(bool gpu)
    {
        // Whisper.net loads its native library once per process and keeps the result, failure
        // included, so one load gets the whole order: Vulkan and then the processor, or the
        // processor alone.
        LibraryLoader.RuntimeOptions.RuntimeLibraryOrder = gpu
            ? [LibraryLoader.RuntimeLibrary.Vulkan, LibraryLoader.RuntimeLibrary.Cpu]
            : [LibraryLoader.RuntimeLibrary.Cpu];
        return WhisperFactory.FromPath(ModelPath, new WhisperFactoryOptions { UseGpu = gpu });
    }

    WhisperFactory Load()
    {
        // Any value of this switch, even an empty one, skips the graphics card. A load error is
        // not caught here, so Setup reports it as Failed.
        var factory = LoadWith(gpu: Build.Switch("ZALRIRA_WHISPER_CPU") is null);
        Engine = LibraryLoader.RuntimeOptions.LoadedLibrary?.ToString();
        return factory;
    }

    async Task Warm()
    {
        // One second of zeros at 16 kHz. warming makes Transcribe use _factory directly, because
        // Loaded would await _setup, the very task running this warm-up. Errors are ignored so a
        // failed warm-up still reaches Ready.
        var silence = new float[SpeechCapture.SampleRate];
        try { await Transcribe(silence, "en", null, default, warming: true); }
        catch { }
    }

    async Task Download()
    {
        Set(new WhisperState.Downloading(0));
        Log.Speech.Info("Downloading Whisper " + FileName);
        // Writes to a separate file so a partial download never sits at the model path.
        var part = ModelPath + ".part";
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ZalriRa-Windows/" + AppInfo.Version);
        // ResponseHeadersRead streams the body instead of buffering the whole model in memory.
        using (var response = await http.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? DownloadBytes;
            using var source = await response.Content.ReadAsStreamAsync();
            using var target = File.Create(part);
            var buffer = new byte[1024 * 1024];
            long done = 0;
            var lastReport = DateTime.MinValue;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                // Reports at most every 250 ms. For example, 287,020,597 of 574,041,195 bytes
                // gives 0.5. The cap at 0.999 means 100% is never shown while bytes are still
                // arriving.
                if (DateTime.UtcNow - lastReport > TimeSpan.FromMilliseconds(250))
                {
                    lastReport = DateTime.UtcNow;
                    Set(new WhisperState.Downloading(Math.Min(0.999, (double)done / total)));
                }
            }
        }
        string hash;
        // Runs after the write stream's block has closed it, so every byte is on disk before
        // hashing.
        using (var file = File.OpenRead(part))
        {
            hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(file)).ToLowerInvariant();
        }
        if (hash != Sha256)
        {
            // A mismatch deletes the partial file and throws, and Setup turns this into Failed.
            File.Delete(part);
            throw new InvalidOperationException("The speech model didn't download completely.");
        }
        File.Move(part, ModelPath, overwrite: true);
        // The marker is written last, so a crash before this line leaves the model counted as not
        // downloaded.
        await File.WriteAllTextAsync(Marker, Sha256);
        Log.Speech.Info("Whisper downloaded");
    }

    async Task<WhisperFactory> Loaded()
    {
        // Returns at once when a factory is loaded; otherwise it starts or joins setup and waits
        // for it.
        if (_factory is not null) return _factory;
        EnsureReady();
        if (_setup is not null) await _setup;
        return _factory ?? throw new SpeechCapture.CaptureError(
            State is WhisperState.Failed f ? f.Reason : "Speech isn't ready on this PC yet.");
    }

    /// <summary>Transcribes one utterance on this PC.</summary>
    /// <param name="samples">Raw audio: mono 16 kHz PCM, one float per sample, -1 to +1.</param>
    /// <param name="languageCode">Two-letter language code, or "auto" to let Whisper detect it (~+30 ms).</param>
    /// <param name="hints">Words Tölk just interpreted (with the guess itself), read as the model's opening words so it favors them over close-sounding ones. Never the whole transcript.</param>
    public async Task<string> Transcribe(float[] samples, string languageCode, IReadOnlyList<string>? hints, CancellationToken ct, bool warming = false)
    {
        // 1,600 samples is 0.1 s at 16 kHz. Shorter input returns empty without loading the model.
        if (samples.Length < SpeechCapture.SampleRate / 10) return "";           // under a tenth of a second is noise in a trench coat
        var factory = warming ? _factory! : await Loaded();
        // Cancellation while waiting throws before the try, so the semaphore is not released for a
        // slot it never took.
        await _transcribing.WaitAsync(ct);
        try
        {
            var started = DateTime.UtcNow;
            // For example, 3 s (48,000 samples) gives 150 + 128 = 278, while 0.5 s gives 153 and
            // is raised to the minimum of 256.
            var builder = factory.CreateBuilder()
                .WithLanguage(WhisperLanguage(languageCode))
                .WithThreads(Threads)
                .WithNoContext()                                     // every sentence starts fresh: no repeated words
                .WithSingleSegment()
                .WithTemperature(0)
                .WithAudioContextSize(AudioContext(samples.Length));
            // Only the first 30 hints are used. For example, Oslo and fjord become the prompt
            // "Oslo, fjord.".
            if (hints is { Count: > 0 })
            {
                // Whisper's prompt biases it toward these words over close-sounding ones.
                builder = builder.WithPrompt(string.Join(", ", hints.Take(30)) + ".");
            }
            // The processor is disposed after each utterance, while the factory stays loaded for
            // the next.
            await using var processor = builder.Build();
            var parts = new List<string>();
            await foreach (var segment in processor.ProcessAsync(samples, ct))
                parts.Add(segment.Text);
            var text = Txt.Trim(string.Join(" ", parts));
            if (!warming)
                Log.Speech.Info($"Whisper ({Engine}) transcribed {samples.Length / (double)SpeechCapture.SampleRate:0.0} s in {(DateTime.UtcNow - started).TotalMilliseconds:0} ms");
            return IsNoise(text) ? "" : text;
        }
        finally
        {
            // Released in finally so a failed or cancelled transcription doesn't block later ones.
            _transcribing.Release();
        }
    }

    /// ggml's per-utterance cost tracks the audio it encodes, not the 30 s it could, so a sentence is
    /// encoded at 20 ms of audio per step (audio_ctx 50 per second) plus about 2.5 s of headroom,
    /// at least 256 and at most 1500.
    public static int AudioContext(int sampleCount)
        => Math.Clamp((int)Math.Ceiling(sampleCount / (double)SpeechCapture.SampleRate * 50) + 128, 256, 1500);

    /// Safety net for the rare silence/noise pass: Whisper's known outputs for no speech at all.
    static bool IsNoise(string text)
    {
        // && binds tighter than ||, so text counts as noise when it is empty, fully bracketed or
        // fully parenthesised, for example "(music)".
        var t = text.Trim();
        return t.Length == 0 || t.StartsWith('[') && t.EndsWith(']') || t.StartsWith('(') && t.EndsWith(')');
    }

    /// Whisper models use "no", not "nb"/"nn".
    static string WhisperLanguage(string code) => code is "nb" or "nn" ? "no" : code;
}

/*
 * SpeechCapture: records the microphone as 16 kHz mono samples for Whisper, through NAudio's WinMM
 * input, and reports a 0-1 level for the overlay's meter as it goes. A developer build can set
 * ZALRIRA_DEBUG_AUDIO to a WAV file that is heard instead of the microphone. Access reads the
 * Windows privacy switches for desktop apps and whether any microphone is connected.
 */
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ZalriRa.Core;

namespace ZalriRa;

internal sealed class SpeechCapture
{
    public enum MicrophoneAccess { Granted, Denied, NoDevice }

    /// <summary>Listening couldn't start or speech isn't ready; the message is for the user.</summary>
    public sealed class CaptureError(string message) : Exception(message);

    public const int SampleRate = 16_000;
    private static readonly string? DebugAudio = Build.Switch("ZALRIRA_DEBUG_AUDIO");

    public static bool UsesDebugAudio => !string.IsNullOrEmpty(DebugAudio);

    /// <summary>The device's name as Microphones lists it; empty for the Windows default.</summary>
    public string Microphone { get; set; } = "";
    public float PeakLevel { get; private set; }
    /// <summary>Seconds recorded by the last Stop.</summary>
    public double Duration { get; private set; }

    /// <summary>The level of each chunk as it arrives, on the recording thread.</summary>
    public event Action<float>? Level;
    /// <summary>The device stopped by itself, such as when it was unplugged.</summary>
    public event Action? Interrupted;

    private readonly List<float> _samples = [];
    private WaveInEvent? _input;
    private bool _stopping;

    public void Start()
    {
        Cancel();
        PeakLevel = 0;
        if (UsesDebugAudio)
        {
            lock (_samples) _samples.AddRange(Benchmark.ReadWav(DebugAudio!));
            PeakLevel = LevelOf([.. _samples]);
            return;
        }

        var input = new WaveInEvent
        {
            DeviceNumber = DeviceNumber(Microphone),
            WaveFormat = new WaveFormat(SampleRate, 16, 1),
            BufferMilliseconds = 50,
        };
        input.DataAvailable += (_, e) =>
        {
            var chunk = new float[e.BytesRecorded / 2];
            for (var i = 0; i < chunk.Length; i++)
                chunk[i] = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;
            lock (_samples) _samples.AddRange(chunk);
            var level = LevelOf(chunk);
            PeakLevel = Math.Max(PeakLevel, level);
            Level?.Invoke(level);
        };
        input.RecordingStopped += (_, e) =>
        {
            if (!_stopping)
            {
                Log.Speech.Error("Microphone stopped: " + (e.Exception?.Message ?? "by the device"));
                Interrupted?.Invoke();
            }
        };
        _stopping = false;
        _input = input;
        try { input.StartRecording(); }
        catch (Exception e)
        {
            Cancel();
            throw new CaptureError("The microphone couldn't be opened: " + e.Message);
        }
    }

    /// <summary>Stops recording and hands over everything heard since Start.</summary>
    public float[] Stop()
    {
        Close();
        float[] samples;
        lock (_samples)
        {
            samples = [.. _samples];
            _samples.Clear();
        }
        Duration = samples.Length / (double)SampleRate;
        return samples;
    }

    /// <summary>Stops recording and drops what was heard.</summary>
    public void Cancel()
    {
        Close();
        lock (_samples) _samples.Clear();
    }

    private void Close()
    {
        if (_input is not { } input) return;
        _input = null;
        _stopping = true;
        input.StopRecording();
        input.Dispose();
    }

    /// <summary>
    /// Loudness of a chunk from 0 to 1: its RMS in decibels, with -50 dB and below as 0 and -10 dB
    /// and above as 1, so speech sits in the upper half and a quiet room near 0.
    /// </summary>
    public static float LevelOf(float[] chunk)
    {
        if (chunk.Length == 0) return 0;
        var rms = Math.Sqrt(chunk.Sum(s => (double)s * s) / chunk.Length);
        if (rms <= 0) return 0;
        return (float)Math.Clamp((20 * Math.Log10(rms) + 50) / 40, 0, 1);
    }

    /// <summary>The names of the connected microphones.</summary>
    public static IReadOnlyList<string> Microphones()
    {
        try
        {
            using var devices = new MMDeviceEnumerator();
            return devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Select(d => d.FriendlyName).ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>Whether Windows lets desktop apps use the microphone, and whether one is there.</summary>
    public static MicrophoneAccess Access()
    {
        const string store = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";
        static bool Denied(RegistryKey hive, string path) =>
            hive.OpenSubKey(path)?.GetValue("Value") as string == "Deny";

        if (Denied(Registry.LocalMachine, store) || Denied(Registry.CurrentUser, store)
            || Denied(Registry.CurrentUser, store + @"\NonPackaged"))
            return MicrophoneAccess.Denied;
        return WaveInEvent.DeviceCount == 0 ? MicrophoneAccess.NoDevice : MicrophoneAccess.Granted;
    }

    /// <summary>
    /// The WinMM device for a microphone name, or -1 (the default) when none matches. WinMM cuts
    /// names to 31 characters, so a device matches when the full name starts with its name.
    /// </summary>
    private static int DeviceNumber(string name)
    {
        if (name.Length == 0) return -1;
        for (var i = 0; i < WaveInEvent.DeviceCount; i++)
            if (name.StartsWith(WaveInEvent.GetCapabilities(i).ProductName, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }
}

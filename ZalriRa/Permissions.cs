/*
 * Reports whether SpeechCapture sees microphone access as granted, and opens the Windows
 * microphone privacy page through the shell.
 */
namespace ZalriRa;

/// <summary>
/// The microphone is the one setup asks for, and it is what blocks every reply: a desktop app is
/// switched off until it is turned on. <see cref="OpenMicrophoneSettings"/> opens that page.
/// </summary>
internal static class Permissions
{
    public static bool MicrophoneGranted => SpeechCapture.Access() == SpeechCapture.MicrophoneAccess.Granted;

    public static void OpenMicrophoneSettings() => Browser.Open("ms-settings:privacy-microphone");
}

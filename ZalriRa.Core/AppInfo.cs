namespace ZalriRa.Core;

/// <summary>
/// The running app's own identity: the bare version and the form a person reads.
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// The bare version, e.g. "1.0.0".
    /// A property rather than a <c>const</c> so the executable can assign it once at startup.
    /// </summary>
    public static string Version { get; set; } = "1.0.0";

    /// <summary>The version as a person is shown it.</summary>
    public static string DisplayVersion { get; set; } = "1.0.0";
}

/*
 * Settings is the JSON shape of the user's preferences, with fixed key names and initializer
 * defaults that stay in place when a key is absent from the file. SettingsStore loads it once at
 * construction and falls back to defaults when the file is missing or unreadable. Later changes go
 * through Update, which applies the change, copies EditKey into HotkeyNames.Chosen, saves, then
 * raises Changed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalriRa.Core;

// ----- Settings -----

public sealed class Settings
{
    [JsonPropertyName("editKey")] public EditKey? EditKey { get; set; }

    /// <summary>The hotkey; <c>Hotkey.Default</c> until the user picks another.</summary>
    [JsonPropertyName("hotkey")] public Hotkey Hotkey { get; set; } = Hotkey.Default;
    [JsonPropertyName("speechLocale")] public string SpeechLocale { get; set; } = "en-US";
    [JsonPropertyName("paused")] public bool Paused { get; set; }
    [JsonPropertyName("readsConversation")] public bool ReadsConversation { get; set; } = true;
    [JsonPropertyName("hasCompletedSetup")] public bool HasCompletedSetup { get; set; }
    [JsonPropertyName("hasSeenGuide")] public bool HasSeenGuide { get; set; }
    [JsonPropertyName("hasChosenSpeechLanguage")] public bool HasChosenSpeechLanguage { get; set; }
    [JsonPropertyName("hasAskedOpenAtLogin")] public bool HasAskedOpenAtLogin { get; set; }
    [JsonPropertyName("showsDraftDetails")] public bool ShowsDraftDetails { get; set; }
    [JsonPropertyName("savesDraftDetails")] public bool SavesDraftDetails { get; set; }
    [JsonPropertyName("browserAccessAllowed")] public bool BrowserAccessAllowed { get; set; }

    /// <summary>An empty microphone name means the system default.</summary>
    [JsonPropertyName("microphone")] public string Microphone { get; set; } = "";
    [JsonPropertyName("migratedFromReplyOS")] public bool MigratedFromReplyOS { get; set; }

    // Derived, never stored
    [JsonIgnore] public string SpeechLanguageCode => ReplyLanguage.LanguageOf(SpeechLocale);
    /// <summary>
    /// Chains through SpeechLanguageCode, so both derived values follow SpeechLocale on every read
    /// without being saved.
    /// </summary>
    [JsonIgnore] public string SpeechLanguageEnglishName => ReplyLanguage.EnglishName(SpeechLanguageCode);
}

/// <summary>Reads and writes the settings file.</summary>
public sealed class SettingsStore
{
    public Settings Values { get; private set; }
    public string FilePath { get; }

    /// <summary>Fires after every change that's written to disk, for observers that hold their own copy of settings.</summary>
    public event Action? Changed;

    public SettingsStore(string filePath)
    {
        FilePath = filePath;
        Values = Load(filePath) ?? new Settings();
        // The static HotkeyNames.Chosen is kept in step with EditKey here and after each Update.
        HotkeyNames.Chosen = Values.EditKey;
    }

    static Settings? Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json.Options);
        }
        catch { return null; }
    }

    public void Update(Action<Settings> change)
    {
        // The change mutates the live Values object, so it takes effect before Save writes it.
        change(Values);
        HotkeyNames.Chosen = Values.EditKey;
        Save();
        Changed?.Invoke();
    }

    void Save()
    {
        // A failed write is logged and swallowed, and Update still raises Changed afterwards.
        try { AtomicFile.Write(FilePath, JsonSerializer.Serialize(Values, Json.Pretty)); }
        catch (Exception ex) { Log.App.Error("Couldn't save settings: " + ex.Message); }
    }
}

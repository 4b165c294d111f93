/*
 * LegacyMigration: brings the settings and style of an install from before the rewrite (its folder
 * under %AppData%) into this one, once. Run answers null when there was nothing to import, else
 * whether the old install opened at login.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalriRa.Core;

namespace ZalriRa;

internal static class LegacyMigration
{
    public static bool? Run(SettingsStore settings, StyleStore style, string legacyFolder)
    {
        if (settings.Values.MigratedFromReplyOS || !Directory.Exists(legacyFolder)) return null;
        bool openAtLogin = false;
        try
        {
            var settingsFile = Path.Combine(legacyFolder, "settings.json");
            if (File.Exists(settingsFile))
            {
                var text = File.ReadAllText(settingsFile);
                openAtLogin = JsonNode.Parse(text)?["openAtLogin"]?.GetValue<bool>() ?? false;
                if (JsonSerializer.Deserialize<Settings>(text, Json.Options) is { } old)
                    settings.Update(s =>
                    {
                        s.Hotkey = old.Hotkey;
                        s.EditKey = old.EditKey;
                        s.SpeechLocale = old.SpeechLocale;
                        s.HasChosenSpeechLanguage = old.HasChosenSpeechLanguage;
                        s.Microphone = old.Microphone;
                        s.ReadsConversation = old.ReadsConversation;
                    });
            }
            if (StyleStore.Load(Path.Combine(legacyFolder, "style.json")) is { } profile)
                style.Update(_ => profile);
        }
        catch (Exception e)
        {
            Log.App.Error("Couldn't import the earlier install: " + e.Message);
        }
        settings.Update(s => s.MigratedFromReplyOS = true);
        Log.App.Info("Imported the earlier install's settings and style");
        return openAtLogin;
    }
}

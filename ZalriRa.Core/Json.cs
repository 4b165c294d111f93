/*
 * The JSON settings every file and the server share: camelCase names, enums as camelCase strings,
 * and numbers that may come quoted. AtomicFile writes a whole file so a crash never leaves half of it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalriRa.Core;

public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>Options, indented, for files a person may open.</summary>
    public static readonly JsonSerializerOptions Pretty = new(Options) { WriteIndented = true };
}

public static class AtomicFile
{
    /// <summary>Writes a temporary file beside the target, then moves it over the target.</summary>
    public static void Write(string path, string text)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temp = full + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, full, overwrite: true);
    }
}

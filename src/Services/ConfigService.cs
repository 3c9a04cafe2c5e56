using System.IO;
using System.Text.Json;
using LookAtThis.Models;

namespace LookAtThis.Services;

/// <summary>
/// Keeps the settings in a JSON file in the user's application data, where they survive updates
/// and a move of the program.
/// </summary>
public static class ConfigService
{
    /// <summary>
    /// For example "C:\Users\Ann\AppData\Roaming\LookAtThis". Tests point it at a folder of their
    /// own.
    /// </summary>
    public static string ConfigDir { get; internal set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LookAtThis");

    private static string ConfigFile => Path.Combine(ConfigDir, "config.json");

    /// <summary>Indented, so the file stays readable when a user opens it.</summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// The saved settings. A first start (no file yet) or a file that cannot be read or parsed gives
    /// the defaults, so bad settings never keep the program from opening.
    /// </summary>
    public static AppConfig Load()
    {
        try
        {
            // A file holding just "null" parses to null.
            return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigFile), Options) ?? new AppConfig();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppConfig();
        }
    }

    /// <summary>Writes the settings, creating the folder on the first save.</summary>
    public static void Save(AppConfig config)
    {
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(ConfigFile, JsonSerializer.Serialize(config, Options));
    }
}

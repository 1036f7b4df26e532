/*
 * Reads and writes AppSettings as indented JSON in settings.json, inside the SkySwitchPro folder
 * under local application data; the same folder holds the default Boltwood file and the
 * WeatherLogs folder.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SkySwitchPro_V1.Core.Settings;

// The settings as JSON under the user's local application data, in the SkySwitchPro folder.
public sealed class SettingsStore
{
    private static string AppDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SkySwitchPro");

    private static string SettingsPath() => Path.Combine(AppDir(), "settings.json");

    public static string DefaultBoltwoodPath() => Path.Combine(AppDir(), "10micronRefraction.txt");

    public static string DefaultStatsPath() => Path.Combine(AppDir(), "WeatherLogs", "weather_log.csv");

    // The defaults when the file is missing or cannot be read
    public AppSettings Load()
    {
        try
        {
            // A missing file (an IOException), an unreadable file, malformed JSON or a literal
            // null all produce a fresh AppSettings. Keys absent from the JSON keep their property
            // defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath())) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        // Creates the folder first; any write failure is passed on to the caller.
        Directory.CreateDirectory(AppDir());
        File.WriteAllText(SettingsPath(), JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}

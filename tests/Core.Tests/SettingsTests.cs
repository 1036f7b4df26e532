/*
 * Each test instance points XDG_DATA_HOME at a new temp folder, so SettingsStore reads and writes
 * settings.json under its SkySwitchPro subfolder there. The tests check a full save-and-load round
 * trip and that a missing or unreadable file gives defaults.
 */
using System;
using System.IO;
using SkySwitchPro_V1.Core.Settings;
using Xunit;

namespace Core.Tests;

// Kept off the real user folder: on Linux local application data follows XDG_DATA_HOME.
public sealed class SettingsTests
{
    private readonly string _dataHome = Directory.CreateTempSubdirectory("skyswitch-settings").FullName;

    /// <summary>
    /// Set before any SettingsStore is created in a test.
    /// </summary>
    public SettingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    [Fact]
    public void SavedSettingsLoadBackInANewStore()
    {
        var saved = new AppSettings
        {
            EnableBoltwood = true, BoltwoodPath = "/obs/refraction.txt",
            ApplyOffsets = true, TempOffsetC = -1.5, PressOffsetHpa = 2.3, RhOffsetPct = 4.1,
            EnableWeatherStats = true, WeatherStatsPath = "/obs/weather.csv",
            DarkMode = true,
        };
        // A second store does the loading, so the values must come from the file.
        new SettingsStore().Save(saved);

        var loaded = new SettingsStore().Load();

        // strict also fails if loaded has members that saved lacks.
        Assert.Equivalent(saved, loaded, strict: true);
    }

    [Fact]
    public void MissingOrCorruptFileLoadsDefaults()
    {
        // The fresh data home has no file yet.
        Assert.Equivalent(new AppSettings(), new SettingsStore().Load(), strict: true);

        Directory.CreateDirectory(Path.Combine(_dataHome, "SkySwitchPro"));
        // Truncated JSON must load as defaults rather than throw.
        File.WriteAllText(Path.Combine(_dataHome, "SkySwitchPro", "settings.json"), "{ \"DarkMode\": tru");

        Assert.Equivalent(new AppSettings(), new SettingsStore().Load(), strict: true);
    }
}

/*
 * Plain bag of settings serialized to JSON by property name. An empty path means none has been
 * chosen, and the view model fills in a default path when the matching feature is switched on.
 */
namespace SkySwitchPro_V1.Core.Settings;

public sealed class AppSettings
{
    public bool EnableBoltwood { get; set; }
    public string BoltwoodPath { get; set; } = "";

    public bool ApplyOffsets { get; set; }
    public double TempOffsetC { get; set; }
    public double PressOffsetHpa { get; set; }
    public double RhOffsetPct { get; set; }

    public bool EnableWeatherStats { get; set; }
    public string WeatherStatsPath { get; set; } = "";

    public bool DarkMode { get; set; }
}

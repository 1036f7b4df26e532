/*
 * Holds one STATUS reply as the raw fixed-point integers the device sends: the x10 fields carry
 * tenths (TempCx10 215 is 21.5 °C), the E7 fields carry degrees times 10^7, and AltCm is
 * centimetres, so callers divide before display.
 */
namespace SkySwitchPro_V1.Core.Models;

public sealed record StatusDto
{
    public long UptimeSeconds { get; init; }
    public bool MountOn { get; init; }

    public bool BmeOk { get; init; }
    public int TempCx10 { get; init; }
    public int Rhx10 { get; init; }
    public uint PressHpaX10 { get; init; }

    public bool GpsOk { get; init; }
    public bool GpsValid { get; init; }
    public int LatE7 { get; init; }
    public int LonE7 { get; init; }
    public int AltCm { get; init; }
    public int Sats { get; init; }
    public int HdopX10 { get; init; }
    public int SnrAvg { get; init; }

    public int AgeSeconds { get; init; }

    public bool UtcOk { get; init; }
    public int UtcHms { get; init; }                // HHmmss
    public int UtcDate { get; init; }               // YYYYMMDD
}

// Stand-in for the SkySwitch box (a device whose firmware is not part of this project).
// It opens a serial port by name and answers SkySwitchClient's lines as the README lists them,
// from its own state: uptime from its clock, UTC from the machine's clock, sensor and GPS values
// from its command line (key=value, defaults below), dark mode, and the mount power that a pulse toggles.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using SkySwitchPro_V1.Core.Protocol;

namespace SkySwitchDevice;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: SkySwitchDevice PORT [temp=12.5] [rh=60] [press=1013.2] [lat=45.4642] [lon=9.19] [alt=120] [sats=9]");
            return 2;
        }

        var values = new Dictionary<string, double>
        {
            ["temp"] = 12.5, ["rh"] = 60, ["press"] = 1013.2,
            ["lat"] = 45.4642, ["lon"] = 9.19, ["alt"] = 120, ["sats"] = 9,
        };
        foreach (var arg in args[1..])
        {
            var pair = arg.Split('=', 2);
            if (pair.Length != 2 || !values.ContainsKey(pair[0]) ||
                !double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            {
                Console.Error.WriteLine($"unknown argument: {arg}");
                return 2;
            }
            values[pair[0]] = v;
        }

        var clock = Stopwatch.StartNew();
        bool dark = false, mountOn = false;

        string Status()
        {
            var utc = DateTime.UtcNow;
            long I(string key, double scale) => (long)Math.Round(values[key] * scale);
            return string.Create(CultureInfo.InvariantCulture,
                $"STATUS;uptime={(long)clock.Elapsed.TotalSeconds};mount={(mountOn ? 1 : 0)};bme=1;temp={I("temp", 10)};rh={I("rh", 10)};press={I("press", 10)};" +
                $"gps=1;fix=1;lat={I("lat", 1e7)};lon={I("lon", 1e7)};alt={I("alt", 100)};sats={I("sats", 1)};hdop=9;snr=35;age=0;" +
                $"utcok=1;utc={utc:HHmmss};date={utc:yyyyMMdd}");
        }

        using var port = new SerialPort(args[0], 115200) { NewLine = "\n" };
        port.Open();
        var reader = new StreamReader(port.BaseStream, Encoding.ASCII);
        Console.WriteLine($"SkySwitch stand-in on {args[0]}");

        try
        {
            while (reader.ReadLine() is { } line)
            {
                if (!KeyValueLineParser.TryParse(line, out var tag, out var kv)) continue;

                switch (tag)
                {
                    case "HELLO": port.WriteLine("SKYSWITCH;fw=1.0.7;sn=SS-00001"); break;
                    case "PING": port.WriteLine("PONG"); break;
                    case "STATUS": port.WriteLine(Status()); break;
                    case "DARK":
                        if (KeyValueLineParser.TryGetBool01(kv, "val", out var on)) dark = on;
                        port.WriteLine($"DARK;val={(dark ? 1 : 0)}");
                        break;
                    case "PULSE":
                        mountOn = !mountOn;
                        port.WriteLine($"PULSE;ms={kv.GetValueOrDefault("ms", "0")}");
                        break;
                    default: port.WriteLine($"ERR;cmd={tag}"); break;
                }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"port lost: {ex.Message}");
        }

        return 0;
    }
}

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SkySwitchPro_V1.Core.Client;
using SkySwitchPro_V1.Core.Models;
using SkySwitchPro_V1.Serial;
using Xunit;

namespace Core.Tests;

// SkySwitchClient and SerialPortTransport against the device stand-in, over a socat pty pair.
public sealed class LinkTests : IDisposable
{
    /// <summary>
    /// One limit serves three waits: for socat's links, for Ask's deadline, and for the status and
    /// error events.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private readonly Process _socat;
    private readonly string _clientEnd;
    private readonly SkySwitchClient _client = new(new SerialPortTransport());
    /// <summary>
    /// Filled from the client's RawLineReceived handler, which may run on another thread; TryTake
    /// with a timeout lets a test block until a line arrives.
    /// </summary>
    private readonly BlockingCollection<string> _lines = new();

    public LinkTests()
    {
        var dir = Directory.CreateTempSubdirectory("skyswitch").FullName;
        _clientEnd = Path.Combine(dir, "client");
        var deviceEnd = Path.Combine(dir, "device");

        _socat = Process.Start("socat", $"pty,raw,echo=0,link={_clientEnd} pty,raw,echo=0,link={deviceEnd}");
        // socat makes its links asynchronously, so the test waits until both paths exist before
        // using them.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(_clientEnd) && File.Exists(deviceEnd), Timeout), "socat made no pty pair");

        _ = Task.Run(() => SkySwitchDevice.Program.Main([deviceEnd, "lon=-7.25", "temp=-3.4"]));
        _client.RawLineReceived += (_, line) => _lines.Add(line);
    }

    public void Dispose()
    {
        // Disconnecting first closes the port from the client side, which raises no Error, as the
        // last test shows; killing socat under an open port would.
        _client.Disconnect();
        if (!_socat.HasExited) _socat.Kill();
        _socat.WaitForExit();
    }

    // Sends a command until a line with the given start comes back (the stand-in may still be starting).
    private string Ask(Action send, string replyStart)
    {
        var until = DateTime.UtcNow + Timeout;
        // Drops stale lines from earlier commands so an old reply cannot satisfy this call.
        while (_lines.TryTake(out _)) { }
        while (DateTime.UtcNow < until)
        {
            send();
            // Non-matching lines are skipped; 300 ms without any line ends the round and sends
            // again.
            while (_lines.TryTake(out var line, 300))
                if (line.StartsWith(replyStart, StringComparison.Ordinal))
                    return line;
        }
        throw new TimeoutException($"no {replyStart} line");
    }

    [Fact]
    public async Task HelloIsAnsweredWithFirmwareAndSerialNumber()
    {
        await _client.ConnectAsync(_clientEnd, 115200);
        Assert.Equal("SKYSWITCH;fw=1.0.7;sn=SS-00001", Ask(_client.Hello, "SKYSWITCH;"));
    }

    [Fact]
    public async Task StatusCarriesTheDeviceValues()
    {
        var statuses = new BlockingCollection<StatusDto>();
        // Subscribed before connecting so the parsed status cannot be missed.
        _client.StatusReceived += (_, st) => statuses.Add(st);
        await _client.ConnectAsync(_clientEnd, 115200);

        Ask(_client.RequestStatus, "STATUS;");
        Assert.True(statuses.TryTake(out var st, Timeout));

        Assert.Equal(-72_500_000, st.LonE7);
        Assert.Equal(-34, st.TempCx10);
        Assert.True(st.UtcOk && st.GpsValid && st.BmeOk);
        // UtcHms is padded to six digits, so 9:05:07 sent as 90507 parses as 090507; both styles
        // keep the result in UTC.
        var sent = DateTime.ParseExact($"{st.UtcDate}{st.UtcHms:000000}", "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        Assert.InRange((DateTime.UtcNow - sent).TotalSeconds, -2, 10);
    }

    [Fact]
    public async Task DarkModeIsSetAndEchoed()
    {
        await _client.ConnectAsync(_clientEnd, 115200);

        Ask(() => _client.SetDarkMode(true), "DARK;val=1");
        Ask(_client.RequestDarkMode, "DARK;val=1");
        Ask(() => _client.SetDarkMode(false), "DARK;val=0");
    }

    [Fact]
    public async Task LosingThePortRaisesErrorButDisconnectingDoesNot()
    {
        var errors = new BlockingCollection<Exception>();
        _client.Error += (_, ex) => errors.Add(ex);

        await _client.ConnectAsync(_clientEnd, 115200);
        Ask(_client.Ping, "PONG");
        // A deliberate disconnect must raise no Error within 500 ms.
        await _client.DisconnectAsync();
        Assert.False(errors.TryTake(out _, 500));

        // Reconnecting to the same port after a disconnect must work.
        await _client.ConnectAsync(_clientEnd, 115200);
        Ask(_client.Ping, "PONG");
        // Killing socat removes the pty under the open port, which the client must report through
        // Error.
        _socat.Kill();
        Assert.True(errors.TryTake(out _, Timeout));
    }
}

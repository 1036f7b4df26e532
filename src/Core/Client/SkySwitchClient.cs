/*
 * Runs a line-based exchange with the device over the transport. ConnectAsync opens the port and
 * starts a background read loop, and the command methods each write one text line. Every line read
 * is raised as RawLineReceived; a line that parses with the tag STATUS is also turned into a
 * StatusDto and raised as StatusReceived. All three events fire on the read loop's background
 * thread, not the UI thread, so subscribers must marshal their own updates. DisconnectAsync
 * cancels the loop's token before closing the port, and that is how the loop tells a deliberate
 * close from a failure it reports through Error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SkySwitchPro_V1.Core.Models;
using SkySwitchPro_V1.Core.Protocol;
using SkySwitchPro_V1.Serial;

namespace SkySwitchPro_V1.Core.Client;

// Talks to the SkySwitch box: one command a line out, one reply a line back (see README).
public sealed class SkySwitchClient
{
    private readonly SerialPortTransport _transport;
    private CancellationTokenSource? _readCts;

    public event EventHandler<string>? RawLineReceived;
    public event EventHandler<StatusDto>? StatusReceived;
    public event EventHandler<Exception>? Error;

    public SkySwitchClient(SerialPortTransport transport)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public async Task ConnectAsync(string portName, int baudRate)
    {
        await _transport.OpenAsync(portName, baudRate).ConfigureAwait(false);

        // Each connection gets its own source, and the loop captures its token, so clearing or
        // replacing _readCts later does not change which token a running loop watches.
        var cts = new CancellationTokenSource();
        _readCts = cts;
        _ = Task.Run(() => ReadLoopAsync(cts.Token));
    }

    /// <summary>
    /// Blocks the caller until the port is closed; the close itself runs on the thread pool inside
    /// the transport.
    /// </summary>
    public void Disconnect() => DisconnectAsync().GetAwaiter().GetResult();

    public Task DisconnectAsync()
    {
        // The exchange makes a second disconnect cancel nothing. Cancelling before closing means
        // the read failure caused by the close is swallowed instead of being raised as Error.
        Interlocked.Exchange(ref _readCts, null)?.Cancel();
        return _transport.CloseAsync();
    }

    /// <summary>
    /// Each command is written as one line; a port that is not open makes the transport throw
    /// InvalidOperationException here.
    /// </summary>
    public void Hello() => _transport.WriteLine("HELLO");
    public void Ping() => _transport.WriteLine("PING");
    public void RequestStatus() => _transport.WriteLine("STATUS");
    public void RequestDarkMode() => _transport.WriteLine("DARK");
    public void SetDarkMode(bool on) => _transport.WriteLine(on ? "DARK;val=1" : "DARK;val=0");
    public void Pulse(int milliseconds) => _transport.WriteLine($"PULSE;ms={milliseconds}");

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A null line means the stream has ended; turning it into an exception sends it
                // through Error like any other read failure.
                var line = await _transport.ReadLineAsync(ct).ConfigureAwait(false)
                           ?? throw new IOException("The serial port was closed.");

                // Every line goes out raw first, STATUS lines included; lines that fail to parse
                // or carry another tag stop here.
                RawLineReceived?.Invoke(this, line);

                if (KeyValueLineParser.TryParse(line, out var tag, out var kv) && tag == "STATUS")
                    StatusReceived?.Invoke(this, ParseStatus(kv));
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Only failures that happen while no cancellation was requested reach subscribers.
            Error?.Invoke(this, ex);
        }
        catch
        {
            // the port was closed on purpose
        }
    }

    private static StatusDto ParseStatus(Dictionary<string, string> kv)
    {
        // A missing or non-integer value becomes 0, and a missing flag or one that is not 0/1
        // becomes false, so a partial line still gives a full record; for example
        // 'STATUS;temp=215' yields TempCx10 215 with everything else zero or false.
        long N(string key) => kv.TryGetValue(key, out var s) &&
                              long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        bool B(string key) => KeyValueLineParser.TryGetBool01(kv, key, out var b) && b;

        return new StatusDto
        {
            UptimeSeconds = N("uptime"),
            MountOn = B("mount"),
            BmeOk = B("bme"),
            TempCx10 = (int)N("temp"),
            Rhx10 = (int)N("rh"),
            PressHpaX10 = (uint)N("press"),
            GpsOk = B("gps"),
            GpsValid = B("fix"),
            LatE7 = (int)N("lat"),
            LonE7 = (int)N("lon"),
            AltCm = (int)N("alt"),
            Sats = (int)N("sats"),
            HdopX10 = (int)N("hdop"),
            SnrAvg = (int)N("snr"),
            AgeSeconds = (int)N("age"),
            UtcOk = B("utcok"),
            UtcHms = (int)N("utc"),
            UtcDate = (int)N("date"),
        };
    }
}

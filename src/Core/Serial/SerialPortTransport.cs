/*
 * Wraps one SerialPort. Writes go through SerialPort.WriteLine with a '\n' terminator, while reads
 * go through a StreamReader over the port's base stream, so lines ending in either '\n' or '\r\n'
 * are read. Opening and closing run on the thread pool because both block.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SkySwitchPro_V1.Serial;

// One serial port, read and written as text lines.
public sealed class SerialPortTransport
{
    private SerialPort? _port;
    private StreamReader? _reader;

    public Task OpenAsync(string portName, int baudRate) => Task.Run(() =>
    {
        // NewLine only affects the terminator that WriteLine appends; reading does not use it.
        var port = new SerialPort(portName, baudRate) { NewLine = "\n" };
        port.Open();
        _reader = new StreamReader(port.BaseStream, Encoding.ASCII);
        _port = port;
    });

    public void WriteLine(string line)
    {
        // Throws until OpenAsync has finished, and again after CloseAsync.
        var port = _port ?? throw new InvalidOperationException("The serial port is not open.");
        port.WriteLine(line);
    }

    // null when the port has nothing more to give
    public async Task<string?> ReadLineAsync(CancellationToken ct)
    {
        var reader = _reader ?? throw new InvalidOperationException("The serial port is not open.");
        return await reader.ReadLineAsync(ct).ConfigureAwait(false);
    }

    public Task CloseAsync() => Task.Run(() =>
    {
        _reader = null;
        // Disposing the port ends its stream, so a pending ReadLineAsync fails or returns null.
        // The exchange ensures only one caller disposes the port.
        Interlocked.Exchange(ref _port, null)?.Dispose();
    });
}

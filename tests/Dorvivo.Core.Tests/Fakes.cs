/*
 * Test doubles for device access. RecordingIo stands in for the spooler, the serial ports and
 * network writes by logging every call and replaying scripted probe replies and failures.
 * TcpPrinter is a loopback listener that collects whatever real socket code sends, one entry per
 * connection.
 */
using System.Net;
using System.Net.Sockets;
using Dorvivo.Core.Bridge;

namespace Dorvivo.Core.Tests;

/// <summary>Recording device I/O for what no machine here has: spooler, registry, COM ports.</summary>
sealed class RecordingIo : IDeviceIo
{
    /// <summary>
    /// ListPrinters and ListSerialPorts return these lists directly, so a test can change them
    /// between calls.
    /// </summary>
    public List<SpoolerPrinter> Printers { get; } = new();
    public List<SerialPortInfo> Ports { get; } = new();
    /// <summary>
    /// Kind is "network", "usb" or "serial". Target is host:port, the printer name, or port@baud.
    /// </summary>
    public List<(string Kind, string Target, byte[] Data)> Writes { get; } = new();
    public List<(string Port, int Baud)> Queries { get; } = new();
    /// <summary>Reply to a probe, by port and baud.</summary>
    public Func<string, int, byte[]> Reply { get; set; } = (_, _) => [];
    /// <summary>Failures thrown by the next writes, one each.</summary>
    public Queue<Exception> Failures { get; } = new();

    public byte[] Query(string port, int baud, byte[] data, TimeSpan timeout)
    {
        // Queries is locked, so probes that run at the same time can append without corrupting the
        // list.
        lock (Queries) Queries.Add((port, baud));
        return Reply(port, baud);
    }
    public IReadOnlyList<SpoolerPrinter> ListPrinters() => Printers;
    public IEnumerable<SerialPortInfo> ListSerialPorts() => Ports;
    public void WriteNetwork(string host, int port, byte[] data, TimeSpan timeout) => Write("network", $"{host}:{port}", data);
    public void WriteSpooler(string printerName, byte[] data, string documentName) => Write("usb", printerName, data);
    public void WriteSerial(string port, int baud, byte[] data, TimeSpan timeout) => Write("serial", $"{port}@{baud}", data);

    private void Write(string kind, string target, byte[] data)
    {
        // A queued failure is thrown before anything is recorded, so a failed write leaves no
        // entry in Writes.
        if (Failures.TryDequeue(out var e)) throw e;
        Writes.Add((kind, target, data));
    }
}

/// <summary>A receipt printer on 127.0.0.1: every connection's bytes, in order.</summary>
sealed class TcpPrinter : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, which Port reads back.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<byte[]> _jobs = new();

    public TcpPrinter()
    {
        _listener.Start();
        // The accept loop runs in the background until Dispose stops the listener, which makes the
        // accept throw and the loop return.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient c;
                try { c = await _listener.AcceptTcpClientAsync(); } catch { return; }
                using (c)
                {
                    var ms = new MemoryStream();
                    // CopyToAsync reads until the client closes, so each stored job is the whole
                    // of one connection.
                    await c.GetStream().CopyToAsync(ms);
                    // PulseAll wakes any Received call waiting for more jobs.
                    lock (_jobs) { _jobs.Add(ms.ToArray()); Monitor.PulseAll(_jobs); }
                }
            }
        });
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The bytes of the first <paramref name="count"/> connections.</summary>
    public byte[] Received(int count = 1)
    {
        lock (_jobs)
        {
            // Each wait gives up the lock for up to 5 s and then rechecks the count. A wait that
            // times out throws.
            while (_jobs.Count < count)
                if (!Monitor.Wait(_jobs, 5000)) throw new TimeoutException("rien reçu");
            // Returns the first count jobs joined into one byte array, in arrival order.
            return _jobs.Take(count).SelectMany(j => j).ToArray();
        }
    }

    public void Dispose() => _listener.Stop();
}

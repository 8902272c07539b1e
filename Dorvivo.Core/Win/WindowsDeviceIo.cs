/*
 * Sends raw bytes to printers and displays on Windows, either over TCP, as a RAW spooler job or
 * over a COM port, and lists printers and serial ports from the local-machine registry. Each
 * write, and the serial query, opens its socket, printer handle or port, uses it and closes it
 * before returning, so nothing is kept between calls. Failures surface as exceptions: a
 * TimeoutException for an unreachable host, a Win32Exception for any spooler step, and whatever
 * SerialPort throws for COM ports. The one exception to this is a read timeout in Query, which
 * becomes an empty answer.
 */
using System.ComponentModel;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Dorvivo.Core.Bridge;
using Microsoft.Win32;

namespace Dorvivo.Win;

/// <summary>
/// Périphériques sous Windows : impression TCP brute, travaux RAW du spooler (winspool.drv),
/// ports COM, et liste des imprimantes et des ports série lue dans le registre.
/// </summary>
public sealed class WindowsDeviceIo : IDeviceIo
{
    public void WriteNetwork(string host, int port, byte[] data, TimeSpan timeout)
    {
        using var client = new TcpClient();
        // Connects asynchronously so that the wait for the connection can be bounded by the
        // timeout.
        var connect = client.BeginConnect(host, port, null, null);
        if (!connect.AsyncWaitHandle.WaitOne(timeout))
            throw new TimeoutException($"imprimante {host}:{port} injoignable");
        // EndConnect rethrows a refused or failed connection as an exception once the wait handle
        // has been signalled.
        client.EndConnect(connect);
        // The same timeout bounds the send, truncated to whole milliseconds.
        client.SendTimeout = (int)timeout.TotalMilliseconds;
        using var stream = client.GetStream();
        stream.Write(data, 0, data.Length);
        stream.Flush();
    }

    public void WriteSpooler(string printerName, byte[] data, string documentName)
    {
        // The handle from OpenPrinter is released by the outer finally whatever fails after it.
        if (!OpenPrinter(printerName, out var h, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // RAW asks the spooler to pass the bytes to the printer unchanged. OutputFile is left
            // null so the job is not redirected to a file.
            var doc = new DocInfo1 { DocName = documentName, DataType = "RAW" };
            // Level 1 matches the DocInfo1 layout. StartDocPrinter returns a job id, and zero
            // means failure.
            if (StartDocPrinter(h, 1, ref doc) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                if (!StartPagePrinter(h)) throw new Win32Exception(Marshal.GetLastWin32Error());
                if (!WritePrinter(h, data, data.Length, out var written)) throw new Win32Exception(Marshal.GetLastWin32Error());
                // A partial write counts as a failure: 200 bytes written out of 300 gives the
                // message "200 octets écrits sur 300".
                if (written != data.Length) throw new Win32Exception($"{written} octets écrits sur {data.Length}");
                // The page is ended only on success. On any failure the finally blocks still end
                // the document and close the printer.
                EndPagePrinter(h);
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }

    public void WriteSerial(string port, int baud, byte[] data, TimeSpan timeout)
    {
        using var sp = Open(port, baud, timeout);
        sp.Write(data, 0, data.Length);
    }

    public byte[] Query(string port, int baud, byte[] data, TimeSpan timeout)
    {
        using var sp = Open(port, baud, timeout);
        sp.Write(data, 0, data.Length);
        var buffer = new byte[256];
        // Returns what a single Read delivers, up to 256 bytes. The range copies just the received
        // prefix, so 3 bytes read give a 3-element array.
        try { return buffer[..sp.Read(buffer, 0, buffer.Length)]; }
        catch (TimeoutException) { return []; }
    }

    public IReadOnlyList<SpoolerPrinter> ListPrinters()
    {
        // Each subkey is one installed printer. Its Port and Printer Driver values fill the
        // record, and missing or non-string values become empty strings.
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers");
        // A missing key yields an empty list rather than an exception.
        if (key == null) return [];
        var list = new List<SpoolerPrinter>();
        foreach (var name in key.GetSubKeyNames())
        {
            using var p = key.OpenSubKey(name);
            list.Add(new SpoolerPrinter(name, p?.GetValue("Port") as string ?? "", p?.GetValue("Printer Driver") as string ?? ""));
        }
        return list;
    }

    public IEnumerable<SerialPortInfo> ListSerialPorts()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
        if (key == null) return [];
        // Each value name is a device path and its data the port name. ToList runs the query while
        // the key is still open, since a lazy query would only read after the key was disposed.
        return key.GetValueNames()
            .Select(device => new SerialPortInfo(key.GetValue(device) as string ?? "", device))
            .Where(p => p.Name.Length > 0).ToList();
    }

    private static SerialPort Open(string port, int baud, TimeSpan timeout)
    {
        var ms = (int)timeout.TotalMilliseconds;
        // Fixed 8N1 framing, and the one timeout bounds both writes and reads.
        var sp = new SerialPort(port, baud, Parity.None, 8, StopBits.One) { WriteTimeout = ms, ReadTimeout = ms };
        sp.Open();
        return sp;
    }

    /// <summary>
    /// Sequential Unicode layout matching DOC_INFO_1W, the structure StartDocPrinter reads at level
    /// 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string DocName;
        public string? OutputFile;
        public string DataType;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr handle, int level, ref DocInfo1 doc);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] data, int count, out int written);
}

namespace Dorvivo.Core.Bridge;

/// <summary>Entrées-sorties des périphériques sur lesquelles repose <see cref="Hardware"/> :
/// liste des imprimantes et des ports, écriture réseau, spooler ou série, sondage d'un port.</summary>
public interface IDeviceIo
{
    /// <summary>Écrit <paramref name="data"/> sur le port série et renvoie ce qui arrive dans le délai (vide sinon).</summary>
    byte[] Query(string port, int baud, byte[] data, TimeSpan timeout);

    IReadOnlyList<SpoolerPrinter> ListPrinters();

    IEnumerable<SerialPortInfo> ListSerialPorts();

    void WriteNetwork(string host, int port, byte[] data, TimeSpan timeout);

    /// <summary>
    /// documentName is the job name shown in the spooler queue.
    /// </summary>
    void WriteSpooler(string printerName, byte[] data, string documentName);

    /// <summary>
    /// timeout bounds the write. Hardware passes WriteTimeout for printers and 3 s for the display.
    /// </summary>
    void WriteSerial(string port, int baud, byte[] data, TimeSpan timeout);
}

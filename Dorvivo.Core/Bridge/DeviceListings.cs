/*
 * Plain records for a spooler printer and a serial port.
 */
namespace Dorvivo.Core.Bridge;

public sealed record SpoolerPrinter(string Name, string Port = "", string Driver = "");

public sealed record SerialPortInfo(string Name, string Device = "");

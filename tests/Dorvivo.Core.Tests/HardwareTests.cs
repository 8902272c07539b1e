/*
 * Exercises Hardware detection and printing against RecordingIo. It covers how the printer kind
 * follows the config, how COM ports are ordered and probed, which port the display takes, which
 * spooler printer counts as a receipt printer, and how a failed print is retried.
 * DeviceInfo.Describe turns each detected device into the short text that the assertions compare.
 */
using Dorvivo.Core.Bridge;

namespace Dorvivo.Core.Tests;

public class HardwareTests
{
    /// <summary>
    /// An office printer, a virtual PDF printer and a receipt printer. Only Receipt is expected to
    /// be picked automatically.
    /// </summary>
    static readonly SpoolerPrinter Office = new("HP LaserJet Pro", "USB001", "HP Universal Printing PCL 6");
    static readonly SpoolerPrinter Pdf = new("Microsoft Print to PDF", "PORTPROMPT:", "Microsoft Print To PDF");
    static readonly SpoolerPrinter Receipt = new("Caisse", "USB002", "EPSON TM-T20III Receipt");

    static Hardware Make(string json, RecordingIo io) => new(BridgeConfig.FromJson(json), io);

    /// <summary>
    /// A host without a type means network on port 9100. usb without a name picks the receipt
    /// printer. A path is uppercased, with 9600 baud by default. A name like com4 means serial, and
    /// any other name means usb.
    /// </summary>
    [Theory]
    [InlineData("""{"printer": {"type": "network", "host": "127.0.0.1", "port": 9101}}""", "réseau 127.0.0.1:9101")]
    [InlineData("""{"printer": {"host": "127.0.0.1"}}""", "réseau 127.0.0.1:9100")]
    [InlineData("""{"printer": {"type": "usb", "name": "Comptoir"}}""", "usb Comptoir")]
    [InlineData("""{"printer": {"type": "usb"}}""", "usb Caisse")]
    [InlineData("""{"printer": {"type": "serial", "path": "com2", "baud": 19200}}""", "serial COM2 19200 bauds")]
    [InlineData("""{"printer": {"name": "com4"}}""", "serial COM4 9600 bauds")]
    [InlineData("""{"printer": {"name": "Comptoir"}}""", "usb Comptoir")]
    [InlineData("""{"printer": {}}""", "usb Caisse")]
    public void Detect_follows_the_printer_type(string json, string expected)
    {
        var io = new RecordingIo();
        io.Printers.AddRange([Pdf, Office, Receipt]);
        var hw = Make(json, io);

        Assert.Equal(expected, DeviceInfo.Describe(hw.Detect().Printer));
    }

    [Fact]
    public void Auto_probes_the_com_ports_in_order_and_leaves_the_display_port_out()
    {
        // Only COM5 at 19200 answers the probe. COM7 is probed at all four rates before COM5, the
        // Bluetooth COM3 is skipped, and COM2 is kept for the display. Probing stops at the first
        // answer.
        var io = new RecordingIo { Reply = (port, baud) => port == "COM5" && baud == 19200 ? [0x12] : [] };
        io.Printers.Add(Office);
        io.Ports.AddRange([new("COM5", @"\Device\Serial0"), new("COM7", @"\Device\USBSER000"), new("COM3", @"\Device\BthModem0"), new("COM2", @"\Device\VCP0")]);
        var hw = Make("""{"display": {"path": "COM2"}}""", io);

        var (printer, display) = hw.Detect();

        Assert.Equal("serial COM5 19200 bauds", DeviceInfo.Describe(printer));
        // A display given only a path gets 9600 baud and the epson protocol.
        Assert.Equal("serial COM2 9600 bauds (epson)", DeviceInfo.Describe(display));
        Assert.Equal([("COM7", 9600), ("COM7", 19200), ("COM7", 38400), ("COM7", 115200), ("COM5", 9600), ("COM5", 19200)], io.Queries);
    }

    [Fact]
    public void Auto_display_takes_the_first_com_port_that_is_not_a_printer()
    {
        // COM1 answers the status probe, so it is skipped as a printer even with printer type
        // none, and the display falls to COM4.
        var io = new RecordingIo { Reply = (port, _) => port == "COM1" ? [0x16] : [] };
        io.Ports.AddRange([new("COM1", @"\Device\VCP0"), new("COM4", @"\Device\VCP1")]);
        var hw = Make("""{"printer": {"type": "none"}, "display": {"protocol": "cd5220"}}""", io);

        Assert.Equal("serial COM4 9600 bauds (cd5220)", DeviceInfo.Describe(hw.Detect().Display));

        var withPrinter = Make("""{"printer": {"name": "COM1"}}""", io);
        // A printer named COM1 also keeps the display off that port.
        Assert.Equal("COM4", withPrinter.Detect().Display?.Path);
    }

    [Fact]
    public void Receipt_printer_pick_leaves_out_office_and_virtual_printers()
    {
        // Virtual and office printers are never picked. A generic printer is accepted when nothing
        // better exists, but a pdf driver is refused even on a USB port.
        Assert.Equal(Receipt, Hardware.PickReceiptPrinter([Pdf, Office, Receipt]));
        Assert.Null(Hardware.PickReceiptPrinter([Pdf, Office]));
        var unnamed = new SpoolerPrinter("Imprimante 2", "COM3:", "Generic Driver");
        Assert.Equal(unnamed, Hardware.PickReceiptPrinter([Office, unnamed]));
        Assert.Null(Hardware.PickReceiptPrinter([new SpoolerPrinter("POS PDF", "USB001", "pdf")]));
    }

    [Fact]
    public void Serial_ports_are_ordered_without_bluetooth_or_duplicates_native_last()
    {
        // Bluetooth and non-COM ports are dropped. Duplicates that differ only in case keep the
        // first seen, "com3". The rest are sorted by number, so 3 comes before 10, and the native
        // serial COM1 goes last.
        var order = Hardware.OrderSerialPorts([
            new("COM1", @"\Device\Serial0"), new("COM10", @"\Device\VCP2"), new("com3", @"\Device\VCP0"),
            new("COM3", @"\Device\VCP1"), new("COM4", @"\Device\BthModem1"), new("LPT1", "")]);

        Assert.Equal(["com3", "COM10", "COM1"], order);
    }

    [Fact]
    public void Escpos_status_byte_is_recognised()
    {
        // A reply counts when it holds an accepted byte, even after a leading 0x00. An empty reply
        // does not count.
        Assert.True(Hardware.IsEscPosStatus([0x12]));
        Assert.True(Hardware.IsEscPosStatus([0x00, 0x16]));
        Assert.False(Hardware.IsEscPosStatus([0x13]));
        Assert.False(Hardware.IsEscPosStatus([]));
    }

    [Fact]
    public void PrintBytes_redetects_and_retries_once_after_a_device_failure()
    {
        var io = new RecordingIo();
        io.Printers.Add(Receipt);
        var hw = Make("{}", io);
        hw.Detect();
        // One IOException triggers detection again and a single retry. The retry succeeds, so
        // exactly one write is recorded.
        io.Failures.Enqueue(new IOException("débranchée"));

        var dev = hw.PrintBytes([1, 2]);

        Assert.Equal("usb", dev.Type);
        Assert.Equal(("usb", "Caisse"), (io.Writes.Single().Kind, io.Writes.Single().Target));

        io.Failures.Enqueue(new IOException("débranchée"));
        io.Failures.Enqueue(new TimeoutException("toujours"));
        // When the retry fails too, the DeviceException carries the message of the last failure.
        Assert.Equal("toujours", Assert.Throws<DeviceException>(() => hw.PrintBytes([3])).Message);

        io.Printers.Clear();
        io.Failures.Enqueue(new IOException("partie"));
        // When detection finds no printer after the failure, NoDeviceException includes the
        // original cause in its message.
        Assert.Equal("aucune imprimante détectée (partie)", Assert.Throws<NoDeviceException>(() => hw.PrintBytes([4])).Message);
    }

    [Fact]
    public void A_fixed_network_printer_is_retried_without_detection()
    {
        var io = new RecordingIo();
        var hw = Make("""{"printer": {"type": "network", "host": "127.0.0.1"}}""", io);
        // DetectedAt is saved so Assert.Same can prove that the retry of a fixed network printer
        // skipped detection.
        hw.Detect();
        var stamp = hw.DetectedAt;
        io.Failures.Enqueue(new IOException("coupure"));

        hw.PrintBytes([1]);

        Assert.Equal(("network", "127.0.0.1:9100"), (io.Writes.Single().Kind, io.Writes.Single().Target));
        Assert.Same(stamp, hw.DetectedAt);
    }
}

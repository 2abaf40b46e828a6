/*
 * Opens a fiscal printer connection over TCP or a serial COM port, and finds a working port and
 * speed by trial when none is known. Scan builds an ordered port list and passes each COM port and
 * each value of Speeds to Open. Open builds the brand's printer object and asks it to identify
 * itself. It then returns the printer together with its model and a display address. ELZAB
 * printers go through their native driver class for both transports, while other brands get a
 * stream from a TcpClient or an opened SerialPort. On failure Open releases whatever it created
 * before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;

namespace TalreTix
{
    /// <summary>
    /// Holds an identified printer with the model it reported and an address for display; whoever
    /// receives it is responsible for disposing Printer.
    /// </summary>
    internal sealed class Connection
    {
        public IPrinter Printer;
        public string Model, Address;
    }

    internal static class Connector
    {
        /// <summary>
        /// Scan tries the rates in this order, so 9600 is tried first and a printer at 1200 b/s is
        /// found only after seven failed attempts on that port.
        /// </summary>
        public static readonly int[] Speeds = { 9600, 19200, 38400, 57600, 115200, 4800, 2400, 1200 };

        /// <summary>
        /// Sorts a copy, so the caller's array is unchanged. USB ports come first, then names are
        /// compared by the number after their first three characters when both parse, else
        /// case-insensitively. Example: {COM10, COM3, COM1} with COM10 on USB gives COM10, COM1,
        /// COM3.
        /// </summary>
        internal static string[] OrderPorts(string[] ports, ISet<string> usbPorts)
        {
            string[] result = (string[])ports.Clone();
            System.Array.Sort(result, delegate(string a, string b)
            {
                int usb = (usbPorts.Contains(a) ? 0 : 1).CompareTo(usbPorts.Contains(b) ? 0 : 1);
                if (usb != 0) return usb;
                int x, y;
                // The numeric comparison keeps COM2 before COM10, which an ordinal comparison
                // would reverse.
                if (a.Length > 3 && b.Length > 3 && int.TryParse(a.Substring(3), out x) && int.TryParse(b.Substring(3), out y))
                    return x.CompareTo(y);
                return StringComparer.OrdinalIgnoreCase.Compare(a, b);
            });
            return result;
        }

        /// <summary>
        /// Collects the PortName value of every USB device instance in the registry, then orders
        /// all present serial ports with those names first. Registry access errors are swallowed,
        /// so the result is still every port, just without the USB preference.
        /// </summary>
        internal static string[] UsbFirstPorts()
        {
            // Case-insensitive, so a registry value "com3" still matches the port name "COM3".
            HashSet<string> usbPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (Microsoft.Win32.RegistryKey usb = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
                if (usb != null)
                    foreach (string device in usb.GetSubKeyNames())
                        using (Microsoft.Win32.RegistryKey devices = usb.OpenSubKey(device))
                        {
                            if (devices == null) continue;
                            foreach (string instance in devices.GetSubKeyNames())
                                using (Microsoft.Win32.RegistryKey parameters = devices.OpenSubKey(instance + @"\Device Parameters"))
                                {
                                    string name = parameters == null ? null : parameters.GetValue("PortName") as string;
                                    if (!string.IsNullOrEmpty(name)) usbPorts.Add(name);
                                }
                        }
            }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            return OrderPorts(SerialPort.GetPortNames(), usbPorts);
        }

        /// <summary>
        /// host is read only for TCP; port is either the TCP port or the number appended to "COM";
        /// speed applies only to serial links.
        /// </summary>
        public static Connection Open(string brand, string host, int port, int speed, bool tcp, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            IPrinter p = null;
            try
            {
                if (brand == "ELZAB")
                    p = new ElzabPrinter(host, port, speed, tcp);
                else if (tcp)
                {
                    TcpClient client = new TcpClient();
                    try
                    {
                        IAsyncResult connect = client.BeginConnect(IPAddress.Parse(host), port, null, null);
                        using (WaitHandle handle = connect.AsyncWaitHandle)
                        {
                            // Waits up to 2500 ms for either the connect or cancellation. Index 1
                            // means the token fired, and a timeout returns a non-zero index, so
                            // both end in an exception instead of EndConnect.
                            int index = WaitHandle.WaitAny(new WaitHandle[] { connect.AsyncWaitHandle, token.WaitHandle }, 2500);
                            if (index == 1) token.ThrowIfCancellationRequested();
                            if (index != 0) throw new IOException("Brak odpowiedzi TCP/IP. Sprawdź adres IP, port oraz ustawienia drukarki.");
                            client.EndConnect(connect);
                        }
                        // These timeouts make blocking reads and writes on the network stream fail
                        // after 1400 ms instead of waiting indefinitely on a silent printer.
                        client.ReceiveTimeout = client.SendTimeout = 1400;
                        p = brand == "NOVITUS" ? (IPrinter)new NovitusPrinter(client.GetStream(), client) : new PosnetPrinter(client.GetStream(), client);
                    }
                    catch { client.Close(); throw; }
                }
                else
                {
                    SerialPort serial = new SerialPort("COM" + port, speed, Parity.None, 8, StopBits.One);
                    try
                    {
                        serial.ReadTimeout = 800; serial.WriteTimeout = 800; serial.Handshake = Handshake.None;
                        // Dropping bytes already buffered keeps stale input from being read as the
                        // reply to identification.
                        serial.Open(); serial.DiscardInBuffer();
                        Stream s = new SerialTransport(serial);
                        p = brand == "NOVITUS" ? (IPrinter)new NovitusPrinter(s, serial) : new PosnetPrinter(s, serial);
                    }
                    catch { serial.Dispose(); throw; }
                }
                // Identification is the real probe; an opened port alone does not prove a printer
                // answers at this speed.
                string model = p.Identify();
                // A cancellation that arrives during Identify still discards the printer through
                // the catch below.
                token.ThrowIfCancellationRequested();
                // A serial example: port 3 at 9600 gives "COM3 · 9600 b/s".
                return new Connection { Printer = p, Model = model, Address = tcp ? host + ":" + port : "COM" + port + " · " + speed + " b/s" };
            }
            catch { if (p != null) p.Dispose(); throw; }
        }

        public static Connection Scan(string brand, Action<string> log, CancellationToken token)
        { return Scan(brand, null, log, token); }

        /// <summary>
        /// A selected port is tried alone; otherwise ELZAB and NOVITUS scans put USB ports first,
        /// and other brands use a plain alphabetical order.
        /// </summary>
        public static Connection Scan(string brand, string selectedPort, Action<string> log, CancellationToken token)
        {
            string[] ports;
            if (!string.IsNullOrEmpty(selectedPort)) ports = new[] { selectedPort };
            else if (brand == "ELZAB" || brand == "NOVITUS") ports = UsbFirstPorts();
            else
            {
                ports = SerialPort.GetPortNames();
                Array.Sort(ports, StringComparer.OrdinalIgnoreCase);
            }
            if (ports.Length == 0) throw new IOException("Nie znaleziono portów COM. Podłącz drukarkę i zainstaluj sterownik USB producenta (wirtualny port COM).");
            log("Kolejność portów: " + string.Join(", ", ports));
            foreach (string name in ports)
            {
                int com;
                // Only names of the form COM plus a number are tried, because Open rebuilds the
                // port name from that number.
                if (!name.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || !int.TryParse(name.Substring(3), out com)) continue;
                foreach (int sp in Speeds)
                {
                    token.ThrowIfCancellationRequested();
                    log("Sprawdzam " + name + " · " + sp + " b/s…");
                    // Cancellation and library loading errors stop the whole scan. An access error
                    // skips the port's remaining speeds, since the port is held elsewhere. Any
                    // other error is logged and the next speed is tried.
                    try { return Open(brand, "", com, sp, false, token); }
                    catch (OperationCanceledException) { throw; }
                    catch (DllNotFoundException) { throw; }
                    catch (BadImageFormatException) { throw; }
                    catch (UnauthorizedAccessException ex) { log(name + ": port zajęty lub brak dostępu. " + ex.Message); break; }
                    catch (Exception ex) { log(name + ": " + ex.Message); }
                }
            }
            // Reached only after every port and speed has failed.
            throw new IOException("Brak odpowiedzi drukarki " + brand + ". Sprawdź kabel, tryb interfejsu PC i protokół w drukarce. Zamknij inne programy korzystające z portu.");
        }
    }
}

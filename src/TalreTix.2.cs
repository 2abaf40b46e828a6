/*
 * A Windows Forms tester for fiscal printers. Main reads the first argument to run a Novitus
 * diagnostic, an ELZAB diagnostic or the offline self-test; with no recognised argument it opens
 * the main window, allowing one instance per session. NovitusPrinter sends requests wrapped as ESC
 * P … ESC \ and reads replies with a small byte state machine over any Stream; SerialTransport
 * lets a SerialPort serve as that Stream. SelfTest drives Connector, the printer classes and a
 * loopback TCP emulator, and writes PASS/FAIL reports into the program directory, setting exit
 * code 1 on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TalreTix
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms and its COM-based dialogs need the main thread to be in a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only args[0] is examined and the modes exclude each other; the diagnostic and
            // self-test modes never touch the mutex, so they can run while the window is open.
            if (args.Length > 0 && args[0] == "--novitus-diagnostic")
                SelfTest.RunNovitusDiagnostic();
            else if (args.Length > 0 && args[0] == "--self-test")
                SelfTest.Run();
            else if (args.Length > 0 && args[0] == "--elzab-diagnostic")
                SelfTest.RunElzabDiagnostic();
            else
            {
                // The Local\ prefix limits the mutex to the current session; it is created unowned
                // and ownership is taken by the WaitOne below.
                using (var single = new Mutex(false, @"Local\SELROMEX_Fiscal_Printer_Tester"))
                {
                    // WaitOne(0) does not block: it returns false at once if another instance
                    // already holds the mutex.
                    if (!single.WaitOne(0))
                    {
                        MessageBox.Show("Program jest już uruchomiony.", "SELROMEX");
                        return;
                    }
                    // ReleaseMutex is reached only after WaitOne succeeded, because the early
                    // return above leaves before this try.
                    try { Application.Run(new MainWindow()); }
                    finally { single.ReleaseMutex(); }
                }
            }
        }
    }

    interface IPrinter : IDisposable
    {
        string Identify();
        void PrintTest();
    }

    /// <summary>
    /// Presents a SerialPort as a forward-only Stream so the frame readers work over serial as they
    /// do over TCP or memory; Flush does nothing and seeking or length queries throw
    /// NotSupportedException.
    /// </summary>
    sealed class SerialTransport : Stream
    {
        private readonly SerialPort port;
        public SerialTransport(SerialPort port) { this.port = port; }
        /// <summary>
        /// A read timeout surfaces as the port's exception rather than as -1.
        /// </summary>
        public override int ReadByte() { return port.ReadByte(); }
        public override int Read(byte[] b, int o, int n) { return port.Read(b, o, n); }
        public override void Write(byte[] b, int o, int n) { port.Write(b, o, n); }
        public override void Flush() { }
        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
        public override void SetLength(long n) { throw new NotSupportedException(); }
    }

    internal sealed class NovitusPrinter : IPrinter
    {
        private readonly Stream stream;
        /// <summary>
        /// Dispose releases only this object and never the stream, so whoever builds the printer
        /// decides what owns the connection.
        /// </summary>
        private readonly IDisposable owner;

        public NovitusPrinter(Stream stream, IDisposable owner)
        {
            this.stream = stream;
            this.owner = owner;
        }

        // Novitus TSP II delimiters: ESC P request ESC \ response.
        internal static byte[] Frame(string body)
        {
            // For example "#v" becomes 1B 50 23 76 1B 5C, the exact bytes checked in the
            // self-test; no checksum is appended.
            return Encoding.ASCII.GetBytes("\x1bP" + body + "\x1b\\");
        }

        /// <summary>
        /// States: 0 skips bytes until ESC, 1 expects 'P' after ESC, 2 collects body bytes, 3 saw
        /// ESC inside the body and requires '\'. Bytes before ESC P, such as 06 11 or zero padding,
        /// are dropped, and the body is decoded with code page 1250.
        /// </summary>
        internal static string ReadFrame(Stream stream)
        {
            var watch = Stopwatch.StartNew();
            int state = 0;
            using (var body = new MemoryStream())
            {
                // The 4000 ms limit is checked only between bytes, so one blocking ReadByte can
                // run past it.
                while (watch.ElapsedMilliseconds < 4000)
                {
                    int value = stream.ReadByte();
                    if (value < 0) throw new IOException("NOVITUS: połączenie zamknięte lub niepełna odpowiedź.");
                    if (state == 0)
                    {
                        if (value == 0x1b) state = 1;
                        continue;
                    }
                    // ESC ESC keeps state 1 so a repeated escape can still open a frame; any other
                    // byte returns to scanning.
                    if (state == 1) { state = value == 0x50 ? 2 : value == 0x1b ? 1 : 0; continue; }
                    if (state == 3)
                    {
                        // An ESC inside a body must be followed by a backslash, so a body can
                        // never contain ESC itself.
                        if (value != 0x5c) throw new IOException("NOVITUS: nieprawidłowy koniec ramki.");
                        return Encoding.GetEncoding(1250).GetString(body.ToArray());
                    }
                    if (value == 0x1b) state = 3;
                    else body.WriteByte((byte)value);
                    // Bodies longer than 16384 bytes are rejected, so a stream that never sends
                    // the terminator cannot grow memory without limit.
                    if (body.Length > 16384) throw new IOException("NOVITUS: zbyt długa odpowiedź.");
                }
            }
            throw new IOException("NOVITUS: przekroczono czas odpowiedzi.");
        }

        public string Identify()
        {
            byte[] request = Frame("#v");
            stream.Write(request, 0, request.Length);
            stream.Flush();
            // Status frames may precede the application response.
            for (int attempts = 0; attempts < 8; attempts++)
            {
                string body = ReadFrame(stream);
                if (body.StartsWith("1#R", StringComparison.Ordinal))
                {
                    // Example: "1#RDeon online/310" leaves "Deon online/310", separator 11, result
                    // "Deon online 310". Separator -1 (no slash) or 0 rejects an empty model, and
                    // a trailing slash rejects an empty version.
                    string rest = body.Substring(3);
                    int separator = rest.IndexOf('/');
                    if (separator < 1 || separator == rest.Length - 1)
                        throw new IOException("NOVITUS: niepełna identyfikacja modelu.");
                    return rest.Replace('/', ' ');
                }
                if (!body.StartsWith("0#Z", StringComparison.Ordinal))
                    throw new IOException("NOVITUS: nieprawidłowa odpowiedź: " + body);
            }
            throw new IOException("NOVITUS: brak identyfikacji modelu.");
        }

        public void PrintTest()
        {
            // Always throws, so a Novitus connection supports identification only.
            throw new IOException("NOVITUS: dostępny test połączenia bez wydruku.");
        }

        public void Dispose() { owner.Dispose(); }
    }

    static class SelfTest
    {
        public static void RunNovitusDiagnostic()
        {
            var report = new StringBuilder();
            try
            {
                var watch = Stopwatch.StartNew();
                // Connector.Scan log lines go into the report; a second Identify must return the
                // same model string that the scan reported.
                var connection = Connector.Scan("NOVITUS", s => report.AppendLine(s), CancellationToken.None);
                using (var printer = connection.Printer)
                {
                    report.AppendLine("PASS: " + connection.Model + " / " + connection.Address);
                    Check(printer.Identify() == connection.Model, "repeat identification");
                    report.AppendLine("PASS: repeated identification; elapsed ms: " + watch.ElapsedMilliseconds);
                }
                report.AppendLine("No print or configuration commands sent.");
            }
            catch (Exception e) { report.AppendLine("FAIL: " + e); Environment.ExitCode = 1; }
            // The report is written whether the run passed or failed.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "novitus-diagnostic.txt"), report.ToString(), Encoding.UTF8);
        }

        public static void RunElzabDiagnostic()
        {
            var report = new StringBuilder();
            try
            {
                var watch = Stopwatch.StartNew();
                // Scan runs on a pool thread and Result blocks; a failure arrives wrapped in
                // AggregateException, and the catch records it whole.
                var connection = Task.Run(() => Connector.Scan("ELZAB", s => report.AppendLine(s), CancellationToken.None)).Result;
                using (var printer = connection.Printer)
                {
                    report.AppendLine("PASS: physical identification: " + connection.Model + " / " + connection.Address);
                    report.AppendLine("Elapsed milliseconds: " + watch.ElapsedMilliseconds);
                }
                // The first space-separated token of the found address is taken as the port name,
                // and a second scan restricted to that port must identify the same model.
                string selectedPort = connection.Address.Split(' ')[0];
                var second = Task.Run(() => Connector.Scan("ELZAB", selectedPort, s => report.AppendLine(s), CancellationToken.None)).Result;
                using (var printer = second.Printer)
                {
                    Check(second.Model == connection.Model, "manual port identifies same physical printer");
                    report.AppendLine("PASS: manual port identification: " + second.Model + " / " + second.Address);
                }
                report.AppendLine("No print or configuration commands sent.");
            }
            catch (Exception e) { report.AppendLine("FAIL: " + e); Environment.ExitCode = 1; }
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elzab-diagnostic.txt"), report.ToString(), Encoding.UTF8);
        }

        private static void Check(bool value, string name) { if (!value) throw new Exception("FAIL: " + name); }
        /// <summary>
        /// Passes only when the action throws IOException; any other exception type escapes and
        /// fails the whole run.
        /// </summary>
        private static void Reject(Action action, string name) { bool failed = false; try { action(); } catch (IOException) { failed = true; } Check(failed, name); }

        private static void Reply(Stream stream, string body)
        {
            byte[] frame = PosnetPrinter.Frame(body);
            // Sends one byte per write with a flush after each, so the reader under test receives
            // fragmented responses.
            for (int i = 0; i < frame.Length; i++) { stream.WriteByte(frame[i]); stream.Flush(); }
        }

        private static void Expect(Stream stream, string command)
        {
            // Reads one POSNET frame and requires it to equal the command exactly.
            Check(PosnetPrinter.ReadFrame(stream) == command, "command " + command);
        }

        public static void Run()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                // "com5" is lowercase on purpose so the ordering check proves USB matching ignores
                // case.
                var usb = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "com5", "COM12" };
                Check(BitConverter.ToString(NovitusPrinter.Frame("#v")) == "1B-50-23-76-1B-5C", "Novitus identification exact wire request (no checksum)");
                Check(NovitusPrinter.ReadFrame(new MemoryStream(Encoding.ASCII.GetBytes("\x06\x11\x1bP1#RDeon online/310\x1b\\"))) == "1#RDeon online/310", "Novitus reply with control bytes");
                // With no terminator, MemoryStream.ReadByte returns -1 and ReadFrame must throw
                // IOException.
                Reject(() => NovitusPrinter.ReadFrame(new MemoryStream(Encoding.ASCII.GetBytes("\x1bP1#RDeon"))), "Novitus truncated reply rejected");
                using (var bytes = new MemoryStream())
                {
                    byte[] reply = NovitusPrinter.Frame("1#RDeon online/310");
                    // Six zero bytes precede the reply and must be skipped by state 0; the printer
                    // gets a separate MemoryStream as owner, so disposing it leaves bytes open.
                    bytes.Write(new byte[6], 0, 6);
                    bytes.Write(reply, 0, reply.Length);
                    bytes.Position = 0;
                    using (var printer = new NovitusPrinter(bytes, new MemoryStream()))
                        Check(printer.Identify() == "Deon online 310", "Novitus physical reply identification");
                }
                // Expected: USB ports COM5, COM12 first, then the rest, each group in numeric
                // order, giving COM1,COM3,COM10 rather than the string order COM1,COM10,COM3.
                Check(string.Join(",", Connector.OrderPorts(new[] { "COM10", "COM3", "COM12", "COM1", "COM5" }, usb)) == "COM5,COM12,COM1,COM3,COM10", "USB ports first, numeric order, case insensitive");
                Check(string.Join(",", Connector.OrderPorts(new[] { "COM10", "COM3", "COM1" }, new HashSet<string>())) == "COM1,COM3,COM10", "fallback without USB registrations");
                // 31C3 is the standard CRC-16/XMODEM check value for "123456789", expected as four
                // uppercase hex digits.
                Check(PosnetPrinter.Crc(Encoding.ASCII.GetBytes("123456789")) == "31C3", "CRC-CCITT/XMODEM known vector");
                var bad = PosnetPrinter.Frame("sid\tnmMODEL\tvr1\t");
                // Flips the low bit of byte 4 of a valid frame; ReadFrame must then throw
                // IOException.
                bad[4] ^= 1;
                Reject(() => PosnetPrinter.ReadFrame(new MemoryStream(bad)), "bad CRC rejected");
                Reject(() => PosnetPrinter.ReadFrame(new MemoryStream(new byte[] { 2, 65 })), "truncated frame rejected");

                // Port 0 lets the system choose a free port, read back from LocalEndpoint.
                var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
                listener.Start();
                int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
                // The emulator serves one client and expects this exact order: sid, sprn,
                // formstart, formformattedline, formend, each answered with a frame starting with
                // the command name. A mismatch makes Check throw and faults the task.
                var printing = Task.Run(() =>
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        // Limits a blocked read to 5000 ms, so a client that stops sending fails
                        // the task instead of hanging it.
                        stream.ReadTimeout = 5000;
                        Expect(stream, "sid\t");
                        Reply(stream, "sid\tnmPOSNET TEST EMULATOR\tvr1.0\t");
                        Expect(stream, "sprn\t");
                        Reply(stream, "sprn\tpr0\t");
                        Expect(stream, "formstart\tfn200\tfh85\t");
                        Reply(stream, "formstart\t");
                        Expect(stream, "formformattedline\tfn200\ts1TEST DRUKARKI\t");
                        Reply(stream, "formformattedline\t");
                        Expect(stream, "formend\tfn200\t");
                        Reply(stream, "formend\t");
                    }
                });
                try
                {
                    var connection = Connector.Open("POSNET", "127.0.0.1", port, 0, true, CancellationToken.None);
                    using (connection.Printer)
                    {
                        Check(connection.Model.Contains("TEST EMULATOR"), "TCP identity");
                        connection.Printer.PrintTest();
                    }
                    // Wait returns false if the emulator is still running after 6000 ms, and
                    // rethrows the task's exception if a command was wrong.
                    Check(printing.Wait(6000), "emulated print finished");
                }
                finally { listener.Stop(); }

                var serviceListener = new TcpListener(System.Net.IPAddress.Loopback, 0);
                serviceListener.Start();
                port = ((System.Net.IPEndPoint)serviceListener.LocalEndpoint).Port;
                printing = Task.Run(() =>
                {
                    using (var serviceClient = serviceListener.AcceptTcpClient())
                    {
                        var stream = serviceClient.GetStream();
                        Expect(stream, "sid\t");
                        // Answers with plain text instead of a frame; Open must reject it with
                        // IOException.
                        byte[] text = Encoding.ASCII.GetBytes("OK\n");
                        stream.Write(text, 0, text.Length);
                    }
                });
                try
                {
                    Reject(() => Connector.Open("POSNET", "127.0.0.1", port, 0, true, CancellationToken.None), "TCP open without printer response rejected");
                    printing.Wait();
                }
                finally { serviceListener.Stop(); }

                var errorListener = new TcpListener(System.Net.IPAddress.Loopback, 0);
                errorListener.Start();
                port = ((System.Net.IPEndPoint)errorListener.LocalEndpoint).Port;
                printing = Task.Run(() =>
                {
                    using (var errorClient = errorListener.AcceptTcpClient())
                    {
                        var stream = errorClient.GetStream();
                        Expect(stream, "sid\t");
                        // The reply carries a field starting with '?' in place of an identity;
                        // Open must reject it with IOException.
                        Reply(stream, "sid\t?1000");
                    }
                });
                try
                {
                    Reject(() => Connector.Open("POSNET", "127.0.0.1", port, 0, true, CancellationToken.None), "device error rejected");
                    printing.Wait();
                }
                finally { errorListener.Stop(); }

                // The token is cancelled before the call, so Open must throw
                // OperationCanceledException; any other exception escapes to the outer catch and
                // fails the run.
                var cancelled = new CancellationTokenSource();
                cancelled.Cancel();
                bool cancel = false;
                try { Connector.Open("POSNET", "127.0.0.1", 1, 0, true, cancelled.Token); }
                catch (OperationCanceledException) { cancel = true; }
                Check(cancel, "cancellation before open");
                cancelled.Dispose();

                // These calls must succeed for the run to pass, and pErrMessage must fill the
                // buffer with a non-empty text for code 109.
                ElzabNative.Check(ElzabNative.forceProtocol(0));
                var errmsg = new StringBuilder(1024);
                ElzabNative.pErrMessage(109, errmsg);
                Check(errmsg.Length > 0, "ELZAB DLL loaded, error messages available");

                using (var window = new MainWindow())
                {
                    // Show followed by DoEvents lets the form lay out and paint before
                    // DrawToBitmap captures it to a PNG in the program directory.
                    window.Show(); Application.DoEvents();
                    using (var image = new Bitmap(window.Width, window.Height)) { window.DrawToBitmap(image, new Rectangle(0, 0, window.Width, window.Height)); image.Save(Path.Combine(directory, "podglad.png")); }
                    window.Close();
                }
                using (var window = new ConnectWindow("ELZAB"))
                {
                    window.Show(); Application.DoEvents();
                    using (var image = new Bitmap(window.Width, window.Height)) { window.DrawToBitmap(image, new Rectangle(0, 0, window.Width, window.Height)); image.Save(Path.Combine(directory, "podglad-polaczenie.png")); }
                    window.Close();
                }
                // This summary is written only when every earlier check passed; any failure
                // replaces the file with the exception text below.
                File.WriteAllText(Path.Combine(directory, "test-results.txt"), "PASS: USB port priority; numeric ordering; case insensitive USB matching; fallback without USB registrations; CRC known vector; invalid CRC; truncated frame; TCP printer identification; fragmented responses; complete non-fiscal print sequence and exact text; ordinary TCP service rejected; printer error rejected; cancellation; ELZAB native DLL loading; UI rendering.\r\nPhysical ELZAB test: see elzab-diagnostic.txt. Actual paper output and all model/firmware variants not tested.\r\n", Encoding.UTF8);
            }
            catch (Exception e)
            {
                File.WriteAllText(Path.Combine(directory, "test-results.txt"), e.ToString());
                Environment.ExitCode = 1;
            }
        }
    }
}

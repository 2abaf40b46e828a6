// Stand-in fiscal printer: not a device and no maker's firmware, only enough of the three
// protocols that TalreTix speaks to identify it and to send it the test print.
// Usage: mono Printer.exe [POSNET port [NOVITUS port [ELZAB port]]], by default 6666 6001 5010;
// port 0 takes a free one. It listens on 127.0.0.1, prints "BRAND: 127.0.0.1:port" for each
// brand, serves one connection at a time per brand and prints every line it is asked to print.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandInPrinter
{
    internal static class Program
    {
        private const string Model = "ZASTĘPCZA", Version = "1.0";
        private static readonly Encoding Cp1250 = Encoding.GetEncoding(1250);

        private static void Main(string[] args)
        {
            Serve("POSNET", args.Length > 0 ? int.Parse(args[0]) : 6666, Posnet);
            Serve("NOVITUS", args.Length > 1 ? int.Parse(args[1]) : 6001, Novitus);
            Serve("ELZAB", args.Length > 2 ? int.Parse(args[2]) : 5010, Elzab);
        }

        private static void Serve(string brand, int port, Action<Stream> session)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine(brand + ": 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            // The next client waits in the listener's queue until the current one disconnects.
            new Thread(() =>
            {
                while (true)
                    using (TcpClient client = listener.AcceptTcpClient())
                        try { session(client.GetStream()); }
                        catch (IOException) { }
            }).Start();
        }

        /// <summary>
        /// CRC-16, polynomial 0x1021, start value 0, as four uppercase hex digits.
        /// </summary>
        private static string Crc(byte[] data, int count)
        {
            int crc = 0;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i] << 8;
                for (int bit = 0; bit < 8; bit++) crc = (crc & 0x8000) != 0 ? (crc << 1 ^ 0x1021) & 0xFFFF : crc << 1 & 0xFFFF;
            }
            return crc.ToString("X4");
        }

        /// <summary>
        /// Frames STX body "#" CRC ETX in code page 1250. A bad CRC or an unknown command, or a
        /// line or end outside a form, gets an error reply holding "?".
        /// </summary>
        private static void Posnet(Stream stream)
        {
            bool form = false;
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b != 0x02) continue;
                var frame = new MemoryStream();
                while ((b = stream.ReadByte()) != 0x03)
                {
                    if (b < 0) return;
                    frame.WriteByte((byte)b);
                }
                byte[] raw = frame.ToArray();
                int length = raw.Length - 5;
                string[] fields = length > 0 && raw[length] == '#' && Crc(raw, length) == Encoding.ASCII.GetString(raw, length + 1, 4).ToUpperInvariant()
                    ? Cp1250.GetString(raw, 0, length).Split('\t') : new[] { "ERR" };
                string reply = fields[0] + "\t";
                if (fields[0] == "sid") reply += "nmPOSNET " + Model + "\tvr" + Version + "\t";
                else if (fields[0] == "sprn") reply += "pr0\t";
                else if (fields[0] == "formstart") form = true;
                else if (fields[0] == "formformattedline" && form)
                {
                    foreach (string field in fields)
                        if (field.StartsWith("s1", StringComparison.Ordinal)) Console.WriteLine("Wydruk POSNET: " + field.Substring(2));
                }
                else if (fields[0] == "formend" && form) form = false;
                else reply = "ERR\t?\t";
                byte[] data = Cp1250.GetBytes(reply);
                byte[] answer = new byte[data.Length + 7];
                answer[0] = 0x02;
                data.CopyTo(answer, 1);
                Encoding.ASCII.GetBytes("#" + Crc(data, data.Length) + "\x03").CopyTo(answer, data.Length + 1);
                stream.Write(answer, 0, answer.Length);
            }
        }

        /// <summary>
        /// Frames ESC P body ESC \. Only the identification request "#v" is answered.
        /// </summary>
        private static void Novitus(Stream stream)
        {
            var body = new StringBuilder();
            int b, state = 0;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (state == 2 && b != 0x1b) body.Append((char)b);
                else if (state == 3 && b == '\\' && body.ToString() == "#v")
                {
                    byte[] answer = Cp1250.GetBytes("\x1bP1#RNOVITUS " + Model + "/" + Version + "\x1b\\");
                    stream.Write(answer, 0, answer.Length);
                    state = 0;
                }
                else if (b == 0x1b) state = state == 2 ? 3 : 1;
                else
                {
                    state = state == 1 && b == 'P' ? 2 : 0;
                    body.Clear();
                }
            }
        }

        /// <summary>
        /// The line protocol of stubs/ElzabDR.c: "NAME", "BEGIN n", "LINE n lineFeed text" and
        /// "END", answered by "0", "0 text" or error number 1.
        /// </summary>
        private static void Elzab(Stream stream)
        {
            var reader = new StreamReader(stream, new UTF8Encoding(false));
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            bool printout = false;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, 4);
                string reply = "0";
                if (words[0] == "NAME") reply = "0 ELZAB " + Model + " " + Version;
                else if (words[0] == "BEGIN" && !printout) printout = true;
                else if (words[0] == "LINE" && printout && words.Length == 4) Console.WriteLine("Wydruk ELZAB: " + words[3]);
                else if (words[0] == "END" && printout) printout = false;
                else reply = "1";
                writer.WriteLine(reply);
            }
        }
    }
}

/*
 * Talks to a POSNET-protocol printer over any byte stream. Each command body is sent as STX, the
 * body in code page 1250, '#', a four-digit hex CRC and ETX, and the reply frame is checked the
 * same way. Command joins Frame and ReadFrame and rejects error replies or replies to a different
 * command. Identify and PrintTest are built on Command. Disposing the printer disposes only the
 * owner object passed alongside the stream.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;

namespace TalreTix
{
    internal sealed class PosnetPrinter : IPrinter
    {
        private readonly Stream stream;
        private readonly IDisposable owner;

        public PosnetPrinter(Stream stream, IDisposable owner)
        {
            this.stream = stream;
            this.owner = owner;
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021, initial value 0, most significant bit first and no final
        /// XOR, returned as four upper-case hex digits. Example: empty data gives "0000", and the
        /// single byte 0x01 gives "1021".
        /// </summary>
        public static string Crc(byte[] data)
        {
            ushort x = 0;
            foreach (byte b in data)
            {
                x ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++) x = (ushort)(((x & 0x8000) != 0) ? ((x << 1) ^ 0x1021) : (x << 1));
            }
            return x.ToString("X4");
        }

        /// <summary>
        /// The CRC covers only the encoded body bytes, not STX or the trailer. For "sid\t" the
        /// frame is 0x02, those four bytes, '#', four hex digits and 0x03.
        /// </summary>
        public static byte[] Frame(string body)
        {
            byte[] data = Encoding.GetEncoding(1250).GetBytes(body);
            using (MemoryStream ms = new MemoryStream())
            {
                ms.WriteByte(0x02);
                ms.Write(data, 0, data.Length);
                byte[] trailer = Encoding.ASCII.GetBytes("#" + Crc(data) + "\x03");
                ms.Write(trailer, 0, trailer.Length);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Skips bytes until STX, then collects bytes until ETX, with a 4000 ms overall deadline
        /// and an 8192-byte limit. The clock is checked only between bytes, so a single ReadByte
        /// can still block for the stream's own timeout.
        /// </summary>
        public static string ReadFrame(Stream s)
        {
            Stopwatch sw = Stopwatch.StartNew();
            int b;
            do
            {
                b = s.ReadByte();
                if (b < 0) throw new IOException("Drukarka zamknęła połączenie.");
            } while (b != 0x02 && sw.ElapsedMilliseconds < 4000);
            if (b != 0x02) throw new IOException("Brak początku ramki POSNET.");
            using (MemoryStream ms = new MemoryStream())
            {
                while (true)
                {
                    b = s.ReadByte();
                    if (b < 0) throw new IOException("Niepełna odpowiedź drukarki.");
                    if (b == 0x03) break;
                    ms.WriteByte((byte)b);
                    if (ms.Length > 8192 || sw.ElapsedMilliseconds > 4000) throw new IOException("Nieprawidłowa ramka POSNET.");
                }
                byte[] raw = ms.ToArray();
                // The last five bytes before ETX must be '#' plus the CRC digits, and at least one
                // data byte is required. Example: nine bytes give sep 4, data at 0–3, '#' at 4 and
                // CRC at 5–8.
                int sep = raw.Length - 5;
                if (sep < 1 || raw[sep] != '#') throw new IOException("Nieprawidłowy format odpowiedzi POSNET.");
                byte[] data = new byte[sep];
                Array.Copy(raw, data, sep);
                string got = Encoding.ASCII.GetString(raw, sep + 1, 4);
                // Comparing case-insensitively also accepts a CRC sent in lower-case hex.
                if (!string.Equals(Crc(data), got, StringComparison.OrdinalIgnoreCase)) throw new IOException("Błąd sumy kontrolnej CRC odpowiedzi drukarki.");
                return Encoding.GetEncoding(1250).GetString(data);
            }
        }

        /// <summary>
        /// A reply containing '?' anywhere, or starting with ERR and a tab, is an error. Otherwise
        /// its first tab-separated field must equal the command name, so sending "sid\t" expects a
        /// reply beginning "sid".
        /// </summary>
        public string Command(string body)
        {
            byte[] f = Frame(body);
            stream.Write(f, 0, f.Length);
            stream.Flush();
            string response = ReadFrame(stream);
            string request = body.Split('\t')[0];
            if (response.Contains("?") || response.StartsWith("ERR\t")) throw new IOException("Błąd drukarki POSNET: " + response.Replace('\t', ' '));
            if (response.Split('\t')[0] != request) throw new IOException("Otrzymano odpowiedź na inne polecenie: " + response.Replace('\t', ' '));
            return response;
        }

        public string Identify()
        {
            string r = Command("sid\t");
            string name = Field(r, "nm");
            if (string.IsNullOrWhiteSpace(name)) throw new IOException("Brak identyfikacji modelu w odpowiedzi POSNET.");
            // Model name, two spaces, then the version field, which is empty when absent.
            return name + "  " + Field(r, "vr");
        }

        /// <summary>
        /// Returns the rest of the first field that starts with key, always dropping two
        /// characters, so only two-letter keys work. For example, "nmXYZ" with key "nm" gives
        /// "XYZ"; a missing key gives "".
        /// </summary>
        private static string Field(string response, string key)
        {
            foreach (string f in response.Split('\t')) if (f.StartsWith(key)) return f.Substring(2);
            return "";
        }

        public void PrintTest()
        {
            string status = Command("sprn\t");
            string printStatus = Field(status, "pr");
            // Printing needs pr to be exactly "0"; a missing field reads as "" and is refused too.
            if (printStatus != "0") throw new IOException("Mechanizm drukarki nie jest gotowy. Status pr=" + printStatus + " (sprawdź papier i pokrywę).");
            // A failure here means no form was opened, so it propagates unwrapped; failures after
            // it are wrapped because a form may be left open.
            Command("formstart\tfn200\tfh85\t");
            try
            {
                Command("formformattedline\tfn200\ts1TEST DRUKARKI\t");
                Command("formend\tfn200\t");
            }
            catch (Exception ex) { throw new IOException("Wydruk nie został potwierdzony. " + ex.Message + " Sprawdź stan dokumentu na drukarce przed ponownym wydrukiem.", ex); }
        }

        /// <summary>
        /// For TCP the owner is the TcpClient and for serial the SerialPort, so this closes the
        /// underlying connection.
        /// </summary>
        public void Dispose() { owner.Dispose(); }
    }
}

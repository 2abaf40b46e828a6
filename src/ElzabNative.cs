/*
 * Reaches ELZAB printers through a native driver library called by P/Invoke and adapts it to
 * IPrinter. None of the driver calls take a session handle, so the open communication session
 * lives inside the driver. ElzabPrinter's constructor forces a protocol and opens the session,
 * Identify and PrintTest issue calls inside it, and Dispose ends it. Every driver call returns an
 * integer code that Check turns into an IOException carrying the driver's own message text.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TalreTix
{
    internal static class ElzabNative
    {
        private const string Dll = "ElzabDR.dll";

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int CommunicationInit(int port, int speed, int timeout);

        [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern int CommunicationInit2(string address, int port, int timeout);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int CommunicationEnd();

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int forceProtocol(int protocol);

        [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern int pDeviceName(StringBuilder name);

        [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern int pErrMessage(int number, StringBuilder message);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int NonFiscalPrintoutBeginPaperPrint(int number);

        [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern int pNonFiscalPrintoutLine(int number, string text, int lineFeed);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int NonFiscalPrintoutEnd();

        /// <summary>
        /// Zero means success. Any other code is turned into text through pErrMessage using a
        /// 1024-character buffer, and that lookup's own return value is not checked.
        /// </summary>
        internal static void Check(int result)
        {
            if (result == 0) return;
            StringBuilder sb = new StringBuilder(1024);
            pErrMessage(result, sb);
            throw new IOException("ELZAB (" + result + "): " + sb);
        }
    }

    internal sealed class ElzabPrinter : IPrinter
    {
        /// <summary>
        /// Makes Dispose idempotent so CommunicationEnd is called at most once per instance.
        /// </summary>
        private bool disposed;

        public ElzabPrinter(string host, int port, int speed, bool tcp)
        {
            // If protocol selection or initialisation fails, the session is ended here, because a
            // failed constructor leaves no instance whose Dispose could end it.
            try
            {
                ElzabNative.Check(ElzabNative.forceProtocol(0));
                // TCP initialisation passes the host and port, while serial initialisation passes
                // the COM number and speed; the two use different timeout arguments.
                ElzabNative.Check(tcp
                    ? ElzabNative.CommunicationInit2(host, port, 2)
                    : ElzabNative.CommunicationInit(port, speed, 1));
            }
            catch { ElzabNative.CommunicationEnd(); throw; }
        }

        public string Identify()
        {
            StringBuilder name = new StringBuilder(1024);
            ElzabNative.Check(ElzabNative.pDeviceName(name));
            // An empty name counts as no printer answering, so a scan moves on to the next speed.
            if (string.IsNullOrWhiteSpace(name.ToString())) throw new IOException("Drukarka ELZAB nie podała nazwy modelu.");
            return name.ToString();
        }

        /// <summary>
        /// Once the printout has begun, a later failure is rethrown with advice to check the
        /// document, because the printer may be left inside an unfinished printout.
        /// </summary>
        public void PrintTest()
        {
            ElzabNative.Check(ElzabNative.NonFiscalPrintoutBeginPaperPrint(99));
            try
            {
                ElzabNative.Check(ElzabNative.pNonFiscalPrintoutLine(10, "TEST DRUKARKI", 1));
                ElzabNative.Check(ElzabNative.NonFiscalPrintoutEnd());
            }
            catch (Exception ex) { throw new IOException("Wydruk nie został potwierdzony. " + ex.Message + " Sprawdź stan dokumentu na drukarce przed ponownym wydrukiem.", ex); }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            ElzabNative.CommunicationEnd();
        }
    }
}

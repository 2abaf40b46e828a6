using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace TalreTix.Tests
{
    public class ConnectorTests : IClassFixture<StandInPrinter>
    {
        private readonly StandInPrinter printer;

        public ConnectorTests(StandInPrinter printer) { this.printer = printer; }

        [Fact]
        public void ElzabOverTcpIdentifiesAndPrintsThroughTheDriver()
        {
            Connection connection = Connector.Open("ELZAB", "127.0.0.1", printer.Port("ELZAB"), 0, true, CancellationToken.None);
            using (connection.Printer)
            {
                Assert.Equal("ELZAB ZASTĘPCZA 1.0", connection.Model);
                connection.Printer.PrintTest();
            }
            Assert.Equal("Wydruk ELZAB: TEST DRUKARKI", printer.WaitFor("Wydruk ELZAB: "));
        }

        [Fact]
        public void NovitusOverTcpIdentifiesButNeverPrints()
        {
            Connection connection = Connector.Open("NOVITUS", "127.0.0.1", printer.Port("NOVITUS"), 0, true, CancellationToken.None);
            using (connection.Printer)
            {
                Assert.Equal("NOVITUS ZASTĘPCZA 1.0", connection.Model);
                Assert.Throws<IOException>(() => connection.Printer.PrintTest());
            }
        }

        [Fact]
        public void ElzabScanOnChosenPortFindsPrinterBehindSerialDevice()
        {
            // socat links COM47 in the working folder, where the driver opens it, to the stand-in.
            File.Delete("COM47");
            using (Process socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=COM47 tcp:127.0.0.1:" + printer.Port("ELZAB")) { UseShellExecute = false }))
                try
                {
                    // Polls up to 100 times at 100 ms, about 10 s, until socat has created the
                    // COM47 link.
                    for (int i = 0; i < 100 && !File.Exists("COM47"); i++) Thread.Sleep(100);
                    var log = new List<string>();
                    Connection connection = Connector.Scan("ELZAB", "COM47", log.Add, CancellationToken.None);
                    using (connection.Printer) Assert.Equal("ELZAB ZASTĘPCZA 1.0", connection.Model);
                    Assert.Equal("COM47 · 9600 b/s", connection.Address);
                    Assert.Contains("Sprawdzam COM47 · 9600 b/s…", log);
                }
                finally { if (!socat.HasExited) socat.Kill(); }
        }

        [Fact]
        public void ElzabFailuresCarryDriverTextAndScanTriesEverySpeed()
        {
            // Opening and stopping a listener on port 0 yields a loopback port that is free, so
            // connecting to it should be refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            IOException refused = Assert.Throws<IOException>(() => Connector.Open("ELZAB", "127.0.0.1", closedPort, 0, true, CancellationToken.None));
            // The refusal message must read "ELZAB (number): text" and end with a period.
            Assert.Matches(@"^ELZAB \(\d+\): \S.*\.$", refused.Message);

            var log = new List<string>();
            IOException silent = Assert.Throws<IOException>(() => Connector.Scan("ELZAB", "COM48", log.Add, CancellationToken.None));
            Assert.StartsWith("Brak odpowiedzi drukarki ELZAB.", silent.Message);
            // One "Sprawdzam" log line for each entry of Connector.Speeds shows the scan tried
            // every speed before failing.
            Assert.Equal(Connector.Speeds.Length, log.FindAll(line => line.StartsWith("Sprawdzam COM48 · ", StringComparison.Ordinal)).Count);
        }
    }
}

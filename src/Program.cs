/*
 * Lets the user connect to a fiscal printer, either by scanning COM/USB ports or by a typed IP
 * address and TCP port, and then send a test printout. ConnectWindow builds the UI for a given
 * brand and funnels every start button into Run. Run calls Connector.Scan or Connector.Open on a
 * background task under a fresh CancellationTokenSource, then shows PrintWindow modally over the
 * confirmed Connection. A shared busy flag blocks a second run, and while it is set, Close and
 * form closing cancel the search instead of closing the window. The Connection's Printer is
 * disposed once PrintWindow closes or the attempt fails.
 */
using System;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalreTix
{
    /// <summary>
    /// The brand string controls which port selector is shown, the scan hint text, the button
    /// colours and the default TCP port.
    /// </summary>
    internal sealed class ConnectWindow : Form
    {
        private readonly string brand;
        private readonly Button scan;
        private readonly Button connect;
        private readonly Button cancel;
        private readonly TextBox ip;
        private readonly TextBox log;
        private readonly NumericUpDown port;
        private readonly Label status;
        private readonly ProgressBar progress;
        private readonly TabControl tabs;
        private readonly ComboBox comPort;
        /// <summary>
        /// Recreated by each Run and disposed in its finally block; the Close button and
        /// FormClosing only touch it while busy is true, which is when it is live.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// True from the moment Run passes validation until its finally block; it blocks reentry
        /// into Run and turns closing into cancellation.
        /// </summary>
        private bool busy;

        public ConnectWindow(string brand)
        {
            this.brand = brand;
            Text = brand + " · Wybierz połączenie";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(700,590);
            MinimumSize = new Size(650,560);
            Font = new Font("Segoe UI",10);
            BackColor = Color.FromArgb(245,247,251);
            var layout = new TableLayoutPanel {Dock=DockStyle.Fill,Padding=new Padding(22),RowCount=6,ColumnCount=1};
            Controls.Add(layout);
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,200));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,12));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,46));
            layout.Controls.Add(new Label {Text=brand + " / Test połączenia",Font=new Font("Segoe UI",21,FontStyle.Bold),ForeColor=Theme.Navy,Dock=DockStyle.Fill},0,0);

            tabs = new TabControl {Dock=DockStyle.Fill};
            var com = new TabPage("COM / USB");
            var tcp = new TabPage("TCP / IP");
            tabs.TabPages.AddRange(new TabPage[] {com,tcp});
            layout.Controls.Add(tabs,0,1);

            com.Controls.Add(new Label {Text=brand=="ELZAB"
                ? "Najpierw sprawdzane są porty USB drukarki.\nMożesz też wybrać konkretny port COM.\nPrzeszukiwane prędkości: 1200–115200 b/s."
                : "Automatyczne wyszukiwanie na wszystkich portach COM.\nUSB musi działać jako wirtualny port COM producenta.\nPrzeszukiwane prędkości: 1200–115200 b/s.",
                Location=new Point(18,14),AutoSize=true});
            // Shown only for ELZAB and NOVITUS; index 0 always means automatic search, which Run
            // passes on as a null port.
            comPort = new ComboBox {DropDownStyle=ComboBoxStyle.DropDownList,Location=new Point(18,82),Width=290,Visible=brand=="ELZAB" || brand=="NOVITUS"};
            comPort.Items.Add("Automatycznie — najpierw USB");
            comPort.SelectedIndex = 0;
            // The list is rebuilt on every open so newly attached ports appear; the earlier named
            // port stays selected if it is still listed, otherwise selection falls back to
            // automatic.
            comPort.DropDown += delegate {
                string old = comPort.SelectedIndex > 0 ? comPort.SelectedItem as string : null;
                comPort.Items.Clear();
                comPort.Items.Add("Automatycznie — najpierw USB");
                if (brand == "ELZAB" || brand == "NOVITUS") comPort.Items.AddRange(Connector.UsbFirstPorts());
                comPort.SelectedIndex = old != null && comPort.Items.Contains(old) ? comPort.Items.IndexOf(old) : 0;
            };
            com.Controls.Add(comPort);
            scan = Theme.Button("Wyszukaj automatycznie", brand=="POSNET" ? Theme.Blue : Theme.Green);
            scan.SetBounds(18,117,290,45);
            com.Controls.Add(scan);

            tcp.Controls.Add(new Label {Text="Adres IP drukarki",Location=new Point(18,15),AutoSize=true});
            ip = new TextBox {Location=new Point(18,40),Width=290};
            tcp.Controls.Add(ip);
            tcp.Controls.Add(new Label {Text="Port TCP",Location=new Point(330,15),AutoSize=true});
            port = new NumericUpDown {Location=new Point(330,40),Width=120,Minimum=1,Maximum=65535,
                Value=brand=="POSNET" ? 6666 : (brand=="NOVITUS" ? 6001 : 5010)};
            tcp.Controls.Add(port);
            connect = Theme.Button("Połącz z drukarką", brand=="POSNET" ? Theme.Blue : Theme.Green);
            connect.SetBounds(18,87,290,45);
            tcp.Controls.Add(connect);

            status = new Label {Text="Gotowy. Wybierz sposób połączenia.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft};
            layout.Controls.Add(status,0,2);
            progress = new ProgressBar {Dock=DockStyle.Fill,Style=ProgressBarStyle.Marquee,Visible=false};
            layout.Controls.Add(progress,0,3);
            log = new TextBox {Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,
                BackColor=Color.White,Font=new Font("Consolas",9)};
            layout.Controls.Add(log,0,4);
            cancel = new Button {Text="Zamknij",Dock=DockStyle.Right,Width=160};
            layout.Controls.Add(cancel,0,5);

            cancel.Click += delegate {
                // The button is disabled after one press so repeated clicks do nothing; the scan
                // stops only once the background call observes the token, and Run's finally
                // re-enables the button.
                if (busy) { cancellation.Cancel(); cancel.Enabled=false; status.Text="Przerywanie — oczekiwanie na zakończenie bieżącego zapytania…"; }
                else Close();
            };
            scan.Click += async delegate { await Run(false); };
            connect.Click += async delegate { await Run(true); };
            // A mouse-up inside the header of the first (COM / USB) tab starts an automatic scan,
            // using whatever port is selected in comPort.
            tabs.MouseUp += async delegate(object sender, MouseEventArgs e) {
                if (tabs.GetTabRect(0).Contains(e.Location) && !busy) await Run(false);
            };
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                // Closing is refused while a run is active; once the cancelled Run finishes, busy
                // is false and the next close attempt goes through.
                if (busy) { e.Cancel=true; cancellation.Cancel(); status.Text="Przerywanie — zaczekaj na zwolnienie połączenia…"; }
            };
        }

        /// <summary>
        /// Connector.Scan calls this from the worker thread, so such calls are re-posted to the UI
        /// thread with BeginInvoke. Messages are dropped if the form has no handle yet or is
        /// disposed.
        /// </summary>
        private void Log(string message)
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired) {
                BeginInvoke(new Action<string>(Log), message);
            } else log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine);
        }

        /// <summary>
        /// Port and address values are read on the UI thread before the background task starts,
        /// because the controls must not be touched from the worker.
        /// </summary>
        private async Task Run(bool tcp)
        {
            if (busy) return;
            string address = ip.Text.Trim();
            int tcpPort = (int)port.Value;
            string selectedPort = comPort.SelectedIndex > 0 ? comPort.SelectedItem as string : null;
            IPAddress tcpAddress;
            // The IP is checked only for TCP, and before busy is set, so a bad address shows a
            // message without locking the UI.
            if (tcp && !IPAddress.TryParse(address,out tcpAddress)) {
                MessageBox.Show(this,"Wpisz poprawny adres IP drukarki, np. 192.168.1.100.","Adres IP",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
                return;
            }
            busy=true; tabs.Enabled=false; cancel.Enabled=true;
            cancel.Text="Przerwij";
            progress.Visible=true;
            cancellation = new CancellationTokenSource();
            status.Text = tcp ? "Sprawdzam połączenie i odpowiedź drukarki…" : "Wyszukuję drukarkę — możesz przerwać wyszukiwanie.";
            Connection connection=null;
            try {
                Log(tcp ? "Łączenie z " + address + ":" + tcpPort : "Rozpoczynam skanowanie portów COM / USB.");
                // The blocking open or scan runs on the thread pool so the form stays responsive;
                // the await resumes on the UI thread, which lets the following lines set status
                // directly.
                connection = await Task.Run(()=>tcp
                    ? Connector.Open(brand,address,tcpPort,0,true,cancellation.Token)
                    : Connector.Scan(brand,selectedPort,Log,cancellation.Token));
                status.Text = "Połączono: " + connection.Model;
                Log("Potwierdzona odpowiedź: " + connection.Model + " / " + connection.Address);
                // ShowDialog blocks here until the print window closes, so the printer connection
                // stays open for as long as that window is shown.
                using (PrintWindow w=new PrintWindow(connection)) w.ShowDialog(this);
            } catch (OperationCanceledException) {
                status.Text = "Wyszukiwanie przerwane.";
                Log("Przerwano operację.");
            } catch (Exception ex) {
                status.Text = "Nie udało się potwierdzić połączenia.";
                Log(ex.Message);
                MessageBox.Show(this,ex.Message,"Test połączenia",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            } finally {
                // The printer is released on every path, including after a successful print
                // dialog, so each Run opens its own connection from scratch.
                if (connection != null) connection.Printer.Dispose();
                if (cancellation != null) cancellation.Dispose();
                // Restores the idle UI: tabs re-enabled, the button text reset from Przerwij to
                // Zamknij, and the marquee hidden.
                busy=false; tabs.Enabled=true; cancel.Enabled=true; cancel.Text="Zamknij"; progress.Visible=false;
            }
        }
    }

    /// <summary>
    /// Modal window that shows the confirmed model and address and can send a test print over the
    /// connection it is given. It does not own that connection; ConnectWindow.Run disposes the
    /// printer afterwards.
    /// </summary>
    internal sealed class PrintWindow : Form
    {
        private bool busy;

        public PrintWindow(Connection connection)
        {
            Text = "Wydruk testowy";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520,335);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox=false; MinimizeBox=false;
            Font = new Font("Segoe UI",11);
            BackColor = Color.White;
            Controls.Add(new Label {Text="Połączono z drukarką",Font=new Font("Segoe UI",20,FontStyle.Bold),ForeColor=Theme.Green,Location=new Point(26,22),Size=new Size(470,42)});
            Controls.Add(new Label {Text=connection.Model + "\n" + connection.Address,Location=new Point(28,76),Size=new Size(465,60)});
            // A NovitusPrinter gets an information-only view: the connection was already confirmed
            // by reading the model, and the print button stays disabled.
            Controls.Add(new Label {Text=connection.Printer is NovitusPrinter ? "NOVITUS: odczyt modelu i wersji.\nTest nie wykonuje wydruku." : "Tekst wydruku niefiskalnego:\nTEST DRUKARKI",Location=new Point(28,148),Size=new Size(460,58)});
            bool novitus = connection.Printer is NovitusPrinter;
            var print = Theme.Button(novitus ? "Połączenie potwierdzone" : "Wydruk testowy",Theme.Blue);
            print.Enabled = !novitus;
            print.SetBounds(28,220,280,52);
            Controls.Add(print);
            var state = new Label {Text="Gotowy do wydruku.",Location=new Point(28,283),Size=new Size(465,44)};
            Controls.Add(state);
            // PrintTest runs on a background task; busy keeps the dialog from closing while it
            // runs, and the button is re-enabled afterwards whether it succeeded or failed.
            print.Click += async delegate {
                busy=true; print.Enabled=false; state.Text="Wysyłanie wydruku…";
                try {
                    await Task.Run(()=>connection.Printer.PrintTest());
                    state.Text="Drukarka potwierdziła polecenia. Sprawdź wydruk.";
                } catch (Exception ex) {
                    state.Text="Błąd wydruku — sprawdź komunikat.";
                    MessageBox.Show(this,ex.Message,"Wydruk testowy",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                } finally { busy=false; print.Enabled=true; }
            };
            // Closing is simply refused while a print is being sent, because the print cannot be
            // cancelled.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) e.Cancel=true; };
        }
    }
}

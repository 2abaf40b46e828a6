/*
 * Builds the main window: a white header across the top and three coloured brand cards below it.
 * Each card opens a modal connection dialog for its brand. Theme supplies the shared colours and
 * the flat, white-text button style the cards start from. The page is a three-column, two-row
 * table whose header row is fixed at 192 pixels and whose card row takes the remaining height.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TalreTix
{
    internal static class Theme
    {
        /// <summary>
        /// Navy backs the window and colours the header text; Blue and Green colour the POSNET and
        /// ELZAB cards, while the NOVITUS card passes its own colour.
        /// </summary>
        public static Color Navy = Color.FromArgb(15, 33, 55), Blue = Color.FromArgb(32, 106, 205), Green = Color.FromArgb(0, 132, 116);
        /// <summary>
        /// UseVisualStyleBackColor is false so the given BackColor is actually painted; callers may
        /// override the fixed 48-pixel height, as the cards do by docking.
        /// </summary>
        public static Button Button(string text, Color color)
        {
            return new Button { Text = text, BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11, FontStyle.Bold), Height = 48, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
        }
    }

    internal sealed class MainWindow : Form
    {
        public MainWindow()
        {
            Text = "SELROMEX · Tester drukarek fiskalnych";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1080, 700);
            MinimumSize = new Size(850, 600);
            Font = new Font("Segoe UI", 10);
            BackColor = Theme.Navy;
            TableLayoutPanel page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Padding = new Padding(0), BackColor = Theme.Navy };
            // Three equal percentage columns keep the cards the same width as the window resizes.
            for (int i = 0; i < 3; i++) page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 192));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(page);
            // The 4-pixel bottom margin leaves a strip of the navy page visible between the header
            // and the cards.
            TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(24, 14, 24, 14), BackColor = Color.White, Margin = new Padding(0, 0, 0, 4) };
            // The logo and contact columns have fixed widths (150 and 310), so resizing changes
            // only the middle title column.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 310));
            PictureBox logo = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 0, 20, 0) };
            // The logo must be an embedded resource named exactly "logo.jpg". If the resource is
            // missing, the stream is null and the Bitmap constructor throws during window
            // construction. The picture is copied so that it no longer needs the stream once closed.
            using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.jpg"))
            using (Bitmap loaded = new Bitmap(s))
                logo.Image = new Bitmap(loaded);
            header.Controls.Add(logo, 0, 0);
            header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Przykładowy Serwis\nUrządzeń Sklepowych\n\nTESTER POŁĄCZEŃ DRUKAREK", ForeColor = Theme.Navy, Font = new Font("Segoe UI", 16, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 1, 0);
            header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "ul. Przykładowa 1 lok. 1 · 00-001 Miasto\n00 000 00 00 · 500 000 001 · 500 000 002\nSerwis: 500 000 003 · serwis@firma.example\nbiuro@firma.example · kontakt@firma.example\nwww.firma.example", ForeColor = Theme.Navy, Font = new Font("Segoe UI", 10), TextAlign = ContentAlignment.MiddleLeft }, 2, 0);
            page.Controls.Add(header, 0, 0);
            // Spanning all three columns stretches the header over every card.
            page.SetColumnSpan(header, 3);
            AddCard(page, "POSNET", Theme.Blue, 0, "Protokół POSNET\nCOM / USB · TCP / IP");
            AddCard(page, "ELZAB", Theme.Green, 1, "Protokoły ELZAB ESC / STX\nCOM / USB · TCP / IP");
            AddCard(page, "NOVITUS", Color.FromArgb(190, 65, 40), 2, "Protokół NOVITUS\nCOM / USB · TCP / IP");
        }
        /// <summary>
        /// Inner sides get a 2-pixel margin and outer sides none, so neighbouring cards are 4
        /// pixels apart and the outer cards touch the window edges. Example: column 1 gets 2 on
        /// both sides.
        /// </summary>
        private void AddCard(TableLayoutPanel layout, string brand, Color color, int column, string subtitle)
        {
            Button card = Theme.Button("", color);
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(column == 0 ? 0 : 2, 0, column == 2 ? 0 : 2, 0);
            card.FlatAppearance.BorderSize = 0;
            card.Text = brand + "\n\nDrukarki fiskalne\n\n" + subtitle + "\n\nKliknij, aby przetestować\npołączenie  →";
            card.Font = new Font("Segoe UI", 17, FontStyle.Bold);
            // Gives screen readers a short name in place of the multi-line card text.
            card.AccessibleName = "Drukarki " + brand;
            // Each click creates a fresh dialog for the captured brand, shows it modally over this
            // window and disposes it on close.
            card.Click += delegate
            {
                using (ConnectWindow w = new ConnectWindow(brand))
                    w.ShowDialog(this);
            };
            layout.Controls.Add(card, column, 1);
        }
    }
}

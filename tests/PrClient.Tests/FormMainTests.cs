/*
 * Drives a real FormMain window through its controls and checks what its display panel draws,
 * against a PrServer process that each test starts with a red slide and, when given a database
 * port, answers ticket lookups that the test routes there as the HTTP proxy. Each test calls
 * Starten, which replaces any open form and starts a timer that counts and closes every other open
 * window, so error messages raise Meldungen instead of blocking. Clicks and Enter first wait a
 * little over three seconds. All waiting goes through Warten, which pumps the message loop so the
 * form can repaint and handle network results. Panel, Anzahl and TextInDerMitte judge the display
 * by counting pixels close to a colour.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PrClient.Tests
{
    /// <summary>
    /// die Aufgaben des Betrachters, durch FormMain wie Program es erstellt; Gegenstelle ist der Platzhalter stubs/PrServer
    /// </summary>
    public class FormMainTests : IDisposable
    {
        private FormMain Form;
        private Process Server;
        private System.Windows.Forms.Timer MeldungSchliessen;
        /// <summary>
        /// Never reset, not even by Starten, so one test that opens several forms sees the totals
        /// 1, 2 and 3 in turn.
        /// </summary>
        private int Meldungen = 0;

        /// <summary>
        /// xUnit creates a new instance for each test and disposes it afterwards, so each test's
        /// server process and form are closed here even when an assertion failed.
        /// </summary>
        public void Dispose()
        {
            if (Server != null && !Server.HasExited)
                Server.Kill();
            if (Form != null && !Form.IsDisposed)
                Form.Close();
            if (MeldungSchliessen != null)
                MeldungSchliessen.Dispose();
        }

        [Fact]
        public void Fenster_startet_mit_der_Aufforderung()
        {
            Starten();
            Assert.False(Steuerelement<Button>("button1").Enabled);
            Assert.True(TextInDerMitte(Panel()));
        }

        [Fact]
        public void Ticketfeld_gibt_den_Start_frei()
        {
            Starten();
            TextBox tbTicket = Steuerelement<TextBox>("tbTicket");
            Button button1 = Steuerelement<Button>("button1");
            // Expects the button to be enabled for a five-character ticket or an address with four
            // dotted parts; "1234" and the three-part "127.0.1" leave it disabled.
            tbTicket.Text = "12345";
            Assert.True(button1.Enabled);
            tbTicket.Text = "1234";
            Assert.False(button1.Enabled);
            tbTicket.Text = "127.0.0.1";
            Assert.True(button1.Enabled);
            tbTicket.Text = "127.0.1";
            Assert.False(button1.Enabled);
        }

        [Fact]
        public void Verbindung_per_Adresse_mit_Enter_zeigt_die_Folie_verkleinert_mit_Cursor()
        {
            // No database port is given, so the server listens on its default port 22456, which a
            // bare address connects to.
            ServerStarten("", 1280, 960);
            Starten();
            Steuerelement<TextBox>("tbTicket").Text = "127.0.0.1";
            Enter();
            // die rote Folie passt verkleinert in das Panel, darauf der schwarze Pfeil
            Assert.True(Warten(() => { Bitmap Bild = Panel(); return Anzahl(Bild, Color.Red) > Bild.Width * Bild.Height / 3 && Anzahl(Bild, Color.Black) > 10; }, 10000));
            Bitmap Anzeige = Panel();
            // White corners show that the scaled slide leaves a border and does not fill the
            // panel.
            Assert.Equal(Color.White.ToArgb(), Anzeige.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.White.ToArgb(), Anzeige.GetPixel(Anzeige.Width - 1, Anzeige.Height - 1).ToArgb());
        }

        [Fact]
        public void Verbindung_per_Ticket_mit_dem_Knopf_zeigt_die_Folie()
        {
            // Each test uses its own port (22457 to 22460), with the database 4000 below it, so
            // servers started by different tests do not use the same ports.
            Assert.True(PerTicketVerbinden(22457));
        }

        [Fact]
        public void Ende_des_Vortragenden_schliesst_mit_Meldung()
        {
            Assert.True(PerTicketVerbinden(22458));
            Bitmap Zuletzt = null;
            // The frame is captured while the form closes, because afterwards Form.IsDisposed is
            // true and its controls can no longer be drawn.
            Form.FormClosing += (s, e) => Zuletzt = Panel();
            Server.StandardInput.WriteLine();
            Assert.True(Warten(() => Form.IsDisposed, 10000));
            Assert.Equal(0, Anzahl(Zuletzt, Color.Red));
            Assert.True(TextInDerMitte(Zuletzt));
        }

        [Fact]
        public void Enter_beendet_die_Sitzung()
        {
            Assert.True(PerTicketVerbinden(22459));
            Enter();
            Assert.True(Warten(() => Form.IsDisposed, 5000));
            // The flag is static and Starten resets it, so true can only come from this session
            // ending.
            Assert.True(clReadWrite.FernwartungWurdeBeendet);
        }

        [Fact]
        public void Fehlgeschlagene_Suche_und_Verbindung_werden_gemeldet()
        {
            ServerStarten("--port 22460 --db-port 18460 --ticket 12345", 160, 120);
            // Every WebRequest now goes through the server's database port as its proxy, which
            // answers the lookup.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:18460");
            string Ip = string.Empty;
            int Port = 0;
            string Fehler = string.Empty;
            // The server sends the error hex-encoded, so the plain text expected here shows that
            // DatenLesen decodes it into Fehler.
            Assert.False(ClassDb.DatenLesen(clKonvertieren.StringToInt32("54321"), ref Ip, ref Port, ref Fehler));
            Assert.Equal("Error: das Ticket 54321 ist nicht vergeben.", Fehler);

            Starten();
            Steuerelement<TextBox>("tbTicket").Text = "54321";
            Klick();
            Assert.Equal(1, Meldungen);
            Assert.True(Steuerelement<Panel>("panel1").Visible);

            // unter 127.0.0.1:22456 hört niemand
            Steuerelement<TextBox>("tbTicket").Text = "127.0.0.1";
            // This server listens on 22460, so nothing answers on 22456 yet.
            Klick();
            Assert.Equal(2, Meldungen);
            Assert.Equal("keine Verbindung", Steuerelement<Button>("button1").Text);

            // unter 127.0.0.1:22456 begrüßt die Gegenstelle nicht mit "OK"
            TcpListener Gegenstelle = new TcpListener(IPAddress.Loopback, 22456);
            Gegenstelle.Start();
            // Greets every connection with "NEIN" instead of "OK"; Stop makes AcceptTcpClient
            // throw, and the empty catch ends the thread.
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (TcpClient Client = Gegenstelle.AcceptTcpClient())
                        {
                            clReadWrite rw = new clReadWrite();
                            string SendeFehler = string.Empty;
                            rw.ClearStream();
                            rw.WriteString("NEIN");
                            rw.SendStream(Client.GetStream(), ref SendeFehler);
                        }
                }
                catch { }
            }) { IsBackground = true }.Start();
            Starten();
            Steuerelement<TextBox>("tbTicket").Text = "127.0.0.1";
            Klick();
            Gegenstelle.Stop();
            // Checked right after Klick without Warten, so the message window must appear and be
            // closed by the timer while the click is still being handled.
            Assert.Equal(3, Meldungen);
            Assert.Equal("keine Verbindung", Steuerelement<Button>("button1").Text);

            // der Vortragende bricht mitten in der Sitzung ab
            Starten();
            Steuerelement<TextBox>("tbTicket").Text = "12345";
            Klick();
            Assert.True(Warten(() => Anzahl(Panel(), Color.Red) > 1000, 10000));
            // Killing the process sends no end message, so the form must notice the broken
            // connection by itself.
            Server.Kill();
            Assert.True(Warten(() => { Bitmap Bild = Panel(); return Anzahl(Bild, Color.Red) == 0 && TextInDerMitte(Bild); }, 10000));
        }

        /// <summary>
        /// FormMain wie Program es erstellt; Meldungsfenster werden gezählt und geschlossen
        /// </summary>
        private void Starten()
        {
            if (Form != null)
            {
                MeldungSchliessen.Dispose();
                Form.Close();
            }
            // Static, so reset before each new form.
            clReadWrite.FernwartungWurdeBeendet = false;
            Form = new FormMain();
            Form.Show();
            MeldungSchliessen = new System.Windows.Forms.Timer { Interval = 200 };
            MeldungSchliessen.Tick += (s, e) =>
            {
                // ToArray copies the list first, because closing a form changes
                // Application.OpenForms while the loop runs; only the form under test is left
                // open.
                foreach (Form Meldung in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToArray())
                {
                    Meldungen++;
                    Meldung.Close();
                }
            };
            MeldungSchliessen.Start();
            // A 300 ms pumped pause lets the form show and the timer start ticking.
            Warten(() => false, 300);
        }

        private bool PerTicketVerbinden(int Port)
        {
            // For example, port 22457 puts the database on 18457, which also becomes the proxy
            // address.
            ServerStarten("--port " + Port + " --db-port " + (Port - 4000) + " --ticket 12345", 160, 120);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + (Port - 4000));
            Starten();
            Steuerelement<TextBox>("tbTicket").Text = "12345";
            Klick();
            // The 160 x 120 slide has 19200 pixels, so more than 1000 red ones means a slide is
            // being shown.
            return Warten(() => Anzahl(Panel(), Color.Red) > 1000, 10000);
        }

        /// <summary>
        /// eine rote Folie der angegebenen Größe
        /// </summary>
        private void ServerStarten(string Argumente, int Breite, int Hoehe)
        {
            // The temp file name has no .png extension, but Bitmap loads the file by its content.
            string Folie = Path.GetTempFileName();
            using (Bitmap Bild = new Bitmap(Breite, Hoehe))
            {
                using (Graphics Gp = Graphics.FromImage(Bild))
                    Gp.Clear(Color.Red);
                Bild.Save(Folie, ImageFormat.Png);
            }
            string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrServer.exe");
            ProcessStartInfo Info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + Argumente + " \"" + Folie + "\"");
            Info.UseShellExecute = false;
            Info.RedirectStandardInput = true;
            Info.RedirectStandardOutput = true;
            Server = Process.Start(Info);
            // The server prints its first line only after both listeners have started, so reading
            // it keeps the test from connecting too early.
            Server.StandardOutput.ReadLine();
        }

        /// <summary>
        /// der Startknopf nimmt erst 3 Sekunden nach dem letzten Klick an
        /// </summary>
        private void Klick()
        {
            // 3100 ms is just past the three-second lockout; Warten keeps pumping messages
            // meanwhile.
            Warten(() => false, 3100);
            Steuerelement<Button>("button1").PerformClick();
        }

        /// <summary>
        /// Enter im Formular (KeyDown), ebenfalls erst 3 Sekunden nach dem letzten Klick
        /// </summary>
        private void Enter()
        {
            Warten(() => false, 3100);
            // OnKeyDown is protected, so reflection calls it to run the form's KeyDown handling
            // without real keyboard focus.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { new KeyEventArgs(Keys.Return) });
        }

        private T Steuerelement<T>(string Name) where T : Control
        {
            // Searches nested controls too; a name that is not found throws on [0].
            return (T)Form.Controls.Find(Name, true)[0];
        }

        /// <summary>
        /// was das Anzeigepanel zeigt
        /// </summary>
        private Bitmap Panel()
        {
            // The first child of panelContainer is the control that draws the display.
            Control Anzeige = Steuerelement<Panel>("panelContainer").Controls[0];
            Bitmap Bild = new Bitmap(Anzeige.Width, Anzeige.Height);
            Anzeige.DrawToBitmap(Bild, new Rectangle(0, 0, Bild.Width, Bild.Height));
            return Bild;
        }

        /// <summary>
        /// blaue Schrift im mittleren Streifen, wo weder Rahmen noch Folie stehen
        /// </summary>
        private static bool TextInDerMitte(Bitmap Bild)
        {
            // Takes a strip half the width and 40 pixels high around the centre; for a 400 x 300
            // panel that is x 100 to 299 and y 130 to 169.
            return Anzahl(Bild.Clone(new Rectangle(Bild.Width / 4, Bild.Height / 2 - 20, Bild.Width / 2, 40), Bild.PixelFormat), Color.Blue) > 20;
        }

        private static int Anzahl(Bitmap Bild, Color Farbe)
        {
            int Treffer = 0;
            for (int y = 0; y < Bild.Height; y++)
                for (int x = 0; x < Bild.Width; x++)
                {
                    Color Pixel = Bild.GetPixel(x, y);
                    // The R, G and B differences are added up and alpha is ignored; for example,
                    // (240,10,10) counts as red (15+10+10=35), but (230,20,20) does not
                    // (25+20+20=65).
                    if (Math.Abs(Pixel.R - Farbe.R) + Math.Abs(Pixel.G - Farbe.G) + Math.Abs(Pixel.B - Farbe.B) < 60)
                        Treffer++;
                }
            return Treffer;
        }

        private static bool Warten(Func<bool> Bedingung, int Millisekunden)
        {
            Stopwatch Uhr = Stopwatch.StartNew();
            while (!Bedingung() && Uhr.ElapsedMilliseconds < Millisekunden)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // The condition is checked once more after the deadline, so one that becomes true at
            // the last moment still counts; with () => false the method is just a pumped delay.
            return Bedingung();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace PrClient
{
    public partial class FormMain : Form
    {
        #region Eigenschaften
        /// <summary>
        /// Endpoint used by LeitungHerstellen; button1_Click overwrites both fields, from tbTicket
        /// or from ClassDb.DatenLesen, before any connection is made.
        /// </summary>
        private string ServerIp = "192.168.5.121";
        private int ServerPort = 22456;

        #region Verbindung
        TcpClient client2;
        NetworkStream Leitung2;

        TcpClient client3;
        NetworkStream Leitung3;
        #endregion

        /// <summary>
        /// Double-buffered drawing surface, added to panelContainer in FormMain_Load and painted
        /// only by panelBildanzeige_Paint.
        /// </summary>
        BildanzeigePanel panelBildanzeige = new BildanzeigePanel();

        /// <summary>
        /// rw2 also carries the handshake of both lines in LeitungHerstellen, which finishes before
        /// either worker starts.
        /// </summary>
        clReadWrite rw2 = new clReadWrite();
        clReadWrite rw3 = new clReadWrite();

        /// <summary>
        /// Frame decoder, created on the first frame in bwLeitung3_DoWork and released in
        /// bwLeitung3_RunWorkerCompleted.
        /// </summary>
        clWin32Capture cc;
        /// <summary>
        /// Image the paint handler draws: either a text bitmap from GetBitmap or a decoded frame
        /// from bwLeitung3.
        /// </summary>
        Bitmap PaintBitmap;

        /// <summary>
        /// True while button1 starts a connection; once set to false, the next click closes the
        /// form instead.
        /// </summary>
        bool StartButton = true;
        /// <summary>
        /// Used for the three-second click guard in button1_Click.
        /// </summary>
        DateTime LetzterKlick = DateTime.Now;

        /// <summary>
        /// Position is in pixels of the remote screen; the paint handler scales it with
        /// Screen_Umrechnungsfaktor.
        /// </summary>
        Icon PaintCursor;
        Point PaintCursorPosition = Point.Empty;

        /// <summary>
        /// Scale factor and image origin from the last paint, reused for placing the cursor over
        /// the frame.
        /// </summary>
        double Screen_Umrechnungsfaktor;
        int Screen_Top;
        int Screen_Left;
        /// <summary>
        /// Free margin in pixels on each side of the panel, so it is subtracted twice from width
        /// and height.
        /// </summary>
        int Rahmenabstand = 4;
        Pen RahmenPen;

        /// <summary>
        /// Cursor icons in the order they were received; the index in a cursor packet selects from
        /// this list in GetCursorIcon.
        /// </summary>
        List<Icon> CursorIcons = new List<Icon>();
        #endregion

        /// <summary>
        /// Konstruktor
        /// </summary>
        public FormMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Steuerung wird aufgebaut
        /// </summary>
        private void FormMain_Load(object sender, EventArgs e)
        {
            panelBildanzeige.BackColor = Color.White;
            panelBildanzeige.Cursor = Cursors.Cross;
            panelBildanzeige.Dock = DockStyle.Fill;
            // The handler is attached before the panel is added, so the first paint already draws
            // PaintBitmap.
            panelBildanzeige.Paint += panelBildanzeige_Paint;
            panelContainer.Controls.Add(panelBildanzeige);
            // The prompt is drawn into a bitmap sized to the panel at this moment.
            PictureboxText("Geben Sie Ihr Ticket/Ip ein und\ndrücken Sie Präsentation starten.");
        }

        /// <summary>
        /// Formular wird geschlossen
        /// </summary>
        private void FormMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            // die Schleifen der BackgroundWorker werden über dieses Kennzeichen beendet
            clReadWrite.FernwartungWurdeBeendet = true;
            // Lets pending messages run and gives both worker loops a second to see the flag and
            // leave.
            Application.DoEvents();
            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// Button1 wird geklickt
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            // schnelles Klicken verhindern
            if ((DateTime.Now - LetzterKlick).TotalSeconds < 3)
                return;
            // Stored before any of the returns below, so a failed attempt also starts a new
            // three-second wait.
            LetzterKlick = DateTime.Now;

            // soll die Wartung beendet werden?
            if (StartButton == false)
            {
                // Closing raises FormMain_FormClosed, which sets the stop flag for the workers.
                Close();
                return;
            }

            // sind wir auf IP angewiesen?
            if (tbTicket.Text.IndexOf('.') != -1)
            {
                // es wurde eine IP-Adresse eingegeben, diese wird als Server Ip verwendet
                ServerIp = tbTicket.Text;
                // Resetting the port keeps a port set by an earlier ClassDb.DatenLesen call from
                // carrying over.
                ServerPort = 22456;
            }
            else
            {
                // die Server IP-Adresse anhand des Tickets aus der Datenbank ermitteln
                int Ticket = clKonvertieren.StringToInt32(tbTicket.Text);
                // Receives the error text from DatenLesen; it is not shown to the user.
                string Fehler = string.Empty;

                // DatenLesen fills ServerIp and ServerPort by reference; on false StartButton is
                // still true, so the user can try again.
                if (ClassDb.DatenLesen(Ticket, ref ServerIp, ref ServerPort, ref Fehler) == false)
                {
                    MessageBox.Show("Es konnte keine Verbindung zur PelveBex Datenbank hergestellt werden.");
                    return;
                }
            }

            // Verbindung herstellen
            button1.Text = "Verbindung beenden";
            // From here on the next click closes the form, also when the connection below fails.
            StartButton = false;
            PictureboxText("Die Verbindung wird hergestellt.");

            // es könnte sein, dass der Server bereits einige Verbindungen akzeptiert hat aus einem zuvor
            // nicht abgeschlossenen Versuch. Deshalb werden mehrere Versuche unternommen.
            for (int zaehler = 0; zaehler < 10; zaehler++)
            {
                // Each LeitungHerstellen call already tries up to 10 times with 200 ms pauses, so
                // a line gets up to 100 attempts; a line that is already open is skipped.
                if (client2 == null) LeitungHerstellen(2);
                if (client3 == null) LeitungHerstellen(3);
            }

            // The workers start only when both lines are open, since each loop needs its own
            // stream.
            if (client2 != null && client3 != null)
            {
                panel1.Visible = false;
                PictureboxText("Die Verbindung wurde hergestellt.");
                bwLeitung2.RunWorkerAsync();
                bwLeitung3.RunWorkerAsync();
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                MessageBox.Show("Es konnte keine Verbindung hergestellt werden.");
                // StartButton is already false, so the next click closes the form.
                button1.Text = "keine Verbindung";
            }
        }

        /// <summary>
        /// TicketTextBox verwendet wird
        /// </summary>
        private void tbTicket_TextChanged(object sender, EventArgs e)
        {
            // The button stays disabled unless the text looks like an address with exactly three
            // dots or is exactly five characters long; for example "1.2.3" keeps it disabled and
            // "12345" enables it.
            button1.Enabled = false;

            if (tbTicket.Text.IndexOf('.') > 0)
            {
                // es wurde ein Punkt verwendet: IP-Adresse
                int Punkt = 0;
                foreach (char c in tbTicket.Text)
                {
                    if (c == '.')
                        Punkt++;
                }
                // Only the number of dots is checked; malformed text makes IPAddress.Parse throw
                // in LeitungHerstellen, which counts as a failed try.
                if (Punkt == 3)
                    button1.Enabled = true;
            }
            else
            {
                // The five characters are converted by clKonvertieren.StringToInt32 in
                // button1_Click.
                if (tbTicket.Text.Length == 5)
                    button1.Enabled = true;
            }
        }

        /// <summary>
        /// FormMain bekommt eine Usereingabe
        /// </summary>
        private void FormMain_KeyDown(object sender, KeyEventArgs e)
        {
            // ab hier ist das Formular "gesperrt", wenn der Button1 nicht Enabled ist.
            if (button1.Enabled == false)
                return;

            // Enter startet die Verbindung
            if (e.KeyCode == Keys.Return) button1_Click(this, EventArgs.Empty);
        }

        /// <summary>
        /// TCP-Verbindung aufgebaut
        /// </summary>
        private void LeitungHerstellen(int Leitung)
        {
            // Moves the call to the UI thread, because the line fields are also read by the
            // workers and the paint code runs there.
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => LeitungHerstellen(Leitung)));
                return;
            }

            // The slot is cleared first, so after ten failed tries the field stays null, which
            // button1_Click checks.
            switch (Leitung)
            {
                case 2:
                    client2 = null;
                    Leitung2 = null;
                    break;
                case 3:
                    client3 = null;
                    Leitung3 = null;
                    break;
            }

            TcpClient client = null;
            // Up to ten tries, 200 ms apart, each with a new TcpClient.
            for (int versuch = 0; versuch < 10; versuch++)
            {
                try
                {
                    // TCP setzen
                    client = new TcpClient();
                    // Parse and Connect throw on bad input or an unreachable server; the outer
                    // catch closes the client and moves on to the next try.
                    client.Connect(IPAddress.Parse(ServerIp), ServerPort);
                    // Disables Nagle buffering so small packets such as cursor positions are sent
                    // at once.
                    client.NoDelay = true;
                    NetworkStream LeitungStream = client.GetStream();

                    // Verbindung herstellen
                    if (client != null)
                    {
                        // Connect throws on failure, so this is a second check on the socket
                        // state.
                        if (client.Connected == false)
                        {
                            client.Close();
                            client = null;
                        }
                    }
                    if (client != null)
                    {
                        string Fehler = string.Empty;
                        // Handshake: the server sends a packet whose first string must be "OK";
                        // ReceiveStream reports problems through Fehler, not through a return
                        // value.
                        rw2.ReceiveStream(LeitungStream, ref Fehler);
                        if (Fehler == string.Empty)
                        {
                            string Antwort = rw2.ReadString();
                            if (Antwort == "OK")
                            {
                                // welche Leitung : Leitung = 2 oder Leitung = 3
                                rw2.ClearStream();
                                // The line number 2 or 3 lets the server tell the cursor line from
                                // the frame line.
                                rw2.WriteInt32(Leitung);
                                rw2.SendStream(LeitungStream, ref Fehler);
                                if (Fehler != string.Empty)
                                {
                                    client.Close();
                                    client = null;
                                    LeitungStream = null;
                                }
                            }
                            else
                            {
                                // ohne "OK" ist die Leitung nicht angemeldet
                                client.Close();
                                client = null;
                            }
                        }
                        else
                        {
                            client.Close();
                            client = null;
                        }
                        // A client that is still set here has completed the handshake and is
                        // stored in its line's fields.
                        if (client != null)
                        {
                            // den TcpClient in client2 oder in client3 eintragen
                            try
                            {
                                switch (Leitung)
                                {
                                    case 2:
                                        client2 = client;
                                        Leitung2 = LeitungStream;
                                        break;
                                    case 3:
                                        client3 = client;
                                        Leitung3 = LeitungStream;
                                        break;
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch
                {
                    // z.B. ist der Server noch nicht erreichbar: nächster Versuch
                    if (client != null)
                        client.Close();
                    // Null keeps the loop going, because the check below ends it only on success.
                    client = null;
                }

                // Success ends the loop at once; otherwise it waits and tries again.
                if (client != null) break;
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Verbindung wurde vom Client gestoppt.
        /// </summary>
        private void VerbindungWurdeGestoppt(string Bemerkung)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => VerbindungWurdeGestoppt(Bemerkung)));
                return;
            }

            // This text is the one PictureboxText still draws after the stop flag is set.
            PictureboxText(Bemerkung);
            Application.DoEvents();
            // Keeps the message visible for a second on the UI thread before the form closes.
            System.Threading.Thread.Sleep(1000);
            Close();
        }

        #region Picturebox

        /// <summary>
        /// Text in der Picturebox ausgeben
        /// </summary>
        private void PictureboxText(string Text)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => PictureboxText(Text)));
                return;
            }

            // After the stop flag is set, only the client-ended message is drawn, so no other text
            // replaces it during shutdown.
            if (clReadWrite.FernwartungWurdeBeendet && Text != "Verbindung wurde vom Client beendet.")
                return;

            // The new bitmap is stored before the old one is disposed, so PaintBitmap never refers
            // to a disposed bitmap.
            Bitmap Vorher = PaintBitmap;
            PaintBitmap = GetBitmap(Text);
            if (Vorher != null)
                Vorher.Dispose();
            panelBildanzeige.Invalidate();
            Application.DoEvents();
        }

        /// <summary>
        /// Bild in der Picturebox ausgeben
        /// </summary>
        private void PictureboxBild(Bitmap Bmp)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => PictureboxBild(Bmp)));
                return;
            }

            // Replaces any text bitmap with the new frame; the frame is drawn scaled in the paint
            // handler.
            PaintBitmap = Bmp;
            panelBildanzeige.Invalidate();
            Application.DoEvents();
        }

        /// <summary>
        /// Icon in der Picturebox ausgeben
        /// </summary>
        private void PictureboxBild(Icon Ic, int X, int Y)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => PictureboxBild(Ic, X, Y)));
                return;
            }

            // Position is in remote-screen pixels; the paint handler converts it with the current
            // factor and image origin.
            PaintCursor = Ic;
            PaintCursorPosition = new Point(X, Y);
            panelBildanzeige.Invalidate();
            Application.DoEvents();
        }

        /// <summary>
        /// Bitmap in der Größe des Panels mit zentriertem Text erstellen
        /// </summary>
        private Bitmap GetBitmap(string Text)
        {
            // Sized to the panel as it is now, so the text is centered on the full panel; the
            // paint handler shrinks it slightly to fit inside the margin.
            Bitmap Bmp = new Bitmap(panelBildanzeige.Width, panelBildanzeige.Height);

            // Text zentriert zeichnen
            Graphics Gp = Graphics.FromImage(Bmp);
            StringFormat Fmt = new StringFormat();
            Fmt.Alignment = StringAlignment.Center;
            Fmt.LineAlignment = StringAlignment.Center;
            Font Schrift = new Font("Arial", 16);
            Gp.DrawString(Text, Schrift, Brushes.Blue, panelBildanzeige.ClientRectangle, Fmt);
            Gp.Dispose();
            Schrift.Dispose();
            Fmt.Dispose();

            return Bmp;
        }

        /// <summary>
        /// Paint Event
        /// </summary>
        private void panelBildanzeige_Paint(object sender, PaintEventArgs e)
        {
            // The panel paints no background of its own, so the whole area is cleared here on
            // every paint.
            e.Graphics.Clear(Color.White);

            try
            {
                // Zeichenbereich abzüglich Rahmenabstand
                Rectangle Rect = new Rectangle(0, 0, (panelBildanzeige.Width - (Rahmenabstand * 2)), (panelBildanzeige.Height - (Rahmenabstand * 2)));

                {
                    // das Screenbitmap in der Mitte des Panels anzeigen (größe wird schon mit Umrechnungsfaktor berechnet).
                    if (PaintBitmap != null)
                    {
                        // Recomputed on every paint, and the panel repaints on resize, so the
                        // image follows the panel size.
                        Screen_Umrechnungsfaktor = GetUmrechnungsfaktor(panelBildanzeige.Width, panelBildanzeige.Height, PaintBitmap.Width, PaintBitmap.Height);  // Umrechnungsfaktor bezogen auf panelBildanzeige berechnen

                        int l = 0;
                        int t = 0;
                        int w = 0;
                        int h = 0;

                        // Convert.ToInt32 rounds to the nearest integer, so sizes may differ from
                        // truncation by one pixel.
                        w = Convert.ToInt32(PaintBitmap.Width * Screen_Umrechnungsfaktor);   // auf die Panelgröße verkleinern
                        h = Convert.ToInt32(PaintBitmap.Height * Screen_Umrechnungsfaktor);   // auf die Panelgröße verkleinern

                        // Abstand Oben + (gesamt - eigene Höhe) / 2)
                        t = Rahmenabstand + (Rect.Height - h) / 2;
                        // Example: panel 553x395 and frame 1920x1080 give a usable area of 545x387
                        // and a factor of 0.2839, so w=545, h=307, t=4+(387-307)/2=44 and l=4.
                        l = Rahmenabstand + (Rect.Width - w) / 2;

                        // Kept for the cursor placement below, which must use the same origin as
                        // the frame.
                        Screen_Top = t;
                        Screen_Left = l;

                        if (RahmenPen == null) RahmenPen = new Pen(Color.Blue, 2);

                        // Rahmen einen Pixel um das Bild herum
                        e.Graphics.DrawRectangle(RahmenPen, l - 1, t - 1, w + 2, h + 2);
                        e.Graphics.DrawImage(PaintBitmap, l, t, w, h);

                        // Cursor über dem Screenbitmap anzeigen
                        if (PaintCursor != null)
                        {
                            // The cursor offset is scaled and added to the image origin;
                            // DrawIconUnstretched draws the icon at its own size, so w and h only
                            // bound the area.
                            w = Convert.ToInt32(PaintCursor.Width * Screen_Umrechnungsfaktor);
                            h = Convert.ToInt32(PaintCursor.Height * Screen_Umrechnungsfaktor);
                            t = Screen_Top + Convert.ToInt32(PaintCursorPosition.Y * Screen_Umrechnungsfaktor);
                            l = Screen_Left + Convert.ToInt32(PaintCursorPosition.X * Screen_Umrechnungsfaktor);
                            e.Graphics.DrawIconUnstretched(PaintCursor, new Rectangle(l, t, w, h));
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Umrechnungsfaktor berechnen
        /// </summary>
        private double GetUmrechnungsfaktor(int pbWidth, int pbHeight, int bmpWidth, int bmpHeight)
        {
            // Starts at 1, so images that already fit are drawn at their own size and never
            // enlarged.
            double UmrechnungsFaktor = 1;
            int maxWidth = pbWidth - Rahmenabstand * 2;  // Rahmenabstand auf beiden Seiten abziehen
            int maxHeight = pbHeight - Rahmenabstand * 2;  // Rahmenabstand auf beiden Seiten abziehen

            if (bmpWidth > maxWidth || bmpHeight > maxHeight)
            {
                // Example: panel 553x395 with a margin of 4 leaves 545x387; a 553x395 text bitmap
                // gives min(0.9855, 0.9797) = 0.9797, so it is drawn at about 542x387.
                UmrechnungsFaktor = Math.Min((double)maxWidth / bmpWidth, (double)maxHeight / bmpHeight);   // kleinerer Faktor, damit das Bild vollständig passt
            }
            return UmrechnungsFaktor;
        }
        #endregion

        #region Maus

        /// <summary>
        /// Icon ermitteln aus CursorIcons oder neu erstellen
        /// </summary>
        private Icon GetCursorIcon(int ind, byte[] Daten)
        {
            // An index inside the cache returns the cached icon and ignores Daten.
            if (ind >= 0 && CursorIcons.Count > 0 && CursorIcons.Count - 1 >= ind) return CursorIcons[ind];

            if (Daten != null)
            {
                try
                {
                    // A new icon is appended, so it is reachable later at index Count-1.
                    Icon Ic = GetIconFromByteArray(Daten);
                    CursorIcons.Add(Ic);
                }
                catch
                {
                    return null;
                }
            }

            // With an unknown index, the last cached icon is returned, or null if nothing is
            // cached yet.
            if (CursorIcons.Count > 0) return CursorIcons[CursorIcons.Count - 1];

            return null;
        }

        /// <summary>
        /// komprimierte Daten bis zur angegebenen Länge entpacken
        /// </summary>
        private static byte[] Entpacken(byte[] KomprimierteDaten, int Laenge)
        {
            using (MemoryStream ms = new MemoryStream(KomprimierteDaten))
            using (System.IO.Compression.DeflateStream dsCompress = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
            using (MemoryStream Ziel = new MemoryStream())
            {
                // Each Read asks for at most the bytes still missing; for Laenge 100000 that is
                // 81920 and then 18080.
                byte[] Puffer = new byte[81920];
                int Gelesen;
                while (Ziel.Length < Laenge && (Gelesen = dsCompress.Read(Puffer, 0, (int)Math.Min(Puffer.Length, Laenge - Ziel.Length))) > 0)
                    Ziel.Write(Puffer, 0, Gelesen);
                // Returns null when the stream ends before Laenge bytes; bytes beyond Laenge are
                // not read.
                return Ziel.Length == Laenge ? Ziel.ToArray() : null;
            }
        }

        /// <summary>
        /// gecodertes Bild wird wieder hergestellt
        /// </summary>
        private Icon GetIconFromByteArray(byte[] Daten)
        {
            try
            {
                // The bytes are copied into a stream and rewound, so the Icon constructor reads
                // from the start.
                MemoryStream ms = new MemoryStream();
                ms.Write(Daten, 0, Daten.Length);
                ms.Position = 0;
                Icon Ic = new Icon(ms);
                return Ic;
            }
            catch
            {
                // Invalid icon data gives null instead of an exception.
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Leitung2 - Arbeit gestartet.
        /// </summary>
        private void bwLeitung2_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Each pass reads one cursor packet: a string, then X, Y, the icon index, the unpacked
            // length and, when that length is positive, the compressed icon bytes.
            while (true)
            {
                // Set to null by the stop paths below; this ends the loop on the next pass.
                if (Leitung2 == null) break;

                try
                {
                    // Abbruch über CancelAsync
                    if ((sender as System.ComponentModel.BackgroundWorker).CancellationPending) break;

                    // Abbruch
                    if (clReadWrite.FernwartungWurdeBeendet)
                    {
                        // sagt die Schleife zu beenden
                        Leitung2 = null;
                        break;
                    }

                    // Ablauf-Variablen
                    int X = 0;
                    int Y = 0;
                    int Cur_Ind = 0;
                    Byte[] Cur_Daten = null;
                    Icon Ic = null;

                    // Paket empfangen
                    string Fehler = string.Empty;
                    // Blocks until a packet arrives or ReceiveStream reports an error in Fehler.
                    rw2.ReceiveStream(Leitung2, ref Fehler);
                    if (Fehler == string.Empty)
                    {
                        // Beendet wird gemeldet vom Client
                        string Antwort = rw2.ReadString();
                        // A packet that does not carry this stop text goes on with the cursor
                        // fields.
                        if (Antwort == "Verbindung beendet")
                        {
                            // Setting the shared flag also stops bwLeitung3 and makes
                            // PictureboxText ignore other texts.
                            clReadWrite.FernwartungWurdeBeendet = true;
                            Leitung2 = null;
                            // Invoke blocks this worker until the message has been shown and the
                            // form is closing.
                            VerbindungWurdeGestoppt("Verbindung wurde vom Client beendet.");
                            break;
                        }

                        // X für Cursor
                        X = rw2.ReadInt32();

                        // Y für Cursor
                        Y = rw2.ReadInt32();

                        // Cur_Ind für Cursor
                        Cur_Ind = rw2.ReadInt32();

                        // Länge der entpackten Daten
                        int Cur_Laenge = rw2.ReadInt32();
                        // A length of 0 means no new icon data, so the index selects a cached
                        // icon.
                        if (Cur_Laenge > 0)
                        {
                            Cur_Daten = rw2.ReadBytes();

                            // dekomprimieren
                            try
                            {
                                // Entpacken returns null when the data is shorter than Cur_Laenge;
                                // then no cursor is drawn for this packet.
                                Byte[] Daten = Entpacken(Cur_Daten, Cur_Laenge);

                                // Cursor holen
                                if (Daten != null)
                                    Ic = GetCursorIcon(Cur_Ind, Daten);
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            // Cursor holen
                            Ic = GetCursorIcon(Cur_Ind, null);
                        }

                        // With no icon the previous cursor stays on screen.
                        if (Ic != null)
                        {
                            // Cursor ausgeben
                            PictureboxBild(Ic, X, Y);
                        }
                    }
                    else
                        break;
                }
                catch
                {
                    // Any exception, for example from a closed stream, ends the loop.
                    break;
                }

                // Cursor darf nicht "überholen"
                System.Threading.Thread.Sleep(5);
            }

            // Abbruch über CancelAsync
            if ((sender as System.ComponentModel.BackgroundWorker).CancellationPending)
            {
                // Marks the result as cancelled when the loop ended through CancelAsync.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Arbeit beendet.
        /// </summary>
        private void bwLeitung2_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Leitung3 - Arbeit gestartet.
        /// </summary>
        private void bwLeitung3_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Format and size of the last frame; a change in any of them sets up the decoder
            // again.
            int MonitorWidth = 0;
            int MonitorHeight = 0;
            int MonitorBildformat = 0;

            while (true)
            {
                // die Schleife kann unterbrochen werden (siehe weiter unten)
                if (Leitung3 == null) break;

                try
                {
                    // Abbruch über CancelAsync
                    if ((sender as System.ComponentModel.BackgroundWorker).CancellationPending) break;

                    // Abbruch
                    if (clReadWrite.FernwartungWurdeBeendet)
                    {
                        // sagt die Schleife zu beenden
                        Leitung3 = null;
                        break;
                    }

                    // Ablauf-Variablen
                    int Bildformat = 0;
                    int Breite = 0;
                    int Hoehe = 0;
                    int DatenLaenge = 0;
                    byte[] KomprimierteDaten = null;

                    string Rueckgabe = string.Empty;

                    // Each packet holds the format, width, height, unpacked length and the
                    // compressed frame bytes; errors arrive in Rueckgabe.
                    rw3.ReceiveStream(Leitung3, ref Rueckgabe);

                    // Fehler vom Client überprüfen
                    if (Rueckgabe != string.Empty)
                    {
                        // Fehler vom Client
                        PictureboxText("Es ist ein Fehler aufgetreten:" + '\n' + Rueckgabe);
                        // Ending the loop completes the worker, and bwLeitung3_RunWorkerCompleted
                        // then releases the decoder.
                        break;
                    }

                    // Bildformat
                    Bildformat = rw3.ReadInt32();

                    // Auflösungsdaten holen
                    Breite = rw3.ReadInt32();
                    Hoehe = rw3.ReadInt32();

                    // Länge der entpackten Daten
                    DatenLaenge = rw3.ReadInt32();

                    // die komprimierten Bilddaten
                    KomprimierteDaten = rw3.ReadBytes();

                    // Monitor(Auflösung) ändert sich oder der Desktop wurde freigegeben
                    if (MonitorWidth != Breite || MonitorHeight != Hoehe || cc == null || MonitorBildformat != Bildformat)
                    {
                        // zuvor freigeben falls vorhanden
                        if (cc != null)
                            cc.ShowDesktopRelease();
                        else
                            cc = new clWin32Capture();

                        // Runs on the first frame and on each change of size or format, after the
                        // old setup has been released.
                        cc.ShowDesktopCreate(Bildformat, Breite, Hoehe);
                    }
                    // Stored after the setup, so the next frame with the same values reuses the
                    // decoder.
                    MonitorBildformat = Bildformat;
                    MonitorWidth = Breite;
                    MonitorHeight = Hoehe;

                    Bitmap Bmp = null;

                    // dekomprimieren
                    try
                    {
                        // The unpacked bytes are turned into a bitmap by cc.ShowDesktop; a
                        // too-short stream gives null and the frame is skipped.
                        byte[] Daten = Entpacken(KomprimierteDaten, DatenLaenge);

                        // Bild erstellen
                        if (Daten != null)
                            Bmp = cc.ShowDesktop(Daten);
                    }
                    catch
                    {
                    }

                    // A missing frame leaves the previous image on screen.
                    if (Bmp != null)
                    {
                        // Bild ausgeben
                        PictureboxBild(Bmp);
                    }
                }
                catch
                {
                    // Any exception, such as a closed stream, ends the loop.
                    break;
                }
            }

            // Abbruch über CancelAsync
            if ((sender as System.ComponentModel.BackgroundWorker).CancellationPending)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Arbeit beendet.
        /// </summary>
        private void bwLeitung3_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Runs after the frame loop has ended, so the decoder is no longer in use when it is
            // released.
            if (cc != null)
                cc.ShowDesktopRelease();
            cc = null;
        }
    }

    /// <summary>
    /// für die Anzeige der PrClient-Schnittstelle
    /// </summary>
    public partial class FormMain : Form
    {
        /// <summary>
        /// Container for components; the shown InitializeComponent adds none to it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Dispose-Methode
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Components are disposed only on an explicit Dispose, not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// Steuerelemente werden erstellt
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.panel1 = new System.Windows.Forms.Panel();
            this.button1 = new System.Windows.Forms.Button();
            this.tbTicket = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.panelContainer = new System.Windows.Forms.Panel();
            this.bwLeitung2 = new System.ComponentModel.BackgroundWorker();
            this.bwLeitung3 = new System.ComponentModel.BackgroundWorker();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.SkyBlue;
            this.panel1.Controls.Add(this.button1);
            this.panel1.Controls.Add(this.tbTicket);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Padding = new System.Windows.Forms.Padding(4);
            this.panel1.Size = new System.Drawing.Size(553, 35);
            this.panel1.TabIndex = 0;
            // 
            // button1
            // 
            this.button1.Dock = System.Windows.Forms.DockStyle.Left;
            this.button1.Enabled = false;
            this.button1.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button1.Location = new System.Drawing.Point(334, 4);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(214, 27);
            this.button1.TabIndex = 2;
            this.button1.Text = "Starten der Präsentation";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // tbTicket
            // 
            this.tbTicket.Dock = System.Windows.Forms.DockStyle.Left;
            this.tbTicket.Location = new System.Drawing.Point(205, 4);
            this.tbTicket.Name = "tbTicket";
            this.tbTicket.Size = new System.Drawing.Size(129, 26);
            this.tbTicket.TabIndex = 1;
            this.tbTicket.TextChanged += new System.EventHandler(this.tbTicket_TextChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Dock = System.Windows.Forms.DockStyle.Left;
            this.label1.Location = new System.Drawing.Point(4, 4);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(201, 20);
            this.label1.TabIndex = 0;
            this.label1.Text = "Geben Sie Ihr Ticket/Ip ein.";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // panelContainer
            // 
            this.panelContainer.BackColor = System.Drawing.Color.White;
            this.panelContainer.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelContainer.ForeColor = System.Drawing.Color.Black;
            this.panelContainer.Location = new System.Drawing.Point(0, 35);
            this.panelContainer.Name = "panelContainer";
            this.panelContainer.Size = new System.Drawing.Size(553, 395);
            this.panelContainer.TabIndex = 1;
            // 
            // bwLeitung2
            // 
            this.bwLeitung2.WorkerSupportsCancellation = true;
            this.bwLeitung2.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bwLeitung2_DoWork);
            this.bwLeitung2.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bwLeitung2_RunWorkerCompleted);
            // 
            // bwLeitung3
            // 
            this.bwLeitung3.WorkerSupportsCancellation = true;
            this.bwLeitung3.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bwLeitung3_DoWork);
            this.bwLeitung3.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bwLeitung3_RunWorkerCompleted);
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(553, 430);
            this.Controls.Add(this.panelContainer);
            this.Controls.Add(this.panel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Name = "FormMain";
            this.Text = "Präsentation";
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormMain_FormClosed);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FormMain_KeyDown);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.TextBox tbTicket;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel panelContainer;

        /// <summary>
        /// Both workers allow cancellation, which their loops check on every pass.
        /// </summary>
        private System.ComponentModel.BackgroundWorker bwLeitung2;
        private System.ComponentModel.BackgroundWorker bwLeitung3;

        /// <summary>
        /// BildanzeigePanel
        /// </summary>
        public class BildanzeigePanel : UserControl
        {
            /// <summary>
            /// Konstruktor
            /// </summary>
            public BildanzeigePanel()
            {
                this.SetStyle(ControlStyles.ResizeRedraw, true);                    // This control redraws when resized.
                this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);            //  Paint is drawn without erasing the background.
                this.SetStyle(ControlStyles.UserPaint, true);                       //  The control paints itself rather than the operating system doing so.
                this.SetStyle(ControlStyles.DoubleBuffer, true);                    //  Painting takes place on a buffer before being rendered to the Screen.Object;
                this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);    //  The control accepts TransparencyKey as its BackColor and tracks that color.
                this.SetStyle(ControlStyles.ContainerControl, true);                //  This control is a container control.
                // With Opaque set and OnPaintBackground empty, the Clear call in
                // panelBildanzeige_Paint is the only background fill.
                this.SetStyle(ControlStyles.Opaque, true);                          //  The control is drawn opaque within its bounds.
            }

            /// <summary>
            /// OnPaintBackground
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                // Do not paint background
            }
        }
    }

    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Runs the message loop until FormMain is closed.
            Application.Run(new FormMain());
        }
    }
}

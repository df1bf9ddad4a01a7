// Stand-in (stub) for two outside hosts that PrClient talks to: the presenter's program, which sends
// its screen (line 3) and its mouse cursor (line 2) over TCP, and the web database that maps a ticket
// to the presenter's address. It is not the real presenter: it shows image files as slides and moves
// an arrow across them. The wire format comes from the project's own clReadWrite.cs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using PrClient;

namespace PrServer
{
    /// <summary>
    /// Platzhalter für das Präsentationsprogramm und die Ticket-Datenbank
    /// </summary>
    static class Program
    {
        static int Port = 22456;
        static int DbPort = 0;
        static string Ticket = string.Empty;
        static int Bildformat = 24;
        static List<Bitmap> Folien = new List<Bitmap>();
        static byte[] CursorIcon;

        static volatile bool Ende = false;
        static int OffeneLeitungen2 = 0;
        static ManualResetEvent EndeGesendet = new ManualResetEvent(false);

        /// <summary>
        /// PrServer [--port N] [--db-port N --ticket T] [--bildformat 16|24|32] Folie1.png Folie2.png ...
        /// </summary>
        static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": Port = int.Parse(args[++i]); break;
                    case "--db-port": DbPort = int.Parse(args[++i]); break;
                    case "--ticket": Ticket = args[++i]; break;
                    case "--bildformat": Bildformat = int.Parse(args[++i]); break;
                    default: Folien.Add(new Bitmap(args[i])); break;
                }
            }
            CursorIcon = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pfeil.ico"));

            TcpListener Praesentation = new TcpListener(IPAddress.Loopback, Port);
            Praesentation.Start();
            StarteThread(() => { while (true) { TcpClient Client = Praesentation.AcceptTcpClient(); StarteThread(() => Verbindung(Client)); } });

            if (DbPort != 0)
            {
                TcpListener Datenbank = new TcpListener(IPAddress.Loopback, DbPort);
                Datenbank.Start();
                StarteThread(() => { while (true) DatenbankAnfrage(Datenbank.AcceptTcpClient()); });
            }

            Console.WriteLine("Präsentation auf Port " + Port + (DbPort != 0 ? ", Ticket " + Ticket + " in der Datenbank auf Port " + DbPort : "") + ". Enter beendet die Präsentation.");
            Console.ReadLine();

            // Leitung 2 meldet das Ende an den Betrachter
            Ende = true;
            if (OffeneLeitungen2 > 0)
                EndeGesendet.WaitOne(5000);
        }

        static void StarteThread(ThreadStart Arbeit)
        {
            new Thread(Arbeit) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Anmeldung einer Leitung: "OK" senden, dann kommt die Nummer der Leitung (2 oder 3)
        /// </summary>
        static void Verbindung(TcpClient Client)
        {
            NetworkStream ns = Client.GetStream();
            clReadWrite rw = new clReadWrite();
            string Fehler = string.Empty;

            rw.ClearStream();
            rw.WriteString("OK");
            rw.SendStream(ns, ref Fehler);
            if (Fehler == string.Empty)
                rw.ReceiveStream(ns, ref Fehler);
            if (Fehler == string.Empty)
            {
                int Leitung = rw.ReadInt32();
                if (Leitung == 2)
                    Leitung2(rw, ns);
                else if (Leitung == 3)
                    Leitung3(rw, ns);
            }
            Client.Close();
        }

        /// <summary>
        /// Leitung 2: der Cursor wandert über die Folie; das Icon geht nur beim ersten Mal mit
        /// </summary>
        static void Leitung2(clReadWrite rw, NetworkStream ns)
        {
            Interlocked.Increment(ref OffeneLeitungen2);
            string Fehler = string.Empty;
            for (int Schritt = 0; Fehler == string.Empty; Schritt++)
            {
                rw.ClearStream();
                if (Ende)
                {
                    rw.WriteString("Verbindung beendet");
                    rw.SendStream(ns, ref Fehler);
                    EndeGesendet.Set();
                    break;
                }
                rw.WriteString("Cursor");
                rw.WriteInt32(Schritt * 7 % Folien[0].Width);
                rw.WriteInt32(Schritt * 5 % Folien[0].Height);
                rw.WriteInt32(0);
                if (Schritt == 0)
                {
                    rw.WriteInt32(CursorIcon.Length);
                    rw.WriteBytes(Packen(CursorIcon));
                }
                else
                    rw.WriteInt32(0);
                rw.SendStream(ns, ref Fehler);
                Thread.Sleep(100);
            }
            Interlocked.Decrement(ref OffeneLeitungen2);
        }

        /// <summary>
        /// Leitung 3: die Folien im Wechsel als gepackte DIB
        /// </summary>
        static void Leitung3(clReadWrite rw, NetworkStream ns)
        {
            string Fehler = string.Empty;
            for (int Nummer = 0; Fehler == string.Empty; Nummer++)
            {
                Bitmap Folie = Folien[Nummer % Folien.Count];
                byte[] Daten = DibDaten(Folie);
                rw.ClearStream();
                rw.WriteInt32(Bildformat);
                rw.WriteInt32(Folie.Width);
                rw.WriteInt32(Folie.Height);
                rw.WriteInt32(Daten.Length);
                rw.WriteBytes(Packen(Daten));
                rw.SendStream(ns, ref Fehler);
                Thread.Sleep(1500);
            }
        }

        /// <summary>
        /// Bildpunkte als DIB mit BI_RGB: Zeilen von unten nach oben, jede auf 4 Bytes aufgefüllt
        /// </summary>
        static byte[] DibDaten(Bitmap Folie)
        {
            int Breite = Folie.Width;
            int Hoehe = Folie.Height;
            int Zeilenlaenge = ((Breite * Bildformat + 31) / 32) * 4;
            int[] Pixel = new int[Breite * Hoehe];
            BitmapData BmpDaten = Folie.LockBits(new Rectangle(0, 0, Breite, Hoehe), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(BmpDaten.Scan0, Pixel, 0, Pixel.Length);
            Folie.UnlockBits(BmpDaten);

            byte[] Daten = new byte[Zeilenlaenge * Hoehe];
            for (int y = 0; y < Hoehe; y++)
            {
                for (int x = 0; x < Breite; x++)
                {
                    int Farbe = Pixel[y * Breite + x];
                    int i = (Hoehe - 1 - y) * Zeilenlaenge + x * (Bildformat / 8);
                    if (Bildformat == 16)
                        Farbe = ((Farbe >> 9) & 0x7C00) | ((Farbe >> 6) & 0x3E0) | ((Farbe >> 3) & 0x1F);
                    else
                        Daten[i + 2] = (byte)(Farbe >> 16);
                    Daten[i] = (byte)Farbe;
                    Daten[i + 1] = (byte)(Farbe >> 8);
                }
            }
            return Daten;
        }

        static byte[] Packen(byte[] Daten)
        {
            MemoryStream ms = new MemoryStream();
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress))
                ds.Write(Daten, 0, Daten.Length);
            return ms.ToArray();
        }

        /// <summary>
        /// Ticket-Datenbank: GET http://...?TODO=GetFwIpPort&amp;TI=(Ticket als Hex) über den Proxy,
        /// Antwort hex-codiert "ip;port" oder "Error ..."
        /// </summary>
        static void DatenbankAnfrage(TcpClient Client)
        {
            using (Client)
            {
                NetworkStream ns = Client.GetStream();
                StreamReader sr = new StreamReader(ns, Encoding.ASCII);
                string Anfrage = sr.ReadLine() ?? string.Empty;
                while (!string.IsNullOrEmpty(sr.ReadLine())) { }

                string Todo = Regex.Match(Anfrage, @"[?&]TODO=([^&\s]*)").Groups[1].Value;
                string Tic = clKonvertieren.HexStringToString(Regex.Match(Anfrage, @"[?&]TI=([^&\s]*)").Groups[1].Value);
                string Antwort;
                if (Todo != "GetFwIpPort")
                    Antwort = "Error: unbekannte Anfrage " + Todo + ".";
                else if (Tic == string.Empty || Tic != Ticket)
                    Antwort = "Error: das Ticket " + Tic + " ist nicht vergeben.";
                else
                    Antwort = "127.0.0.1;" + Port;

                byte[] Inhalt = Encoding.ASCII.GetBytes(clKonvertieren.StringToHexString(Antwort));
                byte[] Kopf = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/plain\r\nContent-Length: " + Inhalt.Length + "\r\nConnection: close\r\n\r\n");
                ns.Write(Kopf, 0, Kopf.Length);
                ns.Write(Inhalt, 0, Inhalt.Length);
            }
        }
    }
}

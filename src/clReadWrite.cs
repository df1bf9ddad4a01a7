/*
 * Frames messages over a NetworkStream with 4-byte length prefixes in the machine's byte order,
 * followed by a handshake after each frame. To send, ClearStream starts a buffer, WriteInt32,
 * WriteString and WriteBytes append fields, and SendStream patches in the total length and writes
 * the frame. SendStream resends while the peer answers "NEU" and stops on "OK". To receive,
 * ReceiveStream reads one frame into a buffer and answers "OK", or asks again with "NEU";
 * ReadInt32, ReadString and ReadBytes then take fields back in the order they were written. Errors
 * come back through ref Fehler strings and the ProtokollText event.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PrClient
{
  public class clReadWrite
  {
    /// <summary>
    /// Static flag shared by all instances; when set, every pending socket read returns null at its
    /// next check.
    /// </summary>
    public static bool FernwartungWurdeBeendet = false;
    public static bool Protokoll = false;
    /// <summary>
    /// Holds the last received frame body for the Read methods and is replaced on each
    /// ReceiveStream call.
    /// </summary>
    private MemoryStream LeseStream = null;
    /// <summary>
    /// Outgoing frame under construction; ClearStream must run before any Write method or
    /// SendStream.
    /// </summary>
    private MemoryStream SendeStream = null;

    public delegate void ProtokollEventHandler(object sender, string Text);
    public event ProtokollEventHandler ProtokollText;

    /// <summary>
    /// The total length read first counts its own 4 bytes, so length − 4 more bytes are read. A
    /// length below 4 gives a negative count that ReadBytes rejects, and the peer is then sent
    /// "NEU".
    /// </summary>
    public void ReceiveStream(NetworkStream ns, ref string Fehler)
    {
      do
      {
        if (LeseStream != null)
          LeseStream.Dispose();
        LeseStream = new MemoryStream();

        byte[] getStartBytes = this.ReadBytes(ns, 4);
        if (getStartBytes == null)
        {
          Fehler = "Es konnte nicht vom NetworkStream gelesen werden.";
          ProtokollText?.Invoke(this, "Read, Fehler:\n" + Fehler);
          return;
        }
        if (getStartBytes.Length < 4)
        {
          Fehler = "Es konnten nicht genug Daten vom NetworkStream gelesen werden.";
          ProtokollText?.Invoke(this, "Read, Fehler:\n" + Fehler);
          return;
        }

        int length = BitConverter.ToInt32(getStartBytes, 0);
        bool ok = true;
        getStartBytes = this.ReadBytes(ns, length - 4);
        if (getStartBytes == null)
        {
          Fehler = "Es konnte nicht vom NetworkStream gelesen werden.";
          ProtokollText?.Invoke(this, "ReadBytes, Fehler:\n" + Fehler);
          ok = false;
        }
        else if (getStartBytes.Length < length - 4)
        {
          Fehler = "Es konnten nicht genug Daten vom NetworkStream gelesen werden.";
          ProtokollText?.Invoke(this, "ReadBytes, Fehler:\n" + Fehler);
          ok = false;
        }
        if (ok == true)
        {
          LeseStream.Write(getStartBytes, 0, getStartBytes.Length);
          LeseStream.Position = 0;
          // Acknowledges the frame. A failed acknowledgement is logged, but the frame stays
          // available in LeseStream.
          this.SendString(ns, "OK", ref Fehler);
          if (Fehler != string.Empty)
          {
            ProtokollText?.Invoke(this, "ReadBytes, Bestätigung, Fehler:\n" + Fehler);
          }
          else
            Fehler = string.Empty;
          return;
        }
        // Asks the peer to resend and tries again; the loop ends only when sending "NEU" itself
        // fails.
        this.SendString(ns, "NEU", ref Fehler);

      } while (Fehler == string.Empty);
      ProtokollText?.Invoke(this, "ReadBytes, Neue Anforderung, Fehler:\n" + Fehler);
    }
    /// <summary>
    /// Reads a reply sent by SendString: a 4-byte length, then that many UTF-8 bytes. A zero length
    /// is treated as a read error.
    /// </summary>
    private string ReceiveString(NetworkStream ns, ref string Fehler)
    {
      Fehler = string.Empty;
      try
      {
        byte[] getStartBytes = ReadBytes(ns, 4);
        if (getStartBytes == null)
        {
          Fehler = "Es konnte nicht vom NetworkStream gelesen werden.";
          ProtokollText?.Invoke(this, "ReceiveString, Fehler:\n" + Fehler);
          return string.Empty;
        }
        int iRequestSize = BitConverter.ToInt32(getStartBytes, 0);
        if (iRequestSize == 0)
        {
          Fehler = "Es konnte nicht vom NetworkStream gelesen werden.";
          ProtokollText?.Invoke(this, "ReceiveString, Fehler:\n" + Fehler);
          return string.Empty;
        }

        getStartBytes = ReadBytes(ns, iRequestSize);
        if (getStartBytes == null)
        {
          Fehler = "Es konnte nicht vom NetworkStream gelesen werden.";
          ProtokollText?.Invoke(this, "ReceiveString, Fehler:\n" + Fehler);
          return string.Empty;
        }
        return System.Text.Encoding.UTF8.GetString(getStartBytes, 0, getStartBytes.Length);
      }
      catch (Exception exp)
      {
        Fehler = exp.Message;
        ProtokollText?.Invoke(this, "ReceiveString, Fehler:\n" + Fehler);
      }
      return string.Empty;
    }
    /// <summary>
    /// Returns exactly Anzahl bytes, or null if the stop flag is set, the peer closes, the count is
    /// negative or reading throws. Anzahl 0 returns an empty array.
    /// </summary>
    private byte[] ReadBytes(NetworkStream ns, int Anzahl)
    {
      byte[] readArray;
      int bufferSize = Anzahl, bytesSize = 0;

      if (Anzahl < 0)
      {
        ProtokollText?.Invoke(this, "ReadBytes, Fehler:\nUngültige Länge: " + Anzahl.ToString());
        return null;
      }
      MemoryStream buffer = new MemoryStream();

      if (clReadWrite.FernwartungWurdeBeendet == true)
      {
        ProtokollText?.Invoke(this, "Die Verbindung wurde beendet.");
        return null;
      }
      try
      {
        while (true)
        {
          if (clReadWrite.FernwartungWurdeBeendet == true)
          {
            ProtokollText?.Invoke(this, "Die Verbindung wurde beendet.");
            return null;
          }
          if (ns.CanRead == true)
          {
            // Read wartet auf Daten und liefert 0, wenn die Gegenseite die Verbindung geschlossen hat
            if (bytesSize < Anzahl)
            {
              int numberOfBytesRead = 0;
              do
              {
                // bufferSize is the number of bytes still missing, so chunks are capped at 1024
                // and the last one never reads past the frame: 2500 bytes arrive as 1024, 1024 and
                // 452.
                if (bufferSize < 1024)
                  readArray = new byte[bufferSize];
                else
                  readArray = new byte[1024];

                numberOfBytesRead = ns.Read(readArray, 0, readArray.Length);
                if (numberOfBytesRead == 0)
                {
                  ProtokollText?.Invoke(this, "ReadBytes, Fehler:\nDie Verbindung wurde von der Gegenseite geschlossen.");
                  return null;
                }
                if (numberOfBytesRead > 0)
                  buffer.Write(readArray, 0, numberOfBytesRead);
                bufferSize -= numberOfBytesRead;
                bytesSize += numberOfBytesRead;
              } while ((bytesSize < Anzahl) && ns.DataAvailable == true);
            }
          }
          if (bytesSize >= Anzahl)
            break;
          // When no more data is available yet, waits briefly and checks the stop flag again
          // before the next read.
          Thread.Sleep(50);
        }
      }
      catch (Exception exp)
      {
        ProtokollText?.Invoke(this, "ReadBytes, Fehler:\n" + exp.Message);
        return null;
      }
      return buffer.ToArray();
    }

    /// <summary>
    /// Takes the next length-prefixed field from LeseStream and decodes it as UTF-8. A field
    /// written from an empty string comes back as null from ReadBytes, so this returns empty and
    /// also raises the event.
    /// </summary>
    public string ReadString()
    {
      string wert = string.Empty;

      byte[] bytes = this.ReadBytes();
      if (bytes == null)
      {
        ProtokollText?.Invoke(this, "ReadString, Fehler:\nEs konnte nicht vom NetworkStream gelesen werden.");
        return string.Empty;
      }
      wert = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);

      return wert;
    }
    public int ReadInt32()
    {
      int ret = 0;

      byte[] bytes = new byte[4];
      this.LeseStream.Read(bytes, 0, 4);
      if (bytes == null)
      {
        ProtokollText?.Invoke(this, "ReadInt32, Fehler:\nEs konnte nicht vom NetworkStream gelesen werden.");
        return 0;
      }
      if (bytes.Length < 4)
      {
        ProtokollText?.Invoke(this, "ReadInt32, Fehler:\nEs konnten nicht genug Daten vom NetworkStream gelesen werden.");
        return 0;
      }

      ret = BitConverter.ToInt32(bytes, 0);

      return ret;
    }
    /// <summary>
    /// A declared size of 0 gives null. A size that is negative or larger than what remains in
    /// LeseStream is rejected before allocating.
    /// </summary>
    public byte[] ReadBytes()
    {
      int iSize;

      iSize = ReadInt32();
      if (iSize == 0)
        return null;
      if (iSize < 0 || iSize > this.LeseStream.Length - this.LeseStream.Position)
      {
        ProtokollText?.Invoke(this, "ReadBytes, Fehler:\nEs konnten nicht genug Daten vom NetworkStream gelesen werden.");
        return null;
      }

      byte[] bytes = new byte[iSize];
      this.LeseStream.Read(bytes, 0, iSize);
      if (bytes == null)
      {
        ProtokollText?.Invoke(this, "ReadBytes, Fehler:\nEs konnte nicht vom NetworkStream gelesen werden.");
        return null;
      }
      if (bytes.Length < iSize)
      {
        ProtokollText?.Invoke(this, "ReadBytes, Fehler:\nEs konnten nicht genug Daten vom NetworkStream gelesen werden.");
        return null;
      }

      return bytes;
    }

    /// <summary>
    /// Writes a 4-byte placeholder that SendStream later overwrites with the frame length.
    /// </summary>
    public void ClearStream()
    {
      if (SendeStream != null)
        SendeStream.Dispose();
      SendeStream = new MemoryStream();
      SendeStream.Write(BitConverter.GetBytes(0), 0, 4);
    }
    public void SendStream(NetworkStream ns, ref string Fehler)
    {
      SendeStream.Position = 0;
      // The length includes the placeholder: after ClearStream and WriteString("AB") the buffer
      // holds 4 + 4 + 2 = 10 bytes, so 10 is written at the start.
      SendeStream.Write(BitConverter.GetBytes(Convert.ToInt32(SendeStream.Length)), 0, 4);

      Fehler = string.Empty;
      do
      {
        try
        {
          SendeStream.Position = 0;
          ns.Write(SendeStream.ToArray(), 0, Convert.ToInt32(SendeStream.Length));

          string ret = ReceiveString(ns, ref Fehler);
          if (Fehler == string.Empty)
          {
            // "OK" ends the loop, "NEU" loops to send the same frame again, and anything else is
            // an error.
            if (ret == "OK")
              break;
            else if (ret == "NEU")
            {
            }
            else
            {
              Fehler = "Es kam die Falsche Antwort.\n" + ret;
              ProtokollText?.Invoke(this, "WriteBytes, Fehler:\n" + Fehler);
              break;
            }
          }
          else
            break;
        }
        catch (Exception exp)
        {
          Fehler = "Es konnte nicht auf den NetworkStream geschrieben werden.\n" + exp.Message;
          ProtokollText?.Invoke(this, "WriteBytes, Fehler:\n" + exp.Message);
          break;
        }
      } while (true);
    }
    /// <summary>
    /// Sends the length of the UTF-8 bytes followed by the bytes, the format ReceiveString expects:
    /// "OK" goes out as length 2, then two bytes.
    /// </summary>
    private void SendString(NetworkStream ns, string Text, ref string Fehler)
    {
      Fehler = string.Empty;
      try
      {
        byte[] daten = System.Text.Encoding.UTF8.GetBytes(Text);
        ns.Write(BitConverter.GetBytes(daten.Length), 0, 4);
        ns.Write(daten, 0, daten.Length);
      }
      catch (Exception exp)
      {
        Fehler = "Es konnte nicht auf den NetworkStream geschrieben werden.\n" + exp.Message;
        ProtokollText?.Invoke(this, "ReadBytes, Fehler:\n" + exp.Message);
      }
    }

    /// <summary>
    /// Appends a length prefix and the UTF-8 bytes, matching ReadString on the receiving side.
    /// </summary>
    public void WriteString(string Daten)
    {
      try
      {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Daten);
        WriteInt32(bytes.Length);
        SendeStream.Write(bytes, 0, bytes.Length);
      }
      catch (Exception exp)
      {
        ProtokollText?.Invoke(this, "WriteString, Fehler:\n" + exp.Message);
      }
    }
    public void WriteInt32(int Daten)
    {
      try { SendeStream.Write(BitConverter.GetBytes(Daten), 0, 4); }
      catch (Exception exp)
      {
        ProtokollText?.Invoke(this, "ReadInt32, Fehler:\n" + exp.Message);
      }
    }
    /// <summary>
    /// Appends the array length, then the bytes. A null array throws inside the try and is reported
    /// only through the event.
    /// </summary>
    public void WriteBytes(byte[] Daten)
    {
      try
      {
        WriteInt32(Daten.Length);
        SendeStream.Write(Daten, 0, Daten.Length);
      }
      catch (Exception exp)
      {
        ProtokollText?.Invoke(this, "ReadBytes, Fehler:\n" + exp.Message);
      }
    }
  }
}

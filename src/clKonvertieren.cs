/*
 * Converts between values and text: null-safe conversions of database-style objects, digit
 * extraction, two character-shifting decoders selected by a prefix, and base conversion. ToBase
 * and FromBase turn numbers into and out of digit strings, using letters for digits above 9.
 * StringToHexString and HexStringToString build on them to encode each character as its base-16
 * code and back.
 */
using System;
using System.Text;

namespace PrClient
{
  public class clKonvertieren
  {
    /// <summary>
    /// null and DBNull.Value give the default result, and so does a failed conversion, so these
    /// three methods do not throw.
    /// </summary>
    public static string ToString(object o)
    {
      string ret = string.Empty;
      if (o == null)
        return ret;
      if (o == DBNull.Value)
        return ret;
      try { ret = Convert.ToString(o); }
      catch { ret = string.Empty; }
      return ret;
    }
    public static int ToInt32(object o)
    {
      int ret = 0;
      if (o == null)
        return ret;
      if (o == DBNull.Value)
        return ret;
      try { ret = Convert.ToInt32(o); }
      catch { ret = 0; }
      return ret;
    }
    public static DateTime ToDateTime(object o)
    {
      DateTime ret = DateTime.MinValue;
      if (o == null)
        return ret;
      if (o == DBNull.Value)
        return ret;
      try { ret = Convert.ToDateTime(o); }
      catch { ret = DateTime.MinValue; }
      return ret;
    }
    /// <summary>
    /// Keeps only '0' to '9' and parses the result: "12a3" gives 123, "-5" gives 5, and a digit run
    /// too large for int gives 0.
    /// </summary>
    public static int StringToInt32(string Text)
    {
      int ret = 0;
      string txt = string.Empty;
      if (Text == string.Empty)
        return ret;
      for (int i = 0; i < Text.Length; i++)
      {
        switch (Text[i])
        {
          case '0':
          case '1':
          case '2':
          case '3':
          case '4':
          case '5':
          case '6':
          case '7':
          case '8':
          case '9':
            txt += Text[i].ToString();
            break;
        }
      }
      if (txt == string.Empty)
        return ret;
      try { if (int.TryParse(txt, out ret) == false) ret = 0; }
      catch { ret = 0; }
      return ret;
    }
    /// <summary>
    /// The first two characters pick the scheme; any prefix other than "01" or "02" yields an empty
    /// string.
    /// </summary>
    public static string TextEntschluesseln(string Text)
    {
      if (Text == string.Empty)
        return string.Empty;
      string wert = string.Empty;
      string cod1 = Text.Substring(0, 2);
      switch (cod1)
      {
        case "01":
          // The starting table index comes from the text length, divided by 6 until it is at most
          // 6: length 20 gives 20/6 = 3.
          int count1 = Text.Length;
          while (count1 > 6)
            count1 = count1 / 6;
          int[] faktoren = { 3, 7, 9, 13, 17, 5, 11 };
          char[] chars1 = Text.ToCharArray();
          for (int i = 2; i < chars1.Length; i++)
          {
            // Each character after the prefix is shifted down by the current table entry, and the
            // index wraps to 0 after the last of the seven entries.
            char ch3 = (char)(chars1[i] - faktoren[count1]);
            wert += ch3.ToString();
            count1++;
            if (count1 > faktoren.Length - 1)
              count1 = 0;
          }
          break;
        case "02":
          int[] faktoren2 = { 33, 12, 7, 117, 202, 5, 94, 32, 77, 39, 217, 153 };
          char[] chars = Text.ToCharArray();
          // The text after the prefix is Base64. Its decoded bytes are XORed with the twelve-entry
          // table, starting at the byte count divided by 7 until it is at most 7, and each result
          // byte becomes one character.
          char[] chars2 = new char[chars.Length - 2];
          for (int i = 2; i < chars.Length; i++)
            chars2[i - 2] = chars[i];
          byte[] bytes1 = Convert.FromBase64CharArray(chars2, 0, chars2.Length);
          int count2 = bytes1.Length;
          while (count2 > 7)
            count2 = count2 / 7;
          byte[] bytes2 = new byte[bytes1.Length];
          for (int i = 0; i < bytes1.Length; i++)
          {
            bytes2[i] = Convert.ToByte(bytes1[i] ^ faktoren2[count2]);
            count2++;
            if (count2 > faktoren2.Length - 1)
              count2 = 0;
          }
          foreach (byte chtmp in bytes2)
          {
            char ch2 = Convert.ToChar(chtmp);
            wert += ch2.ToString();
          }
          break;
      }
      return wert;
    }

    /// <summary>
    /// Builds digits from the least significant upward by repeated division: 52 in base 16 gives
    /// remainder 4, then 3, so "34". A value of 0 still produces "0" because the loop runs once.
    /// </summary>
    public static string ToBase(long Wert, int Basis)
    {
      /// Error : ToString(Wert, 36) is out of range in Base. 
      /// In unserem Falle natural number + english-alphabet (36 characters, case based smallcaps/majorcaps), 
      /// see http://msdn.microsoft.com/en-us/library/xwth0h0d.aspx at Remarks. 
      double newNumber = Convert.ToDouble(Wert);
      double basis = Convert.ToDouble(Basis);
      string ret = string.Empty;
      double quotient, wholePart, fraction;
      int digit;
      string digitText;

      do
      {
        quotient = newNumber / basis;
        wholePart = Math.Floor(quotient);
        fraction = quotient - wholePart;
        digit = Convert.ToInt32(Math.Round(fraction * basis, 0));
        // Digits above 9 map to capital letters: 10 becomes 'A' (64 + 10 − 9 = 65).
        if (digit > 9)
          digitText = Convert.ToChar(64 + digit - 9).ToString();
        else
          digitText = digit.ToString();
        if (ret == string.Empty)
          ret = digitText;
        else
          ret = ret.Insert(0, digitText);

        newNumber = wholePart;

      } while (newNumber != 0);

      return ret;
    }
    public static long FromBase(string Wert, int Basis)
    {
      if (Wert == string.Empty)
        return 0;
      long big = 0;
      int num = 0;
      // Mirrors ToBase's digit mapping, so 'A' gives 65 − 64 + 9 = 10. Each further digit
      // multiplies the total by Basis before adding.
      if (Char.IsNumber(Wert[0]))
        num = Convert.ToInt32(Wert[0].ToString());
      else
        num = Wert[0] - 64 + 9;
      if (Wert.Length == 1)
        return num;
      big = num;
      for (int i = 1; i < Wert.Length; i++)
      {
        big = Basis * big;
        if (Char.IsNumber(Wert[i]))
          num = Convert.ToInt32(Wert[i].ToString());
        else
          num = Wert[i] - 64 + 9;
        big += num;
      }

      return big;
    }
    public static string StringToHexString(string Wert)
    {
      if (Wert == string.Empty)
        return string.Empty;

      StringBuilder sb = new StringBuilder();
      foreach (char ch in Wert)
        sb.Append(clKonvertieren.ToBase(ch, 16));
      return sb.ToString();
    }
    /// <summary>
    /// Reads the input two characters at a time, each pair being one character code. Any conversion
    /// error stops decoding and keeps the characters already decoded.
    /// </summary>
    public static string HexStringToString(string Wert)
    {
      if (Wert == string.Empty)
        return string.Empty;

      StringBuilder sb = new StringBuilder();
      try
      {
        for (int i = 0; i < Wert.Length; i += 2)
        {
          long big = clKonvertieren.FromBase(Wert.Substring(i, 2), 16);
          sb.Append(Convert.ToChar(big));
        }
      }
      catch { }
      return sb.ToString();
    }

  }
}

/*
 * Looks up an IP address and port for a ticket number with an HTTP GET to a lookup service. The
 * request value is hex-encoded and the reply is hex-decoded. DatenLesen builds the query and
 * parses the reply, and WebRequestSenden performs the request and returns only the first line.
 * Both report failure through the ref Fehler string, which callers must check before using any
 * results.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace PrClient
{
    public class ClassDb
    {
        /// <summary>
        /// Returns true only when the decoded reply has exactly two ';'-separated parts. The ref
        /// values are reset first, so a failed call leaves an empty IP and port 0.
        /// </summary>
        public static bool DatenLesen(int Ticket, ref string Ip, ref int Port, ref string Fehler)
        {
            Ip = string.Empty;
            Port = 0;
            Fehler = string.Empty;

            // Ticket 42 becomes "42", then each character's code is written in base 16: '4' is 52
            // → "34" and '2' is 50 → "32", giving "3432".
            string tic = clKonvertieren.StringToHexString(Ticket.ToString());
            string url = "http://dbconnect.remote.example" +
                                   "?TODO=GetFwIpPort" +
                                   "&TI=" + tic;
            string wert = clKonvertieren.HexStringToString(WebRequestSenden(url, ref Fehler));
            if (Fehler != string.Empty)
                return false;
            if (wert.StartsWith("Error"))
            {
                Fehler = wert;
                return false;
            }
            string[] split = wert.Split(';');
            if (split.Length == 2)
            {
                Ip = split[0];
                // StringToInt32 keeps only the digits, so stray characters around the port are
                // dropped rather than causing a failure.
                Port = clKonvertieren.StringToInt32(split[1]);
                return true;
            }
            Fehler = "Error beim Aufbereiten von Ip/Port.";
            return false;
        }

        public static string WebRequestSenden(string Wert, ref string Fehler)
        {
            HttpWebRequest httpWebRequest = null;
            Stream objResponseStream = null;
            HttpWebResponse httpResponse = null;
            string ret = string.Empty;

            try
            {
                httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(Wert);
                httpWebRequest.Proxy = WebRequest.DefaultWebProxy;
                httpWebRequest.Method = "GET";
                httpWebRequest.KeepAlive = false;
                IWebProxy proxy = httpWebRequest.Proxy;
                if (proxy != null)
                {
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                    httpWebRequest.Proxy = proxy;
                }

                httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                objResponseStream = httpResponse.GetResponseStream();
                StreamReader sr = new StreamReader(objResponseStream, System.Text.Encoding.UTF8);
                // The whole body is read, but only the text before the first newline character is
                // returned; splitting on each character of Environment.NewLine handles both CR and
                // LF.
                ret = sr.ReadToEnd().Split(Environment.NewLine.ToCharArray())[0];
            }
            catch (Exception exp)
            {
                // On any failure the method returns an empty string with the message in Fehler and
                // does not throw.
                Fehler = exp.Message;
            }
            finally
            {
                if (httpResponse != null)
                    httpResponse.Close();
                if (objResponseStream != null)
                    objResponseStream.Close();
            }

            return ret;
        }
    }
}

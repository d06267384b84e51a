using System;
using System.Net;
using System.IO;
using SolviDor.Logging;


namespace SolviDor.Certificate.CrlOverHttp
{
	/// <summary>
	/// Klasse enthält Methoden, um eine Sperrliste über HTTP herunterzuladen. 
	/// </summary>
	public class CrlOverHttp
    {
        private readonly string m_httpurl;
        private String m_sessionid;

        public byte[] CrlData { get; protected set; }
		/// <summary>
		/// Konstruktor
		/// </summary>
		/// <param name="url">URL der Sperrliste. </param>
		public CrlOverHttp(string url, string sessionid = null) {
            m_sessionid = sessionid;
			m_httpurl = url;
            CrlData = null;
		}


        /// <summary>
        /// Lädt die im Konstruktor übergebene Sperrliste von einem HTTP Server herunter.
        /// </summary>
        public bool LoadCrlFromServer()
        {  
            // Request Erstellen
            try {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(m_httpurl);
                httpWebRequest.Method = "GET";
                // Timeout limits the wait in GetResponse. ReadWriteTimeout limits each read from
                // the response stream.
                httpWebRequest.Timeout = 30000; // maximal 30 sekunden auf empfang/senden warten
                httpWebRequest.ReadWriteTimeout = 60000; // maximal 60 sekunden auf lesen/schreiben warten
                // Response vom Server Holen
                WebResponse response = httpWebRequest.GetResponse();
                Stream responseStream = response.GetResponseStream();
                // Response Datenstream Einlesen
                CrlData = this.ReadAllDataFromStream(responseStream);
                // Server verbindung wieder trennen
                responseStream.Close();
            }
            catch (Exception e) {
                // A bad URL, a timeout or an HTTP error status all end here. CrlData is not
                // cleared, so it keeps anything stored by an earlier call.
                MetaLogging.Instance().LogError(m_sessionid, "exception in LoadCrlFormServer: " + e.Message);
                return false;
            }

            // A read error inside ReadAllDataFromStream is logged there and turns into null rather
            // than an exception, so it also ends as false. An empty body gives a zero-length array
            // and still returns true.
            if (CrlData == null)
                return false;

            return true;
        }


        #region -- helper Functions --

        /// <summary>
        /// Liest alle Daten aus einem Stream in ein Byte-Array
        /// </summary>
        /// <param name="instream">Der Stream, aus dem gelesen werden soll</param>
        /// <returns>Byte-Array mit allen Daten</returns>
        private byte[] ReadAllDataFromStream(Stream instream)
		{
            // Stays null if reading throws, which the caller treats as failure.
            byte[] result = null;
            try {
                // Speicherpuffer für Stream erstellen
                byte[] buffer = new byte[4096*4];
                //Speicherstream erstellen
                using (MemoryStream tempstream = new MemoryStream())
                {
                    // Stream lesen
                    int read = instream.Read(buffer, 0, buffer.Length);
                    // Read returns 0 only at end of stream. Shorter reads are normal, so only the
                    // first read bytes of the buffer are copied.
                    while (read > 0)
                    {
                        tempstream.Write(buffer, 0, read);
                        read = instream.Read(buffer, 0, buffer.Length);
                    }

                    // In Byte Array umwandeln
                    result = tempstream.ToArray();
                }
            }
            catch(Exception e) {
                MetaLogging.Instance().LogError(m_sessionid, "exception in read from stream: " + e.Message);
            }
			return result;
		}
       #endregion
    }
}

/*
 * Provides an anonymous LDAP v3 connection without SSL for fetching certificates and revocation
 * lists. Connect has to run first, because the search methods return null while no connection
 * object exists. GetCert and GetCrl each build a filter and an attribute list, send the query
 * through SearchLdap, then scan the attributes of the returned entries for a matching name and
 * take its first value as bytes. The static SplitUrl helpers break an ldap URI into server, path
 * and query, parsing by hand when Uri rejects the input. Errors are logged via MetaLogging and
 * reported as false or null instead of being thrown.
 */
using System;
using System.Collections;
using System.Text;
using System.DirectoryServices.Protocols;
using System.Runtime.InteropServices;
using SolviDor.Logging;


namespace SolviDor.Certificate.LDAP {
    public class Ldap {

        private String ldapserver;
        /// <summary>
        /// Connect assigns this before Bind, so it stays set even if Bind fails; only a successful
        /// Disconnect sets it back to null, which is the state the search methods check.
        /// </summary>
        private LdapConnection conn;
        private String m_sessionid;
        public Ldap(String sessionid = null)
        {
            m_sessionid = sessionid;
            conn = null;
        }

        public bool Connect(String server) {
            // Uses a default timeout of 30 seconds.
            return Connect(server, 30);
        }

        public bool Connect(String server, Int32 timeout_sec) {
            ldapserver = server;
            try {
                conn = new LdapConnection(ldapserver);
                conn.AuthType = AuthType.Anonymous;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) // OpenLDAP has no auto reconnect option
                    conn.SessionOptions.AutoReconnect = true;
                conn.SessionOptions.ProtocolVersion = 3;
                conn.SessionOptions.SecureSocketLayer = false;
                // The timeout is given in whole seconds, e.g. 30 becomes a TimeSpan of 00:00:30.
                conn.Timeout = new TimeSpan(0, 0, timeout_sec);
                // Anonymous bind; any exception from here or from the option setters above is
                // logged and turns into false.
                conn.Bind();
            }
            catch (Exception e)  {
                MetaLogging.Instance().LogError(m_sessionid, "error in connect to ldap", e);
                return false;
            }
            return true;
        }

        public bool Disconnect()
        {
            // Having no connection counts as a successful disconnect.
            if (conn == null)
                return true;

            try {
                conn.Dispose();
            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError(m_sessionid, "error in disconnect from ldap", e);
                return false;
            }
            // Cleared only after Dispose succeeded, so a failed Dispose leaves the old object in
            // place.
            conn = null;
            return true;
        }

        public SearchResponse SearchLdap(String path, String filter, String[] attributeList)
        {
            // Without an explicit scope the whole subtree below the path is searched.
            return SearchLdap(path, filter, attributeList, SearchScope.Subtree);
        }

        public SearchResponse SearchLdap(String path, String filter, String[] attributeList, SearchScope scope)
        {
            if (conn == null)
                return null;

            // Each step runs only while this stays true; the first failure skips the remaining
            // steps and null is returned.
            bool success = true;

            SearchRequest req = null; 
            SearchResponse res = null;

            // LDAP SEARCH PARAMETER: 
            // path     +filter     +attributes                                  +scope
            // "/CN=.. +"(cn=*)"    +{"certificaterevocationlist",...}            +SearchScope.Base
            //                                                                    +SearchScope.Subtree
            if(success) {
                try {
                    req = new SearchRequest(path, filter, scope, attributeList);
                    // Requests as many entries as Int32 allows; the server may still apply its own
                    // limit.
                    req.SizeLimit = Int32.MaxValue;
                }
                catch (Exception e) {
                    MetaLogging.Instance().LogError(m_sessionid, "error in generate ldap search request", e);
                    success = false;
                }
            }

            if (success) {
                try {
                    // Synchronous call; timeouts and LDAP error results surface as exceptions and
                    // are logged here.
                    res = (SearchResponse)conn.SendRequest(req);
                }
                catch (Exception e) {
                    MetaLogging.Instance().LogError(m_sessionid, "error in send ldap search request", e);
                    success = false;
                }
            }

            if(success)
                return res;
            else
                return null;
        }

        public byte[] GetCert(String path, String serial)
        {
            byte[] cert = null;

            if (conn == null)
                return cert;

            // Build search attribute list
            String[] attrib = new String[] {"usercertificate"};
            
            // Build filter string
            String filter = String.Format("(eidcertificateserialnumber={0})", EscapeFilterValue(serial));

            // Subtree search below path, asking only for the certificate attribute.
            SearchResponse resp = SearchLdap(path, filter, attrib);
            if (resp == null)
                return cert;

            // Parse search result
            try {
                // LDAP returned objects
                foreach (SearchResultEntry entry in resp.Entries) {
                    
                    //Attribut der einzelnen LDAP-Objekte
                    foreach (DictionaryEntry attributName in entry.Attributes) {
                        // Each attribute value may be a string or a byte array; a string makes the
                        // cast below throw, which the catch turns into a null result.
                        DirectoryAttribute attributValue = (DirectoryAttribute)attributName.Value;
                        
                        // The name comparison is case-sensitive, unlike in GetCrl; if several
                        // entries match, the first value of the last match wins because cert is
                        // overwritten.
                        if ((String.Compare(attributName.Key.ToString(), "usercertificate") == 0) || (String.Compare(attributName.Key.ToString(), "usercertificate;binary") == 0))
                            cert = (Byte[])attributValue[0];
                    }
                }
            }
            catch (Exception e) {
                MetaLogging.Instance().LogError(m_sessionid, "error in parsing ldap search request", e);
                cert = null;
            }
            return cert; 
        }

        /// <summary>
        /// Reads the object at path itself with a base-scope search, since the filter
        /// (objectClass=*) matches any object.
        /// </summary>
        public byte[] GetCrl(String path)
        {
            byte[] crl = null;

            if (conn == null)
                return crl;

            // Build search attribute list
            String[] attrib = new String[] { "certificaterevocationlist;binary" };

            // Send LDAP request
            SearchResponse resp = SearchLdap(path, "(objectClass=*)", attrib, SearchScope.Base);
            if (resp == null)
               return crl;

            // Parse search result
            try {
                 // LDAP returned objects
                foreach (SearchResultEntry entry in resp.Entries) {
                    // Attribut der einzelnen LDAP-Objekte
                    foreach (DictionaryEntry attributName in entry.Attributes) {
                        DirectoryAttribute attributValue = (DirectoryAttribute)attributName.Value;
                        // Case-insensitive match on both the plain and the ;binary attribute name;
                        // a later match overwrites an earlier one.
                        if (attributName.Key.ToString().Equals("certificaterevocationlist", StringComparison.InvariantCultureIgnoreCase) 
                            || attributName.Key.ToString().Equals("certificaterevocationlist;binary", StringComparison.InvariantCultureIgnoreCase)) { 
                            // ersten Wert als crl übernehmen
                            crl = (Byte[])attributValue[0];
                        }
                    }
                }
            }
            catch (Exception e) {
                MetaLogging.Instance().LogError(m_sessionid, "error in parsing ldap search request", e);
                crl = null;
            }
            return crl; 
        }


        /// <summary>Splits an ldap Path-uri in a server and the path.</summary>
        /// <param name="input">input to split</param>
        /// <param name="server">string which hold the server</param>
        /// <param name="path">string which holds the path</param>
        /// <returns>true if it worked</returns>
        public static bool SplitUrl(string input, out string server, out string path) {
            string query;
            return SplitUrl(input, out server, out path, out query);
        }


        /// <summary>Splits an ldap Path-uri in a server, the path, and a query.</summary>
        /// <param name="input">input to split</param>
        /// <param name="server">string which hold the server</param>
        /// <param name="path">string which holds the path</param>
        /// <param name="query">string which holds the query</param>
        /// <returns>true if it worked</returns>
        
        public static bool SplitUrl(string input, out string server, out string path, out string query)
        {
            bool retVal = false;

            // Any exception thrown by Uri or UriBuilder switches to manual parsing.
            try
            {
                // Try with generic uri parser. Cannot parse all ldap uris!
                Uri uri = new Uri(input);

                // Builder to have more access density
                UriBuilder builder = new UriBuilder(uri);
                
                server = uri.IsDefaultPort ? builder.Host : builder.Host + ":" + builder.Port;
                // The path is unescaped, so "cn%3DCA" becomes "cn=CA"; the manual parser leaves
                // escapes in place.
                path = Uri.UnescapeDataString(builder.Path.TrimStart(new char[] {'/'}));
                query = builder.Query.TrimStart(new char[] { '?' });

                retVal = true;

            }
            catch (Exception) {
                // parse uri by hand                    
                retVal = SplitLdapPathByHands(input, out server, out path, out query);
            }
            return retVal;
        }

        private static bool SplitLdapPathByHands(string input, out string server, out string path, out string query) {

            query = "";
            server = "";
            path = "";

            try {
                if (input.StartsWith("ldap://"))
                    input = input.Substring(7);
                // With no '/' the index is -1 and the Substring below throws, so the method logs
                // and returns false with all outputs empty.
                int pos = input.IndexOf('/');
                server = input.Substring(0, pos);
                input = input.Substring(pos + 1);
                pos = input.IndexOf('?');
                if (pos <= 0) {
                    path = input;
                }
                else {
                    path = input.Substring(0, pos);
                    query = input.Substring(pos + 1);
                }
            }
            catch (Exception e) {
                // Logged without a session id, since this static method has none.
                MetaLogging.Instance().LogError("error in split ldap uri", e);
                return false;
            }
            return true;
        }

        // Escapes special characters of a value used in an LDAP search filter
        private static string EscapeFilterValue(string value)
        {
            // A null serial passes through, and String.Format then produces the filter
            // "(eidcertificateserialnumber=)".
            if (value == null)
                return null;

            StringBuilder sb = new StringBuilder();
            foreach (char ch in value) {
                switch (ch) {
                    // Characters with special meaning in a filter are written as a backslash plus
                    // two hex digits, e.g. "a*b" becomes "a\2ab"; all others are copied unchanged.
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }
    }
}

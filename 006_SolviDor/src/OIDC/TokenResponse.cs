/*
 * Deserializes a token endpoint response and turns its relative expiry into an absolute time.
 */
using System;
using Newtonsoft.Json;
using SolviDor.Logging;

namespace SolviDor.OIDC
{
    public class TokenResponse
    {
        public DateTime? ExpiresInDateTime { get; protected set; }

        public string access_token;
        public string scope;
        public string id_token;
        public string token_type;
        public int? expires_in;
        public string refresh_token;

        /// <summary>
        /// ExpiresInDateTime uses the local clock at parse time, so expires_in 3600 gives one hour
        /// after this call. A missing expires_in leaves it null, and exceptions are logged and
        /// return null.
        /// </summary>
        public static TokenResponse ParseFromString(string data)
        {
            TokenResponse? tr = null;
            try
            {
                tr = JsonConvert.DeserializeObject<TokenResponse>(data);

                if (null != tr)
                {
                    if(null != tr.expires_in)
                    {
                        tr.ExpiresInDateTime = DateTime.Now.AddSeconds((double)tr.expires_in);
                    }
                }
            }
            catch (System.Exception ex)
            {
                MetaLogging.Instance().LogError("TokenResponse exception", ex);
                return null;
            }

            return tr;
        }
    }
}

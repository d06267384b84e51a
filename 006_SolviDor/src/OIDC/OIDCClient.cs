/*
 * Runs the client side of an OpenID Connect authorization-code flow. Provider endpoints and the
 * issuer come either from SetProviderConfiguration or from LoadProviderConfiguration.
 * LoadProviderConfiguration fetches the discovery document and its key set over HTTP GET and picks
 * a client authentication method. GetAuthenticationUrl builds the redirect to the authorization
 * endpoint, and GetToken then posts the returned code to the token endpoint and checks the
 * response. GetToken optionally decrypts the id_token with the decryption key and hands it to
 * ValidateToken, which verifies the signature against the collected signing keys and checks the
 * iss, aud, azp, exp and nonce claims. Endpoints, keys and nonce live in instance fields shared by
 * all these calls, so they must be set before GetToken runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Net;
using System.Net.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolviDor.Base64;
using SolviDor.Certificate;
using SolviDor.Jws;
using SolviDor.Logging;
using SolviDor.WebHelper;
using Org.BouncyCastle.Crypto;
using System.IO;
using System.Text;
using System.Web;

namespace SolviDor.OIDC
{
    /// <summary>
    /// One instance holds the state of one login exchange: every GetToken call overwrites code and
    /// the three public token properties.
    /// </summary>
    public class OIDCClient
    {
        /// <summary>
        /// Authorization code from the most recent GetToken call, sent as the code form field.
        /// </summary>
        private string code;
        private string redirect_uri = null;
        private string client_id = null;
        private string client_secret = null;
        private string authorization_endpoint = null;
        /// <summary>
        /// Must be set before GetToken, which creates its POST request from this value.
        /// </summary>
        private string token_endpoint = null;

        /// <summary>
        /// Expected issuer; when null or blank, ValidateToken skips the issuer comparison but still
        /// requires an iss claim.
        /// </summary>
        private string iss = null;
        /// <summary>
        /// When set, it is sent as nonce in the authentication URL and must match the id_token
        /// nonce claim; when null or blank, the nonce check is skipped.
        /// </summary>
        private string nonce = null;

        /// <summary>
        /// Every key here is tried against the id_token signature, and one successful verification
        /// is enough. Keys are only ever added, so repeated loads accumulate.
        /// </summary>
        private List<Jwk> signingKeys = new List<Jwk>();
        /// <summary>
        /// When non-null, GetToken treats the id_token as an encrypted JWE and decrypts it before
        /// validation.
        /// </summary>
        private Jwk decryptionKey = null;

        /// <summary>
        /// Kept unless changed by SetClientAuthMethod, by LoadProviderConfiguration, or by
        /// GetToken's colon check on client_id.
        /// </summary>
        private ClientAuthenticationMethods clientAuthMethod = ClientAuthenticationMethods.client_secret_post;

        /// <summary>
        /// Filled from the token payload in ValidateToken before the signature check runs, so after
        /// a failed verification it can still hold the parsed but rejected payload.
        /// </summary>
        public JObject RawIdToken { get; protected set; }
        public IdToken IdToken { get; protected set; }
        public TokenResponse ResponseToken { get; protected set; }
        /// <summary>
        /// Only stores the values; endpoints, issuer and signing keys still have to be supplied
        /// before GetToken can succeed.
        /// </summary>
        public OIDCClient(string redirect_uri, string client_id, string client_secret,
            string nonce = null)
        {
            this.redirect_uri = redirect_uri;
            this.client_id = client_id;
            this.client_secret = client_secret;

            this.nonce = nonce;
        }

        /// <summary>
        /// Manual alternative to LoadProviderConfiguration; it adds no signing keys and leaves the
        /// authentication method unchanged.
        /// </summary>
        public void SetProviderConfiguration(string authorization_endpoint, string token_endpoint, string issuer)
        {
            this.iss = issuer;
            this.authorization_endpoint = authorization_endpoint;
            this.token_endpoint = token_endpoint;
        }

        public void SetClientAuthMethod(ClientAuthenticationMethods m)
        {
            clientAuthMethod = m;
        }

        /// <summary>
        /// Returns false only for a null key; duplicates are not filtered.
        /// </summary>
        public bool AddSigningKey(Jwk key)
        {
            if (null == key)
                return false;

            signingKeys.Add(key);

            return true;
        }

        /// <summary>
        /// Loads the certificate text through SolviDorCertificate and then delegates to the
        /// certificate overload; a failed load is logged and returns false.
        /// </summary>
        public bool AddSigningKey(string certificate)
        {
            SolviDorCertificate cert = new SolviDorCertificate(); ;
            if (!cert.Load(certificate))
            {
                MetaLogging.Instance().LogError("OIDCClient::AddSigningKey", "error load certificate");
                return false;
            }

            return AddSigningKey(cert);
        }

        /// <summary>
        /// Converts the certificate to a JWK and adds it; a failed conversion is logged and returns
        /// false without touching the key list.
        /// </summary>
        public bool AddSigningKey(SolviDorCertificate cert)
        {
            Jwk? key = Jwk.FromCertificate(cert);
            if (null == key)
            {
                MetaLogging.Instance().LogError("OIDCClient::AddSigningKey", "error convert certificate to jwk");
                return false;
            }

            return AddSigningKey((Jwk)key);
        }

        /// <summary>
        /// On a failed conversion decryptionKey is left null, which turns JWE decryption off in
        /// GetToken.
        /// </summary>
        public bool SetDecryptionkey(AsymmetricKeyParameter privKey)
        {
            decryptionKey =  Jwk.FromAsymmetricKeyParameter(privKey);
            if (null == decryptionKey)
            {
                MetaLogging.Instance().LogError("OIDCClient::SetDecryptionkey", "error convert privkey to jwk");
                return false;
            }

            return true;
        }

        /// <summary>
        /// There is no null check, so passing null turns decryption off.
        /// </summary>
        public void SetDecryptionkey(Jwk decryptionKey)
        {
            this.decryptionKey = decryptionKey;
        }

        /// <summary>
        /// Returns the deserialized discovery document, or null on a non-200 status, an empty or
        /// whitespace body, or any exception, which is logged.
        /// </summary>
        private WellKnownProviderConfiguration LoadProviderConfigurationFromUrl(string url)
        {
            try
            {
                MetaLogging.Instance().LogMessage("LoadProviderConfigurationFromUrl", "from " + url);

                string responseText = "";

                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
                req.Method = "GET";

                using (WebResponse wresp = req.GetResponse())
                {
                    using (HttpWebResponse resp = (HttpWebResponse)wresp)
                    {
                        if (HttpStatusCode.OK != resp.StatusCode)
                        {
                            MetaLogging.Instance().LogError("LoadProviderConfigurationFromUrl",
                                $"http statuscode={resp.StatusCode}, descr={resp.StatusDescription}");
                            return null;
                        }

                        using (Stream rstream = wresp.GetResponseStream())
                        {
                            using (StreamReader sr = new StreamReader(rstream, Encoding.UTF8))
                            {
                                responseText = sr.ReadToEnd();
                            }
                        }


                    }
                }


                if (!string.IsNullOrWhiteSpace(responseText))
                {
                    WellKnownProviderConfiguration provider
                        = JsonConvert.DeserializeObject<WellKnownProviderConfiguration>(responseText);

                    return provider;
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("LoadProviderConfigurationFromUrl", "exception", ex);
            }

            return null;
        }

        /// <summary>
        /// Follows the same fetch pattern as the discovery loader but deserializes into OIDCJWKS,
        /// whose keys stay raw JObjects for later conversion.
        /// </summary>
        private OIDCJWKS LoadJwksFromUrl(string url)
        {
            try
            {
                MetaLogging.Instance().LogMessage("LoadJwksFromUri", "from " + url);

                string responseText = "";

                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
                req.Method = "GET";

                using (WebResponse wresp = req.GetResponse())
                {
                    using (HttpWebResponse resp = (HttpWebResponse)wresp)
                    {
                        if (HttpStatusCode.OK != resp.StatusCode)
                        {
                            MetaLogging.Instance().LogError("LoadJwksFromUri",
                                $"http statuscode={resp.StatusCode}, descr={resp.StatusDescription}");
                            return null;
                        }

                        using (Stream rstream = wresp.GetResponseStream())
                        {
                            using (StreamReader sr = new StreamReader(rstream, Encoding.UTF8))
                            {
                                responseText = sr.ReadToEnd();
                            }
                        }
                    }
                }


                if (!string.IsNullOrWhiteSpace(responseText))
                {
                    OIDCJWKS jwksKeys
                        = JsonConvert.DeserializeObject<OIDCJWKS>(responseText);

                    return jwksKeys;
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("LoadJwksFromUri", "exception", ex);
            }

            return null;
        }

        /// <summary>
        /// The issuer and endpoints are written to the fields before the key set is fetched, so a
        /// later failure leaves them overwritten while no signing keys are added.
        /// </summary>
        public bool LoadProviderConfiguration(string url)
        {
            try
            {

                WellKnownProviderConfiguration provider = null;
                // The URL is lowercased for this test, so any casing of the well-known suffix
                // counts as complete. Otherwise trailing slashes and backslashes are trimmed and
                // the suffix is appended, so a base ending in '/' gets exactly one '/' before
                // '.well-known'. If that fetch fails, the URL is tried unchanged.
                if( !url.ToLower().EndsWith("/.well-known/openid-configuration"))
                {
                    string tmpurl = url.TrimEnd('/', '\\') + "/.well-known/openid-configuration";
                    provider = LoadProviderConfigurationFromUrl(tmpurl);
                }
                
                if( provider == null )
                    provider = LoadProviderConfigurationFromUrl(url);

                if (null == provider)
                {
                    MetaLogging.Instance().LogError("LoadProviderConfiguration", "providerConfig is null");
                    return false;
                }

                this.iss = provider.issuer;
                this.authorization_endpoint = provider.authorization_endpoint;
                this.token_endpoint = provider.token_endpoint;

                OIDCJWKS jwksKeys = LoadJwksFromUrl(provider.jwks_uri);
                // A missing or empty key set fails the whole load, even when keys were added
                // earlier through AddSigningKey.
                if( null == jwksKeys || null == jwksKeys.keys || jwksKeys.keys.Count <= 0)
                {
                    MetaLogging.Instance().LogError("LoadProviderConfiguration", "no keys in jwks_uri");
                    return false;
                }


                // client_secret_post wins when both methods are listed. When the list is absent
                // the current method stays as it is, and a list naming neither method fails the
                // load.
                if( provider.token_endpoint_auth_methods_supported != null)
                {
                    if(provider.token_endpoint_auth_methods_supported.Contains("client_secret_post"))
                    {
                        clientAuthMethod = ClientAuthenticationMethods.client_secret_post;                        
                    }
                    else if (provider.token_endpoint_auth_methods_supported.Contains("client_secret_basic"))
                    {
                        clientAuthMethod = ClientAuthenticationMethods.client_secret_basic;
                    }
                    else
                    {
                        MetaLogging.Instance().LogError("LoadProviderConfiguration", "no matching token_endpoint_auth_methods_supported supported");
                        return false;
                    }
                }

                // Keys with no use or with signature use become signing keys; any other use, such
                // as encryption, is skipped.
                foreach (JObject key in jwksKeys.keys)
                {
                    Jwk jwk = Jwk.FromJSON(key);
                    if(JwkUse.UnSet == jwk.use || JwkUse.signaure == jwk.use)
                    {
                        signingKeys.Add(jwk);
                    }
                }

            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("LoadProviderConfiguration", "exception", ex);
                return false;
            }

            return true;
        }

        

        /// <summary>
        /// Returns true only when the response is 200 and has an access_token, a token_type of
        /// exactly 'Bearer', and an id_token that decrypts (if a decryption key is set) and passes
        /// ValidateToken.
        /// </summary>
        public bool GetToken(string _code)
        {
            this.code = _code;

            // Cleared first so a failed call never leaves the previous call's tokens in place.
            RawIdToken = null;
            IdToken = null;
            ResponseToken = null;

            try
            {
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(token_endpoint);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";

                UriQueryParser parser = new UriQueryParser();
                parser.parameter["grant_type"] = "authorization_code"; // required
                parser.parameter["code"] = code; // required
                parser.parameter["redirect_uri"] = redirect_uri; // required

                // HTTP Basic joins id and secret with a colon, so an id that itself contains one
                // cannot be split back; such clients fall back to posting credentials in the body.
                // The switch is stored in the field and holds for later calls.
                if (ClientAuthenticationMethods.client_secret_basic == clientAuthMethod)
                {
                    if (client_id.Contains(":"))
                        clientAuthMethod = ClientAuthenticationMethods.client_secret_post;
                }

                if (ClientAuthenticationMethods.client_secret_basic == clientAuthMethod)
                {
                    string encodedCredentials = Convert.ToBase64String(
                        Encoding.ASCII.GetBytes(client_id + ":" + client_secret)
                        );

                    req.Headers.Add(HttpRequestHeader.Authorization, "Basic " + encodedCredentials);
                }
                else if (ClientAuthenticationMethods.client_secret_post == clientAuthMethod)
                {
                    parser.parameter["client_id"] = client_id;
                    parser.parameter["client_secret"] = client_secret;
                }
                else
                {
                    parser.parameter["client_id"] = client_id;
                }

                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.NullValueHandling = NullValueHandling.Ignore;

                string reqdata = parser.ToString();
                byte[] reqdatabytes = Encoding.UTF8.GetBytes(reqdata);
                // The body has to be written before GetResponse sends the request.
                req.GetRequestStream().Write(reqdatabytes, 0, reqdatabytes.Length);

                HttpStatusCode http_status = HttpStatusCode.InternalServerError;
                string http_status_descr = null;
                string http_response = null;
                // With HttpWebRequest, error statuses such as 400 or 401 make GetResponse throw a
                // WebException, so those cases end in the catch below and return false.
                using (WebResponse wresp = req.GetResponse())
                {
                    using (HttpWebResponse resp = (HttpWebResponse)wresp)
                    {
                        http_status = resp.StatusCode;
                        http_status_descr = resp.StatusDescription;


                        using (Stream rstream = wresp.GetResponseStream())
                        {
                            using (StreamReader sr = new StreamReader(rstream, Encoding.UTF8))
                            {
                                http_response = sr.ReadToEnd();
                            }
                        }


                    }
                }

                MetaLogging.Instance().LogMessage($"TokenRequest http status={http_status}, descr={http_status_descr}");
                MetaLogging.Instance().LogDevelop("TokenRequest http response length=" + (http_response?.Length ?? 0));

                if (HttpStatusCode.OK != http_status)
                {
                    TokenErrorResponse? errorResp = TokenErrorResponse.ParseFromString(http_response);
                    MetaLogging.Instance().LogError($"TokenRequest: status={http_status}, response={http_response}");

                    return false;
                }

                ResponseToken = TokenResponse.ParseFromString(http_response);
                if (null == ResponseToken)
                {
                    MetaLogging.Instance().LogError("TokenRequest: error parse TokenResponse");

                    TokenErrorResponse? errorResp = TokenErrorResponse.ParseFromString(http_response);
                    return false;
                }

                if (string.IsNullOrWhiteSpace(ResponseToken.access_token))
                {
                    MetaLogging.Instance().LogError("TokenRequest: access_token missing");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(ResponseToken.token_type))
                {
                    MetaLogging.Instance().LogError("TokenRequest: token_type missing");
                    return false;
                }

                // string.Compare is case-sensitive here, so a lowercase 'bearer' is rejected.
                if (string.Compare(ResponseToken.token_type, "Bearer") != 0)
                {
                    MetaLogging.Instance().LogError("TokenRequest: The OAuth 2.0 token_type response parameter value MUST be Bearer");
                    return false;
                }

                string id_token = ResponseToken.id_token;
                if (string.IsNullOrWhiteSpace(id_token))
                {
                    MetaLogging.Instance().LogError("TokenRequest: id_token missing");
                    return false;
                }

                // The decrypted plaintext replaces id_token, so ValidateToken then expects a
                // signed token inside the encryption.
                if (null != decryptionKey)
                {
                    id_token = DecryptJwe(id_token);
                    if (string.IsNullOrWhiteSpace(id_token))
                    {
                        MetaLogging.Instance().LogError("TokenRequest: error decrypt id token");
                        return false;
                    }
                }

                if (!ValidateToken(id_token))
                {
                    MetaLogging.Instance().LogError("TokenRequest: error verify id_token");
                    return false;
                }
            }
            catch (Exception ex)
            {


                // Every exception, including network and JSON failures, is logged and reported as
                // false.
                MetaLogging.Instance().LogError("TokenRequest: exception", ex);

                return false;

            }

            return true;
        }

        /// <summary>
        /// Expects compact JWE with five dot-separated parts. Part 0 is decoded as the JSON header,
        /// parts 3 and 4 are decoded to bytes and passed to Decrypt, and parts 1 and 2 are handed
        /// to JweEncryption still encoded. Returns the plaintext as UTF-8, or null on any failure.
        /// </summary>
        private string DecryptJwe(string id_token)
        {
            if (null == decryptionKey)
            {
                MetaLogging.Instance().LogError("DecryptJwe: decryptionKey is null");
                return null;
            }

            try
            {
                
                string[] parts = id_token.Split('.');
                if (5 != parts.Length)
                {
                    MetaLogging.Instance().LogError($"DecryptJwe error wrong jwe token - parts={parts.Length}");
                    return null;
                }

                string headerDecoded = Encoding.UTF8.GetString(Base64.Base64.Decode(parts[0], Base64Type.jws_signature));
                byte[] encryptedKey = Base64.Base64.Decode(parts[3], Base64Type.jws_signature);
                byte[] authenticationTag = Base64.Base64.Decode(parts[4], Base64Type.jws_signature);

                JweEncryption jwe = new JweEncryption(JweHeader.FromJSON(headerDecoded));
                jwe.EncryptedKey = parts[1];
                jwe.InitializationVector = parts[2];

                byte[] plainTextBytes;
                if (!jwe.Decrypt(encryptedKey, authenticationTag, out plainTextBytes, decryptionKey))
                {
                    MetaLogging.Instance().LogError("DecryptJwe failed");
                    return null;
                }

                if (null == plainTextBytes)
                {
                    MetaLogging.Instance().LogError("DecryptJwe plainTextBytes is null");
                    return null;
                }

                return Encoding.UTF8.GetString(plainTextBytes);
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("DecryptJwe exception", ex);
            }

            return null;
        }

        /// <summary>
        /// Checks run in order: shape, JWS parse, signature against at least one key, then iss,
        /// aud, azp, exp and nonce; the first failure returns false. IdToken is only set after a
        /// successful signature check.
        /// </summary>
        bool ValidateToken(string string_id_token)
        {
            try
            {
                string[] parts = string_id_token.Split('.');
                if (null == parts)
                {
                    MetaLogging.Instance().LogError("invalid token");
                    return false;
                }

                // Five parts means a token that is still an encrypted JWE, which is rejected here;
                // decryption has to happen in GetToken first.
                if (5 == parts.Length)
                {
                    MetaLogging.Instance().LogError("token no jws signature");
                    return false;
                }

                JwsSignature jwsSolver = new JwsSignature();
                if (!jwsSolver.Parse(string_id_token))
                {
                    MetaLogging.Instance().LogError("cannot parse jws signature");
                    return false;
                }

                RawIdToken = JObject.Parse(jwsSolver.Payload);

                if (null == signingKeys || signingKeys.Count <= 0)
                {
                    MetaLogging.Instance().LogError("signingKeys missing");
                    return false;
                }

                // Each key is tried and failures are only logged; the token passes if any key
                // verifies it, so one match out of three keys is enough.
                int nOkVerifyCount = 0;
                foreach (Jwk key in signingKeys)
                {
                    if (!jwsSolver.Verify(key))
                    {
                        MetaLogging.Instance().LogError("TokenIssuerCertificate validation for " + key.kid + " failed");
                        continue;
                    }

                    nOkVerifyCount += 1;
                }

                if (0 == nOkVerifyCount)
                {
                    MetaLogging.Instance().LogError("TokenIssueCertificate IDToken validation failed completely");
                    return false;
                }

                IdToken = IdToken.Parse(jwsSolver.Payload);

                //core: REQUIRED. Issuer Identifier for the Issuer of the response. The iss value is a case sensitive URL using the https scheme that contains scheme, host, and optionally, port number and path components and no query or fragment components.
                if (string.IsNullOrWhiteSpace(IdToken.iss))
                {
                    MetaLogging.Instance().LogError("id_token missing iss");
                    return false;
                }

                //core: OpenID Connect Relying Parties MUST use all the keys and values passed as part of the iss (issuer) Claim.
                if (!string.IsNullOrWhiteSpace(iss) && string.Compare(IdToken.iss, iss) != 0)
                {
                    MetaLogging.Instance().LogError("id_token iss " + IdToken.iss + " does not match requested value of " + iss);
                    return false;
                }


                //core: REQUIRED. . Audience(s) that this ID Token is intended for. It MUST contain the OAuth 2.0 client_id of the Relying Party as an audience value.
                if (string.IsNullOrWhiteSpace(IdToken.aud))
                {
                    MetaLogging.Instance().LogError("id_token missing aud");
                    return false;
                }

                // aud is compared with client_id as one exact, case-sensitive string.
                if (string.Compare(IdToken.aud, client_id) != 0)
                {
                    MetaLogging.Instance().LogError("id_token aud " + IdToken.aud + " does not match requested value of " + client_id);
                    return false;
                }

                //core: OPTIONAL. Authorized party - the party to which the ID Token was issued. If present, it MUST contain the OAuth 2.0 Client ID of this party.
                if (!string.IsNullOrWhiteSpace(IdToken.azp) && string.Compare(IdToken.azp, client_id) != 0)
                {
                    MetaLogging.Instance().LogError("id_token azp " + IdToken.azp + " does not match requested value of " + client_id);
                    return false;
                }

                //core: REQUIRED. Expiration time on or after which the ID Token MUST NOT be accepted by the RP when performing authentication with the OP. The processing of this parameter requires that the current date/time MUST be before the expiration date/time 
                if (!IdToken.exp.HasValue)
                {
                    MetaLogging.Instance().LogError("id_token missing exp");
                    return false;

                }

                // exp is compared against UTC time, and a token whose exp equals now is already
                // rejected.
                DateTime now = DateTime.UtcNow;

                if (now >= IdToken.GetExpDateTime())
                {
                    MetaLogging.Instance().LogError("id_token - The current time MUST be before the time represented by the exp Claim.");
                    return false;
                }

                //core: OPTIONAL.
                if (!string.IsNullOrWhiteSpace(nonce))
                {
                    if (string.IsNullOrWhiteSpace(IdToken.nonce))
                    {
                        MetaLogging.Instance().LogError("id_token nonce expected but missing");
                        return false;

                    }

                    if (string.Compare(nonce, IdToken.nonce) != 0)
                    {
                        MetaLogging.Instance().LogError("id_token nonce does not match the request nonce");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("ValidToken: exception", ex);
                return false;
            }

            return true;
        }

        public Uri GetAuthenticationUrl(string state, AuthenticationScope scope,
            long? max_age = null, string display = null, string prompt = null, string login_hint = null)
        {
            return GetAuthenticationUrl(state, scope.Generate(), max_age, display, prompt, login_hint);
        }

        /// <summary>
        /// The scope is split on single spaces and must contain 'openid' as a whole token: 'openid
        /// profile' passes, while 'profile' or 'openidx' is rejected with null.
        /// </summary>
        public Uri GetAuthenticationUrl(string state, string scope,
            long? max_age = null, string display = null, string prompt = null, string login_hint = null)
        {
            string[] sses = scope.Split(' ');
            if (null == sses)
            {
                if (string.Compare(scope, "openid") != 0)
                {
                    MetaLogging.Instance().LogError("scope missing openid");
                    return null;
                }
            }
            else
            {
                List<string> scopeList = new List<string>(sses);
                if (!scopeList.Contains("openid"))
                {
                    MetaLogging.Instance().LogError("scope missing openid");
                    return null;
                }
            }

            // The client's nonce goes into the request so that ValidateToken can later match it
            // against the id_token.
            AuthRequestParameters param = new AuthRequestParameters(
                authorization_endpoint, client_id, redirect_uri);

            param.state = state;
            param.nonce = nonce;
            param.scope = scope;
            param.max_age = max_age;
            param.display = display;
            param.prompt = prompt;
            param.login_hint = login_hint;

            return param.RedirectUrl;
        }


    }

    /// <summary>
    /// Holds the raw JWKS document; each entry stays a JObject until LoadProviderConfiguration
    /// converts it with Jwk.FromJSON.
    /// </summary>
    public class OIDCJWKS
    {
        public List<JObject> keys = new List<JObject>();
    }
}

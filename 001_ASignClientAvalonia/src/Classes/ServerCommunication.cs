/*
 * Runs a step-by-step certificate update against a web service by posting JSON and reading JSON
 * back. CreateSession must succeed first, because it stores the session id that every later URL
 * embeds as baseUrl + "CertUpdate/" + sessionid + "/" + step name. Steps that take idIcc store it
 * on the instance, and isSessionOk demands both values, so steps without idIcc only work after one
 * that set it. Each step serialises its request with Newtonsoft.Json, posts it through SendRequest
 * and succeeds only when its expected output comes back non-blank. The Cardos steps reuse the
 * AcosId request and response types on their own endpoints.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Net.Http;
using Newtonsoft.Json;
using ASignClientAvalonia.Classes.JSON;

using SolviDor.Logging;


namespace ASignClientAvalonia.Classes
{
	public class ServerCommunication
	{
		/// <summary>
		/// Opens the update session and returns the server's certUpdateFound; a failed post leaves
		/// resp as the fresh default object and keeps the previous sessionid.
		/// </summary>
		public bool CreateSession(CreateSessionRequest req, out CreateSessionResponse resp)
		{
			string url = baseUrl + "CertUpdate";
			resp = new CreateSessionResponse();



			string request = JsonConvert.SerializeObject(req);

			if (SendRequest(request, url, out string response))
			{
				try
				{
					// The null fallback covers a body that deserialises to null, such as the
					// literal null.
					resp = Newtonsoft.Json.JsonConvert.DeserializeObject<CreateSessionResponse>(response) ?? new CreateSessionResponse();
					// A missing id is stored as empty, which overwrites any earlier session and
					// makes isSessionOk fail for every later step.
					sessionid = resp.sessionId ?? "";
					MetaLogging.Instance().LogMessage("CertUpdate sessionid: " + sessionid);
				}
				catch (Exception e)
				{
					// A body that cannot be parsed is only logged; resp then keeps the default
					// object created above.
					MetaLogging.Instance().LogError("Exception in deserialize",e);
				}


			}
			return resp.certUpdateFound;

		}
        /// <summary>
        /// Gate for every step: the session id from CreateSession and the card serial stored by a
        /// step must both be non-empty, and whichever is missing is logged.
        /// </summary>
        private bool isSessionOk()
        {
            if (String.IsNullOrEmpty(sessionid))
            { MetaLogging.Instance().LogError("No cert update session ID");return false; }
            if (String.IsNullOrEmpty(idIcc))
            { MetaLogging.Instance().LogError("No card serial (idIcc)"); return false; }
            return true;
        }
        /// <summary>
        /// Sends the card serial, file version, two certificate strings and both random values, and
        /// yields authIfd. idIcc is stored before the session check, so it stays set even when the
        /// call then fails.
        /// </summary>
        public bool AcosId0(string idIcc, string efVersion, string cc1, string cc2, string rndIcc, string rndIfd, out string authIfd)
        {
            this.idIcc = idIcc;
            authIfd = "";
            if (!isSessionOk())
            { return false; }

            string url = baseUrl + "CertUpdate/" + sessionid + "/AcosId0";

            // cc1 fills C_X509_CH_DS and cc2 fills C_X509_CA_CS.
            AcosId0Request req = new AcosId0Request() { idicc = idIcc, ef_version = efVersion, C_X509_CH_DS = cc1, C_X509_CA_CS = cc2, rndicc = rndIcc, RND_IFD = rndIfd };


            string request = JsonConvert.SerializeObject(req);

            if (SendRequest(request, url, out string response))
            {
                var resp = Newtonsoft.Json.JsonConvert.DeserializeObject<AcosId0Response>(response) ?? new AcosId0Response();

                authIfd = resp.authIfd;

            }
            // Success means a non-blank authIfd; a failed post leaves it as the empty string set
            // above.
            return (!String.IsNullOrWhiteSpace(authIfd));
        }


        /// <summary>
        /// Uses idIcc from an earlier step; an empty authIcc fails before any network call. On
        /// success macRequest holds the server's value.
        /// </summary>
        public bool AcosId1(string authIcc, out string macRequest)
        {

            macRequest = "";
            if (String.IsNullOrEmpty(authIcc)) return false;
            if (!isSessionOk()) { return false; }
            string url = baseUrl+"CertUpdate/" + sessionid + "/AcosId1";

            AcosId1Request req = new AcosId1Request() { authIcc = authIcc };


            string request = JsonConvert.SerializeObject(req);

            if (SendRequest(request, url, out string response))
            {

                var resp = Newtonsoft.Json.JsonConvert.DeserializeObject<AcosId1Response>(response) ?? new AcosId1Response();

                macRequest = resp.macRequest;

            }
            return (!String.IsNullOrWhiteSpace(macRequest));
        }
        /// <summary>
        /// Sends smPubKey and hands back persoDataCert, succeeding only if that is non-blank.
        /// </summary>
        public bool AcosId2(string smPubKey, out string persDataCert)
        {
            persDataCert = "";
            if (String.IsNullOrEmpty(smPubKey)) return false;

            if (!isSessionOk()) { return false; }
            string url = baseUrl+"CertUpdate/" + sessionid + "/AcosId2";

            AcosId2Request req = new AcosId2Request() { smPubKey = smPubKey };


            string request = JsonConvert.SerializeObject(req);

            if (SendRequest(request, url, out string response))
            {

                var resp = Newtonsoft.Json.JsonConvert.DeserializeObject<AcosId2Response>(response) ?? new AcosId2Response();

                persDataCert = resp.persoDataCert;

            }
            return (!String.IsNullOrWhiteSpace(persDataCert));
        }
        /// <summary>
        /// Reports only that the post completed; the response body is read by SendRequest but not
        /// inspected here.
        /// </summary>
        public bool AcosId0a(string idIcc, string efVersion)
		{

            this.idIcc = idIcc;

            if (!isSessionOk()) { return false; }

            string url = baseUrl+"CertUpdate/" + sessionid + "/AcosId0a";


            AcosId0aRequest req = new AcosId0aRequest() { idicc = idIcc , ef_version = efVersion};

            string request = JsonConvert.SerializeObject(req);

            if (SendRequest(request, url, out string response))
            {
                    return true;  
            }
            return false;
        }
        /// <summary>
        /// Same exchange as AcosId0, but cc1 and cc2 fill the AUT certificate fields and the
        /// AcosId3 endpoint is used.
        /// </summary>
        public bool AcosId3(string idIcc, string efVersion, string cc1, string cc2, string rndIcc, string rndIfd, out string authIfd)
        {
            this.idIcc = idIcc;
            authIfd = "";
            if (!isSessionOk()) { return false; }
            string url = baseUrl+"CertUpdate/" + sessionid + "/AcosId3";

            AcosId3Request req = new AcosId3Request() { idicc = idIcc, ef_version = efVersion, C_X509_CH_AUT = cc1, C_X509_CA_CS_AUT = cc2, rndicc = rndIcc, RND_IFD = rndIfd };


            string request = JsonConvert.SerializeObject(req);

            if (SendRequest(request, url, out string response))
            {
                var resp = Newtonsoft.Json.JsonConvert.DeserializeObject<AcosId3Response>(response) ?? new AcosId3Response();

                authIfd = resp.authIfd;

            }
            return (!String.IsNullOrWhiteSpace(authIfd));
        }

        /// <summary>
        /// Returns true only when both persoDataCert and persoDataKey are non-blank; if one is
        /// missing the result is false even though the other is still handed out.
        /// </summary>
        public bool AcosId4(string authIcc, out string persDataCert, out string persDataKey)
        {
            // Both outputs start empty so callers see blank values on every early return.
            persDataCert = persDataKey  = "";
            if (String.IsNullOrEmpty(authIcc)) return false;
            if (!isSessionOk()) { return false; }
            string url = baseUrl+"CertUpdate/" + sessionid + "/AcosId4";

            AcosId4Request req = new AcosId4Request() { authIcc = authIcc };


            string request = JsonConvert.SerializeObject(req);

            if (SendRequest(request, url, out string response))
            {

                var resp = Newtonsoft.Json.JsonConvert.DeserializeObject<AcosId4Response>(response) ?? new AcosId4Response();

                persDataCert = resp.persoDataCert;
                persDataKey = resp.persoDataKey;

            }
            return (!String.IsNullOrWhiteSpace(persDataCert) && !String.IsNullOrWhiteSpace(persDataKey));
        }

        /// <summary>
        /// Like AcosId0 without version or certificates: only the serial and both random values are
        /// sent.
        /// </summary>
        public bool AcosId5(string idIcc, string rndIcc, string rndIfd, out string authIfd)
        {
            this.idIcc = idIcc;
            authIfd = "";
            if (!isSessionOk()) { return false; }
            string url = baseUrl + "CertUpdate/" + sessionid + "/AcosId5";

            AcosId5Request req = new AcosId5Request() { idicc = idIcc, rndicc = rndIcc, RND_IFD = rndIfd };


            string request = JsonConvert.SerializeObject(req);

            if (SendRequest(request, url, out string response))
            {
                var resp = Newtonsoft.Json.JsonConvert.DeserializeObject<AcosId5Response>(response) ?? new AcosId5Response();

                authIfd = resp.authIfd;

            }
            return (!String.IsNullOrWhiteSpace(authIfd));
        }

        /// <summary>
        /// Same exchange as AcosId1, posted to the AcosId6 endpoint with its own request type.
        /// </summary>
        public bool AcosId6(string authIcc, out string macRequest)
        {

            macRequest = "";
            if (String.IsNullOrEmpty(authIcc)) return false;
            if (!isSessionOk()) { return false; }
            string url = baseUrl + "CertUpdate/" + sessionid + "/AcosId6";

            AcosId6Request req = new AcosId6Request() { authIcc = authIcc };


            string request = JsonConvert.SerializeObject(req);

            if (SendRequest(request, url, out string response))
            {

                var resp = Newtonsoft.Json.JsonConvert.DeserializeObject<AcosId6Response>(response) ?? new AcosId6Response();

                macRequest = resp.macRequest;

            }
            return (!String.IsNullOrWhiteSpace(macRequest));
        }

        /// <summary>
        /// Posts an empty string, so SendRequest writes no request body; true means only that the
        /// post completed.
        /// </summary>
        public bool AcosId7()
        {
            if (!isSessionOk()) { return false; }
            string url = baseUrl+"CertUpdate/" + sessionid + "/AcosId7";


            if (SendRequest("", url, out string response))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Final call of the update; it clears neither sessionid nor idIcc, so further steps would
        /// still pass isSessionOk.
        /// </summary>
        public bool CertUpdateDone()
        {
            if (!isSessionOk()) { return false; }
            string url = baseUrl+"CertUpdate/" + sessionid + "/Done";


            if (SendRequest("", url, out string response))
            {
                return true;
            }
            return false;
        }




        /// <summary>
        /// Shared POST helper: sends request as UTF-8 JSON to url with the process's default
        /// credentials and returns the whole reply body as text. Any exception, including an HTTP
        /// error status raised by GetResponse, is logged and turned into false with an empty
        /// response.
        /// </summary>
        public bool SendRequest(string request, string url, out string response)
		{
			bool success = false;
			response = "";
			try
			{
				StreamReader? sr = null;

				WebRequest webRequest = WebRequest.Create(url);
				webRequest.Credentials = CredentialCache.DefaultCredentials;
				// When a system proxy is configured it gets the same default credentials, so proxy
				// authentication uses the current user's identity.
				if (WebRequest.DefaultWebProxy != null)
				{
					webRequest.Proxy = WebRequest.DefaultWebProxy;
					webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
				}

				webRequest.Method = "POST";

				webRequest.ContentType = "application/json";
				// Empty requests skip the body entirely, which AcosId7, Cardos7 and CertUpdateDone
				// depend on.
				if (!String.IsNullOrEmpty(request))
				{
					byte[] byteArray = Encoding.UTF8.GetBytes(request);
					webRequest.GetRequestStream().Write(byteArray, 0, byteArray.Length);
				}
				// GetResponse throws for error statuses, so reaching the read means the server
				// answered with a success status.
				WebResponse? webResponse = webRequest.GetResponse();
				sr = new StreamReader(webResponse.GetResponseStream());

				response = sr.ReadToEnd();

				// Set only after the full body has been read.
				success = true;
			}
			catch (HttpRequestException hre)
			{
				MetaLogging.Instance().LogError("HttpRequestException", hre);
			}
			catch (Exception e)
			{
				MetaLogging.Instance().LogError("exception", e);
			}
			return success;
		}
        /// <summary>
        /// Cardos counterpart of AcosId0: identical payload through AcosId0Request, posted to the
        /// Cardos0 endpoint.
        /// </summary>
        public bool Cardos0(string idIcc, string efVersion, string cc1, string cc2, string rndIcc, string rndIfd, out string authIfd)
        {
            this.idIcc = idIcc;
            authIfd = "";
            if (!isSessionOk()) { return false; }

            string url = baseUrl + "CertUpdate/" + sessionid + "/Cardos0";

            AcosId0Request req = new AcosId0Request() { idicc = idIcc, ef_version = efVersion, C_X509_CH_DS = cc1, C_X509_CA_CS = cc2, rndicc = rndIcc, RND_IFD = rndIfd };


            string request = JsonConvert.SerializeObject(req);

            if (SendRequest(request, url, out string response))
            {
                var resp = Newtonsoft.Json.JsonConvert.DeserializeObject<AcosId0Response>(response) ?? new AcosId0Response();

                authIfd = resp.authIfd;

            }
            return (!String.IsNullOrWhiteSpace(authIfd));
        }
        /// <summary>
        /// Cardos counterpart of AcosId1; needs idIcc from an earlier Cardos step.
        /// </summary>
        public bool Cardos1(string authIcc, out string macRequest)
        {

            macRequest = "";
            if (String.IsNullOrEmpty(authIcc)) return false;
            if (!isSessionOk()) { return false; }
            string url = baseUrl + "CertUpdate/" + sessionid + "/Cardos1";

            AcosId1Request req = new AcosId1Request() { authIcc = authIcc };


            string request = JsonConvert.SerializeObject(req);

            if (SendRequest(request, url, out string response))
            {

                var resp = Newtonsoft.Json.JsonConvert.DeserializeObject<AcosId1Response>(response) ?? new AcosId1Response();

                macRequest = resp.macRequest;

            }
            return (!String.IsNullOrWhiteSpace(macRequest));
        }
        /// <summary>
        /// Cardos counterpart of AcosId2, returning persoDataCert from the Cardos2 endpoint.
        /// </summary>
        public bool Cardos2(string smPubKey, out string persDataCert)
        {
            persDataCert = "";
            if (String.IsNullOrEmpty(smPubKey)) return false;

            if (!isSessionOk()) { return false; }
            string url = baseUrl + "CertUpdate/" + sessionid + "/Cardos2";

            AcosId2Request req = new AcosId2Request() { smPubKey = smPubKey };


            string request = JsonConvert.SerializeObject(req);

            if (SendRequest(request, url, out string response))
            {

                var resp = Newtonsoft.Json.JsonConvert.DeserializeObject<AcosId2Response>(response) ?? new AcosId2Response();

                persDataCert = resp.persoDataCert;

            }
            return (!String.IsNullOrWhiteSpace(persDataCert));
        }
        /// <summary>
        /// Cardos counterpart of AcosId0a; success only means the post completed.
        /// </summary>
        public bool Cardos0a(string idIcc, string efVersion)
        {

            this.idIcc = idIcc;

            if (!isSessionOk()) { return false; }

            string url = baseUrl + "CertUpdate/" + sessionid + "/Cardos0a";


            AcosId0aRequest req = new AcosId0aRequest() { idicc = idIcc, ef_version = efVersion };

            string request = JsonConvert.SerializeObject(req);

            if (SendRequest(request, url, out string response))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Cardos counterpart of AcosId3, sending the AUT certificate fields.
        /// </summary>
        public bool Cardos3(string idIcc, string efVersion, string cc1, string cc2, string rndIcc, string rndIfd, out string authIfd)
        {
            this.idIcc = idIcc;
            authIfd = "";
            if (!isSessionOk()) { return false; }
            string url = baseUrl + "CertUpdate/" + sessionid + "/Cardos3";

            AcosId3Request req = new AcosId3Request() { idicc = idIcc, ef_version = efVersion, C_X509_CH_AUT = cc1, C_X509_CA_CS_AUT = cc2, rndicc = rndIcc, RND_IFD = rndIfd };


            string request = JsonConvert.SerializeObject(req);

            if (SendRequest(request, url, out string response))
            {
                var resp = Newtonsoft.Json.JsonConvert.DeserializeObject<AcosId3Response>(response) ?? new AcosId3Response();

                authIfd = resp.authIfd;

            }
            return (!String.IsNullOrWhiteSpace(authIfd));
        }

        /// <summary>
        /// Cardos counterpart of AcosId4; both outputs must be non-blank for true.
        /// </summary>
        public bool Cardos4(string authIcc, out string persDataCert, out string persDataKey)
        {
            persDataCert = persDataKey = "";
            if (String.IsNullOrEmpty(authIcc)) return false;
            if (!isSessionOk()) { return false; }
            string url = baseUrl + "CertUpdate/" + sessionid + "/Cardos4";

            AcosId4Request req = new AcosId4Request() { authIcc = authIcc };


            string request = JsonConvert.SerializeObject(req);

            if (SendRequest(request, url, out string response))
            {

                var resp = Newtonsoft.Json.JsonConvert.DeserializeObject<AcosId4Response>(response) ?? new AcosId4Response();

                persDataCert = resp.persoDataCert;
                persDataKey = resp.persoDataKey;

            }
            return (!String.IsNullOrWhiteSpace(persDataCert) && !String.IsNullOrWhiteSpace(persDataKey));
        }

        /// <summary>
        /// Cardos counterpart of AcosId5, sending only serial and random values.
        /// </summary>
        public bool Cardos5(string idIcc, string rndIcc, string rndIfd, out string authIfd)
        {
            this.idIcc = idIcc;
            authIfd = "";
            if (!isSessionOk()) { return false; }
            string url = baseUrl + "CertUpdate/" + sessionid + "/Cardos5";

            AcosId5Request req = new AcosId5Request() { idicc = idIcc, rndicc = rndIcc, RND_IFD = rndIfd };


            string request = JsonConvert.SerializeObject(req);

            if (SendRequest(request, url, out string response))
            {
                var resp = Newtonsoft.Json.JsonConvert.DeserializeObject<AcosId5Response>(response) ?? new AcosId5Response();

                authIfd = resp.authIfd;

            }
            return (!String.IsNullOrWhiteSpace(authIfd));
        }

        /// <summary>
        /// Cardos counterpart of AcosId6.
        /// </summary>
        public bool Cardos6(string authIcc, out string macRequest)
        {

            macRequest = "";
            if (String.IsNullOrEmpty(authIcc)) return false;
            if (!isSessionOk()) { return false; }
            string url = baseUrl + "CertUpdate/" + sessionid + "/Cardos6";

            AcosId6Request req = new AcosId6Request() { authIcc = authIcc };


            string request = JsonConvert.SerializeObject(req);

            if (SendRequest(request, url, out string response))
            {

                var resp = Newtonsoft.Json.JsonConvert.DeserializeObject<AcosId6Response>(response) ?? new AcosId6Response();

                macRequest = resp.macRequest;

            }
            return (!String.IsNullOrWhiteSpace(macRequest));
        }

        /// <summary>
        /// Cardos counterpart of AcosId7, posting an empty body.
        /// </summary>
        public bool Cardos7()
        {
            if (!isSessionOk()) { return false; }
            string url = baseUrl + "CertUpdate/" + sessionid + "/Cardos7";


            if (SendRequest("", url, out string response))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Service root that every endpoint path is appended to, so it must end with a slash.
        /// </summary>
        string baseUrl = "https://certupdate.example/OnlineServicesTNG/v1/";
        /// <summary>
        /// Empty until CreateSession stores an id; every step checks it through isSessionOk.
        /// </summary>
        string sessionid = "";
        /// <summary>
        /// Card serial remembered from the last step that took idIcc, for the steps that do not.
        /// </summary>
        string idIcc = "";
    }
}

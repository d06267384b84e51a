/*
 * Exposes a local HTTP endpoint that runs a card session driven by a remote server. Start prepares
 * the card reader, then DoSession posts the current JSON response to cmdurl, turns the reply into
 * commands and runs them against the Smartcard; their combined results are posted in the next
 * round. The loop ends when a final command gives a redirect URL, or a fixed fallback URL after
 * repeated errors or a rejected host, and Start turns that URL into a browser redirect.
 */
using SolviDor.Logging;
using RenvoDex;
using RenvoDex.Cards;
using RenvoDex.Data;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace RenvoDex.Controllers
{
    [ApiController]
    [Route("/sydera/")]
    public class BkuController : ControllerBase
    {
        private readonly ILogger<BkuController> _logger;
        /// <summary>
        /// ASP.NET Core creates a controller per request by default, so this Smartcard and any slot
        /// it selects live only for one Start call.
        /// </summary>
        private Smartcard smartcard = new Smartcard();
        public BkuController(ILogger<BkuController> logger)
        {
            _logger = logger;
        }

        [Route("")]
        [Route("Version")]
        [EnableCors("AllowLocalhost")]
        public async Task<IActionResult> Version()
        {
            string ver = Newtonsoft.Json.JsonConvert.SerializeObject(new Data.Version());
            return Ok(ver);
        }

        [Route("start")]
        public async Task<IActionResult> Start([Required] string sessionid, [Required] string cmdurl)
        {
            // The first post to the server carries only the start response with the client's
            // protocol data.
            BkuResp resp = new BkuResp() { statusCode = (int)BKU_ERR.OK, errorMsg = "OK", sessionId = sessionid };
            resp.responses.Add(new BkuRespStart());
            string resp_json = Newtonsoft.Json.JsonConvert.SerializeObject(resp);


            //read smartcard
            smartcard.Init();
            int failed = 0;

            string? redirectUrl = await DoSession(resp_json, sessionid, cmdurl, failed);
            if (!string.IsNullOrWhiteSpace(redirectUrl))
            {
                // The connection is closed along with the redirect instead of being kept alive.
                Response.Headers["Connection"] = "close";
                return Redirect(redirectUrl);
            }
            else
            {
                return Ok();
            }
        }

        /// <summary>
        /// Each round is a recursive call that lasts until a return path is hit. failed grows by
        /// one for each round that throws and resets after any parsed command list is processed; a
        /// fifth call after four failing rounds in a row (failed at 4) returns the fallback URL.
        /// </summary>
        async Task<string> DoSession(string resp, string sessionid, string cmdurl, int failed)
        {
            try
            {
                if (failed > 3)
                {
                    return "https://www.certvendor.example";
                }
                MetaLogging.Instance().LogDebug("Post to server: " + resp);

                HttpClient httpClient = new HttpClient();
                HttpClientHandler httpHandler = new HttpClientHandler();
                StringContent httpContent = new StringContent(resp);

                //proxy handling
                bool useWindowsProxy = RegistryHelper.UseWindowsProxy();
                bool useDefaultCredentials = RegistryHelper.UseDefaultCredentials();
                RegistryHelper.GetManualProxy(out string? proxyServer, out int proxyPort, out string proxyUser, out string proxyPass);

                //modify httpClient if proxyWindows setting needs to be used
                if (useWindowsProxy && useDefaultCredentials)
                {
                    httpHandler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
                    httpClient = new HttpClient(httpHandler);
                }
                //if not use proxyWindows, then try to use proxyManual if proxy exists
                if (!useWindowsProxy && !string.IsNullOrWhiteSpace(proxyServer) && proxyPort > 0)
                {
                    WebProxy proxy = new WebProxy()
                    {
                        Address = new Uri($"http://{proxyServer}:{proxyPort}"),
                        BypassProxyOnLocal = false,
                        UseDefaultCredentials = true
                    };

                    if (!string.IsNullOrEmpty(proxyUser) && !string.IsNullOrEmpty(proxyPass))
                        proxy.Credentials = new NetworkCredential(proxyUser, proxyPass);

                    httpHandler.Proxy = proxy;
                    httpClient = new HttpClient(httpHandler, true);
                }




                //send post request to cmdurl, if its host is in the whitelist
                string cmdHost = new Uri(cmdurl).Host.ToLower();
                if (!BkuCmdSign.refUrlWhitelist.Contains(cmdHost) && !cmdHost.EndsWith(".certvendor.example"))
                {
                    return "https://www.certvendor.example";
                }
                HttpResponseMessage postResp = await httpClient.PostAsync(cmdurl, httpContent);
                if (!postResp.IsSuccessStatusCode)
                {
                    MetaLogging.Instance().LogError($"Error posting back to server: {postResp.StatusCode}");
                    return "https://www.certvendor.example";
                }

                string server_json = await postResp.Content.ReadAsStringAsync();
                MetaLogging.Instance().LogDebug("Server response: " + server_json);

                // BkuCmdConverter picks each command's class from its type field; an unknown type
                // throws and is handled as a failed round.
                BkuCmd? bkuCmd = Newtonsoft.Json.JsonConvert.DeserializeObject<BkuCmd>(server_json, new JsonSerializerSettings
                {
                    Converters = { new BkuCmdConverter() }
                });

                BkuResp bkuResp = new BkuResp() { statusCode = (int)BKU_ERR.OK, errorMsg = "OK", sessionId = sessionid };
                if (bkuCmd != null)
                {
                    // Commands write their outcome into the shared bkuResp, and a false result
                    // does not stop the loop. Only a final command ends the session with its
                    // redirectUrl; if that URL is null or blank, Start answers with a plain OK.
                    foreach (BaseCmd cmd in bkuCmd.Commands)
                    {
                        await cmd.run(smartcard, bkuResp, (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
                        if (cmd.isFinalCmd)
                        {
                            return cmd.redirectUrl;
                        }
                    }
                    // The collected results become the body of the next post.
                    resp = Newtonsoft.Json.JsonConvert.SerializeObject(bkuResp);
                    failed = 0;
                }
            }
            catch (Exception ex)
            {
                MetaLogging.Instance().LogError("Exception in BKU DoSession", ex);
                failed++;
                // The next round reports the error to the server in place of command results.
                BkuResp errorResp = new BkuResp() { statusCode = 6, errorMsg = "Unknown error", sessionId = sessionid };
                resp = Newtonsoft.Json.JsonConvert.SerializeObject(errorResp);
            }
            // A null command object from the server also lands here, reposting the previous body
            // unchanged.
            return await DoSession(resp, sessionid, cmdurl, failed);
        }
    }
}

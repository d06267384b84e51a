using System.Collections.Concurrent;
using System.Runtime.InteropServices.JavaScript;
using ASSCService.DataClasses;
using SolviDor.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Options;

namespace ASSCService.Controllers;

[ApiController]
[Route("terminalserver")]
public class ClientRegisterController : ControllerBase {
    private readonly IHttpContextAccessor _contextAccessor;
    public ClientRegisterController(IHttpContextAccessor contextAccessor) {
        _contextAccessor = contextAccessor;
    }

    [HttpGet]
    public IActionResult Get() {
        return Ok();
    }

    [HttpGet("reg/{http_port:int}/{https_port:int}")]
    public IActionResult Reg(int http_port, int https_port) {
        string uid = Helper.GetUserId(_contextAccessor);
        if (uid == null) return NotFound();
        ClientRegData data = ClientRegisterMap.GetPortsForUserId(uid);
        if (!(https_port == data.https && http_port == data.http)) {
            MetaLogging.Instance().LogMessage(null, "ClientRegisterController.Reg", $"register for userid {uid} with http:{http_port} and https:{https_port}");
        }
        ClientRegisterMap.RegisterClient(uid, http_port, https_port);
        return Ok();
    }

    [HttpGet("unreg")]
    public IActionResult Unreg() {
        string uid = Helper.GetUserId(_contextAccessor);
        if (uid == null) return NotFound();
        MetaLogging.Instance().LogMessage(null, "ClientRegisterController.Unreg", $"unregister for userid {uid}");
        ClientRegisterMap.UnregisterClient(uid);
        return Ok();
    }
}

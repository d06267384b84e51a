using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Xml.Serialization;
using ASSCService.DataClasses;
using ASSCService.pinvoke;
using SolviDor.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Yarp.ReverseProxy.Forwarder;

namespace ASSCService.Controllers;

[ApiController]
[Route("http-security-layer-request")]
[Route("https-security-layer-request")]
public class SecurityLayerRequestController : ControllerBase {
    private readonly IHttpContextAccessor _contextAccessor;

    public SecurityLayerRequestController(IHttpContextAccessor contextAccessor) {
        _contextAccessor = contextAccessor;
    }

    [Route("{**catchAll}")]
    [HttpGet]
    public IActionResult CatchAllGet(string catchAll) {
        return Ok();
    }

    [Route("{**catchAll}")]
    [HttpPost]
    public IActionResult CatchAllPost(string catchAll) {
        return Ok();
    }

}

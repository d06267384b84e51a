using System.Collections.Concurrent;
using System.Security.Cryptography;
using ASSCService.pinvoke;
using SolviDor.Logging;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http;
using Yarp.ReverseProxy;
using Yarp.ReverseProxy.Forwarder;
using System.Net.Http;
using Microsoft.AspNetCore.Http.Features;

namespace ASSCService.DataClasses;
public struct ClientRegData {
    public int http;
    public int https;

    public bool Valid() => this.http > 0 && this.https > 0;
    public bool ValidHttps() => this.https > 0;
    public static readonly ClientRegData EMPTY = new ClientRegData() { http = -1, https = -1 };
}

using ASSCService.DataClasses;
using Microsoft.AspNetCore.Http;

namespace ASSCService;

public static class ForwardClient {
    // the user's BKU interface on this machine, with the request's path and query
    public static UriBuilder getForwardingAddress(IHttpContextAccessor contextAccessor, ClientRegData data) {
        var request = contextAccessor.HttpContext.Request;
        return new UriBuilder("https", "127.0.0.1", data.https) {
            Path = request.Path.Value,
            Query = request.QueryString.Value
        };
    }
}

using ASSCService.pinvoke;
using Microsoft.AspNetCore.Http;

namespace ASSCService;

public static class Helper {
    // the user of the process on the other end of the request's loopback connection
    public static string GetUserId(IHttpContextAccessor contextAccessor) {
        var connection = contextAccessor.HttpContext?.Connection;
        return SocketToUserId.GetUserIdFromPort(connection?.RemotePort, connection?.LocalPort);
    }
}

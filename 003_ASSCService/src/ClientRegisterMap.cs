/*
 * A thread-safe, process-wide map from user id to that user's registered HTTP and HTTPS ports.
 * Registering again replaces the entry, and an unknown user gives ClientRegData.EMPTY instead of
 * null.
 */
using System.Collections.Concurrent;
using ASSCService.DataClasses;

namespace ASSCService;

public static class ClientRegisterMap {
    private static readonly ConcurrentDictionary<string, ClientRegData> _map = new ConcurrentDictionary<string, ClientRegData>();

    public static ClientRegData GetPortsForUserId(string uid) {
        return _map.TryGetValue(uid, out var data) ? data : ClientRegData.EMPTY;
    }

    public static void RegisterClient(string uid, int http, int https) {
        _map[uid] = new ClientRegData() { http = http, https = https };
    }

    public static void UnregisterClient(string uid) {
        _map.TryRemove(uid, out _);
    }
}

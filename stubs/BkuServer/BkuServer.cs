// Stand-in for the BKU command server (the cmdurl of /sydera/start): a server that commands other machines.
// It answers each POST with the next batch of commands it was given and keeps each posted body, so a run can be
// read. A batch that is a number is answered with that HTTP status (a server answering with an error); when the
// batches are used up, every further POST gets 410 Gone.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public sealed class BkuServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly Queue<JsonNode?> batches;
    readonly string? postedFile;
    public List<string> Posted { get; } = new List<string>();
    public string Url { get; }

    /// <param name="batches">JSON array: each element is the answer to one POST</param>
    /// <param name="postedFile">each posted body is appended to this file as one line (may be null)</param>
    public BkuServer(string batches, string? postedFile = null, int port = 0)
    {
        this.batches = new Queue<JsonNode?>(JsonNode.Parse(batches)!.AsArray());
        this.postedFile = postedFile;
        if (port == 0)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
        }
        Url = $"http://127.0.0.1:{port}/bku";
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            string body = await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
            JsonNode? batch;
            lock (Posted)
            {
                Posted.Add(body);
                if (postedFile != null)
                    File.AppendAllText(postedFile, body.ReplaceLineEndings(" ") + "\n");
                batch = batches.Count > 0 ? batches.Dequeue() : JsonValue.Create(410);
            }
            if (batch is JsonValue v && v.TryGetValue(out int status))
            {
                ctx.Response.StatusCode = status;
                ctx.Response.Close();
                continue;
            }
            byte[] answer = Encoding.UTF8.GetBytes(batch!.ToJsonString());
            ctx.Response.ContentType = "application/json";
            ctx.Response.Close(answer, false);
        }
    }

    public void Dispose()
    {
        listener.Close();
    }

    /// <summary>BkuServer batches.json posted.jsonl [port]</summary>
    static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: BkuServer <batches.json> <posted.jsonl> [port]");
            Environment.Exit(2);
        }
        using var server = new BkuServer(File.ReadAllText(args[0]), args[1], args.Length > 2 ? int.Parse(args[2]) : 0);
        Console.WriteLine(server.Url);
        Thread.Sleep(Timeout.Infinite);
    }
}

// Stand-in for the maker's web API and the background service's download-tracking pipe.
// Usage: StandInServices PORT [PIPE_NAME]; it listens on 127.0.0.1 only.
//   POST /api/auth                 the licence call: always refused (401)
//   POST /api/manual-sync-auth     manual-sync authorisation: refused (403) like an unpaid account,
//                                  until a test posts to /control/manual-sync-auth
//   POST /control/manual-sync-auth a test's switch: {"maxFileSizeMB":n,"imageOnly":b} authorises from then on
//   POST /api/audit                keeps one download record; GET /api/audit lists them
//   GET  /pipe/downloads           the paths marked as downloaded over the pipe
// Pipe (default S3SyncDownloadTracking): a line "DOWNLOADED <path>" is answered "OK".
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

// Runs an HTTP listener loop on the main thread and a pipe server on a background task, and both
// record what they receive in in-memory lists that tests read back over HTTP. Any exception while
// handling a request, such as an unparsable body, is answered with 400 and its message. The audits
// list also serves as the lock around the manual-sync grant. The downloads list is locked on its
// own because each pipe connection's handler adds to it concurrently.
var port = int.Parse(args[0]);
var pipeName = args.Length > 1 ? args[1] : "S3SyncDownloadTracking";
var audits = new List<JsonNode?>();
var downloads = new List<string>();
JsonObject? manualGrant = null;

_ = Task.Run(() => ServePipeAsync(pipeName));

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Stand-in services on http://127.0.0.1:{port}/, pipe {pipeName}");

while (true)
{
    var context = await listener.GetContextAsync();
    try
    {
        Handle(context);
    }
    catch (Exception ex)
    {
        Reply(context, 400, new JsonObject { ["message"] = ex.Message });
    }
}

void Handle(HttpListenerContext context)
{
    var request = context.Request;
    var route = $"{request.HttpMethod} {request.Url!.AbsolutePath.TrimEnd('/')}";
    JsonNode? Body() => JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd());
    switch (route)
    {
        case "POST /api/auth":
            Reply(context, 401, new JsonObject { ["message"] = "Invalid client credentials." });
            break;
        case "POST /api/manual-sync-auth":
            lock (audits)
            {
                if (manualGrant == null)
                    Reply(context, 403, new JsonObject { ["isAuthorized"] = false, ["message"] = "Manual sync is not included in your plan." });
                else
                    Reply(context, 200, manualGrant.DeepClone());
            }
            break;
        case "POST /control/manual-sync-auth":
            var grant = Body()!;
            lock (audits)
            {
                manualGrant = new JsonObject
                {
                    ["isAuthorized"] = true,
                    ["message"] = "Authorized",
                    ["maxFileSizeMB"] = (int)grant["maxFileSizeMB"]!,
                    ["imageOnly"] = (bool)grant["imageOnly"]!
                };
            }
            Reply(context, 200, manualGrant.DeepClone());
            break;
        case "POST /api/audit":
            var record = Body();
            lock (audits) audits.Add(record);
            Reply(context, 200, new JsonObject { ["received"] = true });
            break;
        case "GET /api/audit":
            lock (audits) Reply(context, 200, new JsonArray(audits.Select(a => a?.DeepClone()).ToArray()));
            break;
        case "GET /pipe/downloads":
            lock (downloads) Reply(context, 200, new JsonArray(downloads.Select(d => (JsonNode?)d).ToArray()));
            break;
        case "GET ":
            Reply(context, 200, new JsonObject { ["status"] = "ok" });
            break;
        default:
            Reply(context, 404, new JsonObject { ["message"] = "Not found" });
            break;
    }
}

static void Reply(HttpListenerContext context, int status, JsonNode body)
{
    var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

async Task ServePipeAsync(string name)
{
    while (true)
    {
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync();
        _ = Task.Run(async () =>
        {
            using (server)
            using (var reader = new StreamReader(server))
            using (var writer = new StreamWriter(server) { AutoFlush = true })
            {
                string? line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    if (line.StartsWith("DOWNLOADED "))
                    {
                        lock (downloads) downloads.Add(line["DOWNLOADED ".Length..]);
                        await writer.WriteLineAsync("OK");
                    }
                    else
                    {
                        await writer.WriteLineAsync("ERROR unknown command");
                    }
                }
            }
        });
    }
}

// Stand-in for the web panel the plug-in reports to: a loopback HTTP server that prints every request, answers
// heartbeats, events and command results, and hands out the command jobs typed on its standard input.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var prefix = "http://localhost:3000/api/plugin/";
string[] allowedCommands = null;
for (var i = 0; i < args.Length; i += 2)
{
    if (i + 1 < args.Length && args[i] == "--prefix")
    {
        prefix = args[i + 1].TrimEnd('/') + "/";
    }
    else if (i + 1 < args.Length && args[i] == "--allowed-commands")
    {
        allowedCommands = args[i + 1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
    else
    {
        Console.Error.WriteLine("usage: Panel [--prefix http://localhost:3000/api/plugin/] [--allowed-commands say,kick]");
        return 2;
    }
}

var jobs = new ConcurrentQueue<JsonObject>();
var nextId = 0;
new Thread(() =>
{
    // Each line queues one job: the first word is the command, the rest its args.
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        var text = line.Trim();
        if (text.Length == 0)
        {
            continue;
        }

        var space = text.IndexOf(' ');
        var id = Interlocked.Increment(ref nextId).ToString();
        jobs.Enqueue(new JsonObject
        {
            ["id"] = id,
            ["command"] = space < 0 ? text : text.Substring(0, space),
            ["args"] = space < 0 ? "" : text.Substring(space + 1)
        });
        Console.WriteLine("queued job " + id + ": " + text);
    }
}) { IsBackground = true }.Start();

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
var basePath = new Uri(prefix).AbsolutePath;
var heartbeatAnswer = allowedCommands == null
    ? "{\"ok\":true}"
    : new JsonObject
    {
        ["ok"] = true,
        ["config"] = new JsonObject { ["allowedCommands"] = new JsonArray(allowedCommands.Select(command => (JsonNode)command).ToArray()) }
    }.ToJsonString();
Console.WriteLine("Panel stand-in listening on " + prefix + (allowedCommands == null ? "" : " (allowedCommands: " + string.Join(",", allowedCommands) + ")"));

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    string body;
    using (var reader = new StreamReader(request.InputStream))
    {
        body = reader.ReadToEnd();
    }

    var path = request.Url.AbsolutePath.Substring(basePath.Length);
    Console.WriteLine(request.HttpMethod + " " + path + request.Url.Query + " key=" + request.Headers["X-Lanrarex-Plugin-Key"]);
    if (body.Length > 0)
    {
        Console.WriteLine("  " + body);
    }

    var status = 200;
    string answer = "{\"ok\":true}";
    var segments = path.Split('/');
    if (request.HttpMethod == "POST" && path == "heartbeat")
    {
        answer = heartbeatAnswer;
    }
    else if (request.HttpMethod == "GET" && path == "commands")
    {
        var commands = new JsonArray();
        while (jobs.TryDequeue(out var job))
        {
            commands.Add(job);
        }

        answer = new JsonObject { ["ok"] = true, ["commands"] = commands }.ToJsonString();
    }
    else if (!(request.HttpMethod == "POST" && (path == "events" ||
        (segments.Length == 3 && segments[0] == "commands" && segments[2] == "result"))))
    {
        status = 404;
        answer = "Not found: " + request.HttpMethod + " " + path;
    }

    var bytes = Encoding.UTF8.GetBytes(answer);
    context.Response.StatusCode = status;
    context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    context.Response.Close();
}

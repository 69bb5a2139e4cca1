// Stand-in for the YandexEda service. Usage: YandexEdaService PORT CODE[,CODE...] [MESSAGES_FILE]
// Setup: POST /connect {code, organization_id, terminal_id} answers settings, a hash and an access
// token for a known code (401 unknown, 403 used); GET /settings with that token in Authorization
// answers the settings again (401 otherwise). Link: /ws accepts a plug-in only with an issued token,
// relays to it each line of the messages file and of standard input (one JSON document a line, sent
// in frames of at most 1000 bytes), and prints "RECV <message>" for each message the plug-in sends.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;

var port = int.Parse(args[0]);
var codes = new HashSet<string>(args[1].Split(','));
var messagesFile = args.Length > 2 ? args[2] : null;
var usedCodes = new HashSet<string>();
var issued = new ConcurrentDictionary<string, Dictionary<string, string>>();
var sockets = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();
var outgoing = new BlockingCollection<string>();

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");
app.UseWebSockets();

app.MapPost("/connect", (ConnectRequest request) =>
{
    lock (usedCodes)
    {
        if (request?.code == null || !codes.Contains(request.code))
            return Results.StatusCode(401);
        if (!usedCodes.Add(request.code))
            return Results.StatusCode(403);
    }
    var settings = new Dictionary<string, string>
    {
        ["server"] = $"ws://127.0.0.1:{port}/ws",
        ["pos_id"] = "pos-" + request.terminal_id
    };
    var token = Guid.NewGuid().ToString("N");
    issued[token] = settings;
    Console.WriteLine($"CONNECT {request.code} {request.organization_id} {request.terminal_id}");
    return Results.Json(new { settings, hash = token.Substring(0, 8), access_token = token });
});

app.MapGet("/settings", (HttpRequest request) =>
    issued.TryGetValue(request.Headers.Authorization.ToString(), out var settings)
        ? Results.Json(new { settings })
        : Results.StatusCode(401));

app.Map("/ws", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest || !issued.ContainsKey(context.Request.Headers.Authorization.ToString()))
    {
        Console.WriteLine("REFUSED");
        context.Response.StatusCode = 401;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    sockets[socket] = new SemaphoreSlim(1);
    Console.WriteLine("CONNECTED " + context.Request.QueryString);
    if (messagesFile != null)
        foreach (var line in File.ReadAllLines(messagesFile).Where(l => l.Trim().Length > 0))
            await Send(socket, line);
    var buffer = new byte[65536];
    var message = new MemoryStream();
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
                break;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                Console.WriteLine("RECV " + Encoding.UTF8.GetString(message.ToArray()));
                message.SetLength(0);
            }
        }
    }
    catch (WebSocketException)
    {
    }
    sockets.TryRemove(socket, out _);
    Console.WriteLine("CLOSED " + socket.CloseStatusDescription);
});

async Task Send(WebSocket socket, string text)
{
    var bytes = Encoding.UTF8.GetBytes(text);
    var gate = sockets[socket];
    await gate.WaitAsync();
    try
    {
        for (var offset = 0; offset < bytes.Length; offset += 1000)
            await socket.SendAsync(new ArraySegment<byte>(bytes, offset, Math.Min(1000, bytes.Length - offset)), WebSocketMessageType.Text, offset + 1000 >= bytes.Length, CancellationToken.None);
    }
    finally
    {
        gate.Release();
    }
}

// Standard input is relayed to every connected plug-in; a line that arrives before any plug-in
// is connected waits for one.
_ = Task.Run(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
        outgoing.Add(line);
});
_ = Task.Run(async () =>
{
    foreach (var line in outgoing.GetConsumingEnumerable())
    {
        while (sockets.IsEmpty)
            await Task.Delay(50);
        foreach (var socket in sockets.Keys)
            await Send(socket, line);
    }
});

await app.StartAsync();
Console.WriteLine("LISTENING " + port);
await app.WaitForShutdownAsync();

record ConnectRequest(string code, string organization_id, string terminal_id);

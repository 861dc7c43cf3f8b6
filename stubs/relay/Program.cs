// Stand-in for the room relay server that WebSocketService talks to. Sockets on /ws/room/{roomId}
// join the room their JOIN_ROOM names; pushes go on to the other sockets of that room as
// broadcasts, with the encrypted envelope untouched (the relay has no key). Listens where --urls says.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
app.UseWebSockets();

var members = new ConcurrentDictionary<WebSocket, Member>();

app.Map("/ws/room/{roomId}", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
    var member = new Member(socket);
    members[socket] = member;
    try
    {
        string json;
        while ((json = await ReceiveMessage(socket)) != null)
        {
            JsonObject pkt = JsonNode.Parse(json) as JsonObject;
            string type = (string)pkt?["type"];
            if (type == "JOIN_ROOM")
            {
                member.RoomId = (string)pkt["roomId"];
                member.Device = pkt["device"]?.DeepClone();
                await member.Send(new JsonObject { ["type"] = "AUTH_ACK", ["roomId"] = member.RoomId, ["roomPeerCount"] = RoomOf(member.RoomId).Count });
                await SendPeerList(member.RoomId);
            }
            else if (type == "DEVICE_PING" && member.Device is JsonObject device)
            {
                device["lastPing"] = pkt["timestamp"]?.DeepClone();
            }
            else if ((type == "CLIPBOARD_PUSH" || type == "QUICK_DROP_PUSH") && member.RoomId != null)
            {
                var broadcast = new JsonObject
                {
                    ["type"] = type.Replace("_PUSH", "_BROADCAST"),
                    ["roomId"] = member.RoomId,
                    ["metadata"] = pkt["metadata"]?.DeepClone(),
                    ["encrypted"] = pkt["encrypted"]?.DeepClone(),
                    ["timestamp"] = pkt["timestamp"]?.DeepClone()
                };
                foreach (Member other in RoomOf(member.RoomId).Where(m => m != member)) await other.Send(broadcast);
            }
        }
    }
    catch (WebSocketException) { }
    finally
    {
        members.TryRemove(socket, out _);
        if (member.RoomId != null) await SendPeerList(member.RoomId);
    }
});

app.Run();

List<Member> RoomOf(string roomId) => members.Values.Where(m => m.RoomId == roomId).ToList();

async Task SendPeerList(string roomId)
{
    List<Member> room = RoomOf(roomId);
    var peers = new JsonArray(room.Select(m => m.Device?.DeepClone()).ToArray());
    foreach (Member m in room) await m.Send(new JsonObject { ["type"] = "PEER_LIST", ["roomId"] = roomId, ["peers"] = peers.DeepClone() });
}

// One whole message, however many frames it spans; null once the socket closes.
static async Task<string> ReceiveMessage(WebSocket socket)
{
    var buffer = new byte[65536];
    using var message = new MemoryStream();
    WebSocketReceiveResult result;
    do
    {
        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
        if (result.MessageType == WebSocketMessageType.Close)
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
            return null;
        }
        message.Write(buffer, 0, result.Count);
    } while (!result.EndOfMessage);
    return Encoding.UTF8.GetString(message.ToArray());
}

class Member(WebSocket socket)
{
    // JSON as browsers write it: "+" of the base64 ciphertext stays "+", not "\u002B".
    private static readonly JsonSerializerOptions Unescaped = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
    public string RoomId { get; set; }
    public JsonNode Device { get; set; }

    public async Task Send(JsonObject packet)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(packet.ToJsonString(Unescaped));
        await sendLock.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open) await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally
        {
            sendLock.Release();
        }
    }
}

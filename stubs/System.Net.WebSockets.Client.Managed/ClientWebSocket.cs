// Stand-in for System.Net.WebSockets.Managed.ClientWebSocket (package System.Net.WebSockets.Client.Managed,
// not served here): the members the plug-in calls, handing on to the framework's ClientWebSocket.
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.WebSockets.Managed
{
    public sealed class ClientWebSocket : IDisposable
    {
        readonly System.Net.WebSockets.ClientWebSocket inner = new System.Net.WebSockets.ClientWebSocket();

        public ClientWebSocketOptions Options => inner.Options;
        public WebSocketState State => inner.State;

        public Task ConnectAsync(Uri uri, CancellationToken token) => inner.ConnectAsync(uri, token);
        public Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken token) => inner.ReceiveAsync(buffer, token);
        public Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType type, bool endOfMessage, CancellationToken token) => inner.SendAsync(buffer, type, endOfMessage, token);
        public Task CloseAsync(WebSocketCloseStatus status, string description, CancellationToken token) => inner.CloseAsync(status, description, token);
        public void Dispose() => inner.Dispose();
    }
}

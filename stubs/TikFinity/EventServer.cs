// Stand-in for TikFinity, the desktop app that serves TikTok LIVE events on a local WebSocket,
// not TikFinity itself: it accepts WebSocket clients and sends each message it is given to all
// of them as one frame. It sends no events of its own.
using System.Net;
using System.Net.WebSockets;
using System.Text;

namespace TikFinity
{
    public sealed class EventServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<WebSocket> clients = new List<WebSocket>();
        private readonly Action<string> report;

        /// <summary>Listens on the URL's host, port and path, e.g. ws://localhost:21213/.</summary>
        public EventServer(Uri url, Action<string> report)
        {
            this.report = report;
            listener.Prefixes.Add("http://" + url.Authority + url.AbsolutePath);
            listener.Start();
            _ = AcceptAsync();
        }

        public int Clients { get { lock (clients) return clients.Count; } }

        private async Task AcceptAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }
                if (context.Request.IsWebSocketRequest) _ = ServeAsync(context);
                else { context.Response.StatusCode = 400; context.Response.Close(); }
            }
        }

        private async Task ServeAsync(HttpListenerContext context)
        {
            string peer = context.Request.RemoteEndPoint.ToString();
            WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            lock (clients) clients.Add(socket);
            report("connected " + peer);
            try
            {
                // Reading notices the client's close, which is answered, or its loss.
                byte[] buffer = new byte[4096];
                while ((await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close) { }
                if (socket.State == WebSocketState.CloseReceived) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (WebSocketException) { }
            lock (clients) clients.Remove(socket);
            report("disconnected " + peer);
        }

        public int Send(string text) { return Send(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text); }

        /// <summary>Sends one whole message to every open client and returns how many got it.</summary>
        public int Send(byte[] message, WebSocketMessageType type)
        {
            int sent = 0;
            lock (clients)
                foreach (WebSocket socket in clients)
                {
                    try { socket.SendAsync(message, type, true, CancellationToken.None).Wait(); sent++; }
                    catch (AggregateException) { }
                }
            return sent;
        }

        /// <summary>Closes every client, waits up to 2 s for them to go, and stops listening.</summary>
        public void Dispose()
        {
            lock (clients)
                foreach (WebSocket socket in clients)
                    try { socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(); }
                    catch (AggregateException) { }
            SpinWait.SpinUntil(() => Clients == 0, 2000);
            listener.Close();
        }
    }
}

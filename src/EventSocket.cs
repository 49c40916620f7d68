/*
 * Keeps one background WebSocket connection and reassembles text frames into whole messages for a
 * callback. After any drop or error it reconnects 3 seconds later, until disposed. Start launches
 * a single worker. Dispose cancels the shared token, which also aborts a socket blocked in connect
 * or read, and disposes the token source once the worker ends. Deliveries check the disposed flag
 * under the same gate, so once Dispose has set it, no further message reaches the callback.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ValvoDex.EggingOn
{
    /// <summary>Text-only receiver with cancellable stop handling and reconnect.</summary>
    internal sealed class EventSocket : IDisposable
    {
        private const int MaxMessageBytes = 1024 * 1024;
        /// <summary>
        /// With throwOnInvalidBytes set, bad bytes raise DecoderFallbackException instead of being
        /// silently replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly Uri url;
        private readonly Action<string> receive;
        private readonly Action<string> audit;
        private readonly Action<string> debug;
        private readonly object gate = new object();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private Task worker;
        private bool disposed;

        public EventSocket(Uri url, Action<string> receive, Action<string> audit, Action<string> debug)
        {
            this.url = url; this.receive = receive; this.audit = audit; this.debug = debug;
        }

        public void Start()
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("EventSocket");
                // Repeated Start calls reuse the existing worker.
                if (worker == null) worker = Task.Run(() => RunAsync(stop.Token));
            }
        }

        private async Task RunAsync(CancellationToken token)
        {
            // Only the scheme, host and port are logged, so any path or query in the URL never
            // reaches the audit log.
            string server = url.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped);
            while (!token.IsCancellationRequested)
            {
                bool connected = false;
                try
                {
                    using (ClientWebSocket socket = new ClientWebSocket())
                    using (token.Register(socket.Abort))
                    {
                        debug.Invoke("Connecting to TikFinity at " + server);
                        await socket.ConnectAsync(url, token).ConfigureAwait(false);
                        connected = true;
                        audit.Invoke("Connected to TikFinity at " + server);
                        await ReadAsync(socket, token).ConfigureAwait(false);
                    }
                }
                catch (Exception exception) when (!token.IsCancellationRequested)
                {
                    audit.Invoke("TikFinity connection error at " + server + ": " + exception.Message);
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                }
                finally
                {
                    if (connected) audit.Invoke("Disconnected from TikFinity at " + server);
                }
                // The delay is cancellable, so Dispose ends the loop at once instead of waiting
                // out the 3 seconds.
                try { await Task.Delay(3000, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        private async Task ReadAsync(ClientWebSocket socket, CancellationToken token)
        {
            // Cancellation aborts the socket while this read is parked.
            byte[] chunk = new byte[8192];
            ArraySegment<byte> buffer = new ArraySegment<byte>(chunk);
            using (MemoryStream message = new MemoryStream())
            {
                bool discard = false;
                while (!token.IsCancellationRequested)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", token).ConfigureAwait(false);
                        return;
                    }
                    // A binary frame or an oversize message sets discard. The remaining fragments
                    // are then dropped until EndOfMessage, and the state resets for the next
                    // message.
                    if (result.MessageType != WebSocketMessageType.Text) discard = true;
                    // Example: 1,045,000 bytes already buffered plus an 8192-byte fragment exceeds
                    // 1,048,576, so the whole message is dropped.
                    if (!discard && message.Length + result.Count > MaxMessageBytes)
                    {
                        audit.Invoke("Ignored a TikFinity message larger than 1 MiB");
                        discard = true;
                    }
                    if (!discard) message.Write(chunk, buffer.Offset, result.Count);
                    if (!result.EndOfMessage) continue;
                    if (!discard)
                    {
                        try
                        {
                            // Strict UTF-8 rejects malformed bytes, preserving valid viewer text.
                            string text = Utf8.GetString(message.GetBuffer(), 0, (int)message.Length);
                            // A message completed while Dispose is running is dropped rather than
                            // delivered.
                            lock (gate) { if (!disposed) receive.Invoke(text); }
                        }
                        catch (DecoderFallbackException)
                        {
                            audit.Invoke("Ignored invalid UTF-8 from TikFinity");
                        }
                    }
                    message.SetLength(0);
                    discard = false;
                }
            }
        }

        public void Dispose()
        {
            Task current;
            lock (gate)
            {
                // Second and later calls return immediately.
                if (disposed) return;
                disposed = true;
                current = worker;
            }
            stop.Cancel();
            if (current == null) { stop.Dispose(); return; }
            // The token source is disposed only after the worker finishes, so its registrations
            // and the pending delay never see a disposed source.
            current.ContinueWith(_ => stop.Dispose(), TaskScheduler.Default);
        }
    }
}

// Stand-in for the WebSocket plug-in (namespace Socket): a real client over System.Net.WebSockets.ClientWebSocket.
// The receive task queues messages and errors; EngineLoop.Tick hands them to the main thread, where the game polls them.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace Socket
{
    public partial class WebSocket
    {
        readonly Uri url;
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly ConcurrentQueue<byte[]> inbox = new ConcurrentQueue<byte[]>();
        readonly Queue<byte[]> messages = new Queue<byte[]>();
        volatile string pendingError;
        Task sending = Task.CompletedTask;
        readonly object sendLock = new object();
        bool hooked;

        public WebSocket(Uri url) { this.url = url; }

        /// <summary>The last error, set on the main thread; null while all is well.</summary>
        public string error { get; private set; }

        /// <summary>A coroutine: ends when the socket is open, or has failed (then `error` is set).</summary>
        public IEnumerator Connect()
        {
            if (!hooked) { hooked = true; EngineLoop.Tick += Drain; }
            Task connecting;
            try
            {
                var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                connecting = socket.ConnectAsync(url, CancellationTokenSource.CreateLinkedTokenSource(cancel.Token, timeout.Token).Token);
            }
            catch (Exception ex) { error = ex.Message; yield break; }
            while (!connecting.IsCompleted) yield return null;
            if (connecting.IsFaulted || connecting.IsCanceled || socket.State != WebSocketState.Open)
            {
                error = connecting.Exception?.GetBaseException().Message ?? "connection failed";
                yield break;
            }
            _ = Task.Run(Receive);
        }

        async Task Receive()
        {
            var buffer = new byte[8192];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    using (var ms = new MemoryStream())
                    {
                        WebSocketReceiveResult r;
                        do
                        {
                            r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token);
                            if (r.MessageType == WebSocketMessageType.Close) { pendingError = "closed by server"; return; }
                            ms.Write(buffer, 0, r.Count);
                        } while (!r.EndOfMessage);
                        inbox.Enqueue(ms.ToArray());
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { pendingError = ex.Message; }
        }

        void Drain()
        {
            while (inbox.TryDequeue(out var m)) messages.Enqueue(m);
            if (pendingError != null && error == null && messages.Count == 0) error = pendingError;
        }

        public void Send(byte[] data)
        {
            if (socket.State != WebSocketState.Open) return;
            lock (sendLock)
                sending = sending.ContinueWith(_ => socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, cancel.Token)).Unwrap()
                    .ContinueWith(t => { if (t.IsFaulted) pendingError = t.Exception.GetBaseException().Message; });
        }
        public void SendString(string str) => Send(Encoding.UTF8.GetBytes(str));

        /// <summary>The next received message, or null when none is waiting.</summary>
        public byte[] Recv() => messages.Count > 0 ? messages.Dequeue() : null;
        public string RecvString() { var m = Recv(); return m == null ? null : Encoding.UTF8.GetString(m); }

        public void Close()
        {
            if (hooked) { hooked = false; EngineLoop.Tick -= Drain; }
            var s = socket;
            _ = Task.Run(async () =>
            {
                try
                {
                    if (s.State == WebSocketState.Open)
                        await s.CloseAsync(WebSocketCloseStatus.NormalClosure, "", new CancellationTokenSource(2000).Token);
                }
                catch { }
                cancel.Cancel();
                s.Dispose();
            });
        }
    }
}

using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UR
{
    /// <summary>
    /// Tiny loopback HTTP server that catches the OAuth redirect on desktop.
    ///
    /// Flow: Start() binds 127.0.0.1 on a free port and waits; the caller opens
    /// the browser WITH the redirect_uri pointing here; the browser returns to that
    /// URL carrying the code; we answer with a close-this-tab page and hand the
    /// code off on the main thread. Single-shot, loopback only, expires on its own.
    /// </summary>
    public static class LoopbackLogin
    {
        private const string Path = "/ur-login";
        /// <summary>
        /// 300000 ms is five minutes before the listener shuts itself down.
        /// </summary>
        private const int LifetimeMs = 300000;

        private static TcpListener listener;
        private static SynchronizationContext mainThread;

        /// <summary>Binds a free port, starts the one-shot listener, and returns
        /// the exact redirect URI to register as OAuth redirect_uri. Null if the
        /// port cannot be bound.</summary>
        public static string Start(Action<string, string> onCode)
        {
            // Stopping first means only one listener is active at a time.
            Stop();
            // Captured on the calling thread so the code is posted back to it. With no context
            // there, the code is never delivered.
            mainThread = SynchronizationContext.Current;
            try
            {
                // Port 0 lets the OS pick a free port, read back from LocalEndpoint.
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
            }
            catch (Exception)
            {
                listener = null;
                return null;
            }
            // The local copy ties the serve thread and the timer to this listener, so they stop
            // when a newer Start replaces it and cannot stop the newer one.
            TcpListener own = listener;
            int port = ((IPEndPoint)own.LocalEndpoint).Port;

            new Thread(() => Serve(own, onCode)) { IsBackground = true, Name = "LoopbackLogin" }.Start();
            new Timer(_ => { if (listener == own) Stop(); }, null, LifetimeMs, Timeout.Infinite);
            return "http://127.0.0.1:" + port + Path;
        }

        public static void Stop()
        {
            // Clearing the field before stopping ends the Serve loop condition. Stop also makes a
            // blocked AcceptTcpClient throw, which breaks the loop.
            TcpListener l = listener;
            listener = null;
            try { l?.Stop(); }
            catch { }
        }

        private static void Serve(TcpListener own, Action<string, string> onCode)
        {
            while (listener == own)
            {
                TcpClient client;
                try { client = own.AcceptTcpClient(); }
                catch { break; }

                using (client)
                    try
                    {
                        client.ReceiveTimeout = 5000;
                        NetworkStream stream = client.GetStream();
                        byte[] buf = new byte[8192];
                        // There is a single read, so the request line must arrive within the first
                        // 8192 bytes. n of 0 gives an empty head and a 404.
                        int n = stream.Read(buf, 0, buf.Length);
                        string head = Encoding.ASCII.GetString(buf, 0, Math.Max(0, n));
                        string reqLine = head.Split('\n')[0];
                        string[] parts = reqLine.Split(' ');
                        // "GET /ur-login?code=x HTTP/1.1" splits so that parts[1] is the target.
                        string target = parts.Length > 1 ? parts[1] : "";

                        if (!target.StartsWith(Path))
                        {
                            Respond(stream, "404 Not Found", "");
                            continue;
                        }

                        string code = Query(target, "code");
                        string state = Query(target, "state");
                        // Every request to the path gets the page, even one that carries no code.
                        Respond(stream, "200 OK", Page());
                        if (string.IsNullOrEmpty(code))
                            continue; // browser preflight/favicon: keep waiting

                        // Stopping before posting makes this single-shot: no later request can
                        // deliver a second code.
                        Stop();
                        if (mainThread != null)
                            mainThread.Post(_ => onCode(code, state), null);
                        break;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
            }
        }

        /// <summary>Localized "close this window" page, built by PreparePage.</summary>
        private static string page;

        /// <summary>Builds the localized "close this window" page.</summary>
        public static void PreparePage()
        {
            page = "<!doctype html><html><head><meta charset=\"utf-8\"><title>DalraRix</title></head>"
                 + "<body style=\"background:#0b0c10;color:#fff;font-family:sans-serif;text-align:center;padding-top:20vh\">"
                 + "<h2>DalraRix</h2><p>" + WebUtility.HtmlEncode(T.@_("You can close this window and "
                 + "come back on the application.")) + "</p></body></html>";
        }

        /// <summary>Pre-localized page (see PreparePage); plain fallback only if unset.</summary>
        private static string Page()
        {
            return page ?? "<!doctype html><html><body>DalraRix</body></html>";
        }

        private static void Respond(NetworkStream stream, string status, string html)
        {
            byte[] body = Encoding.UTF8.GetBytes(html);
            byte[] head = Encoding.ASCII.GetBytes(
                "HTTP/1.1 " + status + "\r\nContent-Type: text/html; charset=utf-8\r\n"
                + "Content-Length: " + body.Length + "\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private static string Query(string target, string key)
        {
            int i = target.IndexOf('?');
            if (i < 0)
                return null;
            foreach (string kv in target.Substring(i + 1).Split('&'))
            {
                int j = kv.IndexOf('=');
                // j > 0 skips pairs with an empty name. Example: "a=1&code=x%20y" gives "x y".
                if (j > 0 && kv.Substring(0, j) == key)
                    return Uri.UnescapeDataString(kv.Substring(j + 1).Replace('+', ' '));
            }
            return null;
        }
    }
}

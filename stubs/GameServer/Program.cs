// Plain stand-in for the game's server and its sign-in service, on this machine only.
// Answers the HTTP batch API (POST form field `requests` = JSON [{"call","params"}], reply
// {call: {data, errors}}), the status page, the auth.* calls and the web login page, and the
// realtime WebSocket (ticket, ping/pong, pushed events). Replies come from data/<call>.json: one
// reply, or a list of replies given in order with the last repeating; a call with no file gets an
// empty data. Every call is printed with its params.
// A reply file may instead step on the player's own calls:
//   {"key": "id", "steps": {"battles.playCard": 1, "battles.forfeit": 9}, "replies": [...] or {"<id>": [...], "*": [...]}}
// gives the reply at the sum of the steps of the named calls the player made before (with the same value
// of the "key" param, when there is one; the last reply repeating), out of the list for that key value (else "*").
// A step may count the calls with given params instead (whatever their key value): "steps": {"teambattles.forfeit":
// {"if": {"teamBattleID": 7001}, "step": 9}}.
// In any reply, {"$param": "name"} stands for the value of that param of the call.
// data/socket-events.json lists pushes: [{"after": seconds, "code", "values"}], sent in order after the socket
// is validated (code 20); an entry with "on": "<call>" is sent instead to the caller's socket after each such
// call, when its "if" params (if any) are those of the call and its "when": {"<call>": {params}} (if any) holds
// for the player's latest call of that name, unless an "until": "<call>" came in between. In its values,
// {"$reply": "a.b"} is that field of the call's reply data, "{now}" in a text the time in unix seconds, and "{$name}"
// in a text the call's param of that name as JSON (a text in quotes: "{\"message\":{$message}}").
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var url = args.FirstOrDefault(a => a.StartsWith("http")) ?? Environment.GetEnvironmentVariable("GAME_SERVER_URL") ?? "http://127.0.0.1:5080";
            var dataDir = Environment.GetEnvironmentVariable("GAME_SERVER_DATA") ?? Path.Combine(AppContext.BaseDirectory, "data");
            var app = Build(url, dataDir);
            app.Run();
        }

        public static WebApplication Build(string url, string dataDir)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            var app = builder.Build();
            var server = new Server(dataDir, url);
            app.UseWebSockets();
            app.MapPost("/api", server.Batch);
            app.MapGet("/api/clientdata/", ctx => server.Reply(ctx, server.Load("status")));
            app.MapGet("/login", server.WebLogin);
            app.MapGet("/{**path}", ctx => server.Page(ctx));
            app.Map("/socket", server.Socket);
            return app;
        }
    }

    public class Server
    {
        readonly string dataDir, baseUrl;
        readonly byte[] secret = Encoding.UTF8.GetBytes(Environment.GetEnvironmentVariable("GAME_SERVER_SECRET") ?? "stand-in-secret");
        readonly ConcurrentDictionary<string, int> served = new ConcurrentDictionary<string, int>();
        // web login: state -> (code challenge, granted code)
        readonly ConcurrentDictionary<string, (string challenge, string code)> logins = new ConcurrentDictionary<string, (string, string)>();
        readonly ConcurrentDictionary<string, string> codes = new ConcurrentDictionary<string, string>();
        readonly ConcurrentDictionary<string, long> tickets = new ConcurrentDictionary<string, long>();
        readonly ConcurrentDictionary<long, Func<string, Task>> sockets = new ConcurrentDictionary<long, Func<string, Task>>();
        // each player's socket frames: V2 JSON or V1 words
        readonly ConcurrentDictionary<long, bool> formats = new ConcurrentDictionary<long, bool>();
        // every call each player made, in order: what stepped replies and pushes after a call read
        readonly ConcurrentDictionary<long, List<(string name, JsonNode p)>> history = new ConcurrentDictionary<long, List<(string, JsonNode)>>();
        long nextPlayer = Environment.TickCount64 % 100000 + 1000;

        public Server(string dataDir, string baseUrl) { this.dataDir = dataDir; this.baseUrl = baseUrl.TrimEnd('/'); }

        static void Log(string line) { lock (Console.Out) Console.WriteLine("[server] " + line); }

        public JsonNode Load(string name)
        {
            var path = Path.Combine(dataDir, name + ".json");
            // a variant folder (GAME_SERVER_DATA) holds only the replies that differ from the sample data
            if (!File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, "data", name + ".json");
            if (!File.Exists(path)) return null;
            var node = JsonNode.Parse(File.ReadAllText(path));
            if (node is JsonArray list && name != "socket-events")
            {
                int i = served.AddOrUpdate(name, 0, (_, n) => n + 1);
                return list.Count == 0 ? null : list[Math.Min(i, list.Count - 1)]?.DeepClone();
            }
            return node;
        }

        public Task Reply(HttpContext ctx, JsonNode node)
        {
            ctx.Response.ContentType = "application/json";
            return ctx.Response.WriteAsync((node ?? new JsonObject()).ToJsonString());
        }

        public Task Page(HttpContext ctx)
        {
            Log("GET " + ctx.Request.Path + ctx.Request.QueryString);
            ctx.Response.ContentType = "text/html";
            return ctx.Response.WriteAsync("<html><body><p>Game server stand-in.</p></body></html>");
        }

        // ---- tokens: "kind|player|expiry" signed with the server's secret, so they outlive a restart ----
        string Token(string kind, long player, long lifetime)
        {
            var body = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{kind}|{player}|{DateTimeOffset.UtcNow.ToUnixTimeSeconds() + lifetime}"));
            return body + "." + Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(body)));
        }

        long? Check(string token, string kind)
        {
            if (string.IsNullOrEmpty(token)) return null;
            var parts = token.Split('.');
            if (parts.Length != 2 || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(parts[1]),
                Encoding.UTF8.GetBytes(Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(parts[0])))))) return null;
            var f = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])).Split('|');
            if (f[0] != kind || long.Parse(f[2]) < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            return long.Parse(f[1]);
        }

        JsonObject Tokens(long player) => new JsonObject
        {
            ["accessToken"] = Token("access", player, 3600),
            ["refreshToken"] = Token("refresh", player, 30 * 86400),
            ["accessTokenExpiresIn"] = 3600,
        };

        static JsonObject Errors(int id, string message) => new JsonObject
        {
            ["data"] = new JsonObject(),
            ["errors"] = new JsonArray(new JsonObject { ["id"] = id, ["errorCode"] = 1, ["message"] = message }),
        };

        static JsonObject Ok(JsonNode data) => new JsonObject { ["data"] = data ?? new JsonObject() };

        static string Str(JsonNode p, string key) => p is JsonObject o && o[key] != null ? o[key].ToString() : null;

        public async Task Batch(HttpContext ctx)
        {
            var form = await ctx.Request.ReadFormAsync();
            var calls = JsonNode.Parse(form["requests"].ToString() ?? "[]") as JsonArray ?? new JsonArray();
            var auth = ctx.Request.Headers.Authorization.ToString();
            long? player = auth.StartsWith("Bearer ") ? Check(auth.Substring(7), "access") : null;
            bool authOnly = calls.All(c => (Str(c, "call") ?? "").StartsWith("auth."));
            foreach (var c in calls) Log($"{Str(c, "call")} {c?["params"]?.ToJsonString() ?? "null"}" + (authOnly || player != null ? "" : "  -> 401"));
            if (!authOnly && player == null) { ctx.Response.StatusCode = 401; return; }

            var reply = new JsonObject();
            var pushes = new List<Func<Task>>();
            foreach (var c in calls)
            {
                var name = Str(c, "call");
                if (name == null || reply.ContainsKey(name)) continue;
                var p = c["params"];
                reply[name] = Answer(name, p, player ?? 0);
                int seq = Record(player ?? 0, name, p);
                var data = reply[name]?["data"];
                pushes.Add(() => After(name, p, data, player ?? 0, seq));
            }
            await Reply(ctx, reply);
            foreach (var push in pushes) _ = push();
        }

        JsonNode Answer(string name, JsonNode p, long player)
        {
            switch (name)
            {
                case "auth.register":
                    return Ok(Tokens(Interlocked.Increment(ref nextPlayer)));
                case "auth.refresh":
                    var who = Check(Str(p, "refreshToken"), "refresh");
                    return who == null ? Errors(4, "Session expired") : Ok(Tokens(who.Value));
                case "auth.checkLogin":
                    var state = Str(p, "state") ?? "";
                    return logins.TryGetValue(state, out var l) && l.code != null
                        ? Ok(new JsonObject { ["status"] = "granted", ["code"] = l.code })
                        : Ok(new JsonObject { ["status"] = "pending" });
                case "auth.exchangeToken":
                    var code = Str(p, "code") ?? "";
                    if (!codes.TryRemove(code, out var challenge)) return Errors(1, "Unknown code");
                    var verifier = Str(p, "verifier") ?? "";
                    var hashed = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    return hashed == challenge ? Ok(Tokens(Interlocked.Increment(ref nextPlayer))) : Errors(1, "Verifier does not match");
                case "general.loginToSocketServer":
                    var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                    tickets[ticket] = player;
                    return Ok(new JsonObject { ["ticket"] = ticket });
            }
            var stored = Load(name);
            if (stored is JsonObject s && s.ContainsKey("replies")) stored = Stepped(s, p, player);
            stored = Echo(stored, p);
            if (stored is JsonObject o && (o.ContainsKey("data") || o.ContainsKey("errors"))) return stored;
            return Ok(stored);
        }

        int Record(long player, string name, JsonNode p)
        {
            var calls = history.GetOrAdd(player, _ => new List<(string, JsonNode)>());
            lock (calls) { calls.Add((name, p?.DeepClone())); return calls.Count - 1; }
        }

        List<(string name, JsonNode p)> History(long player)
        {
            var calls = history.GetOrAdd(player, _ => new List<(string, JsonNode)>());
            lock (calls) return calls.ToList();
        }

        /// <summary>The reply at the sum of the steps of the player's calls so far (see the header).</summary>
        JsonNode Stepped(JsonObject file, JsonNode p, long player)
        {
            var key = Str(file, "key");
            var value = key == null ? null : Str(p, key);
            var replies = file["replies"];
            if (replies is JsonObject byKey) replies = (value != null ? byKey[value] : null) ?? byKey["*"];
            if (replies is not JsonArray list || list.Count == 0) return null;
            int index = 0;
            if (file["steps"] is JsonObject steps)
                foreach (var (name, q) in History(player))
                {
                    var only = steps[name] as JsonObject;
                    if (only != null ? Matches(only["if"], q) : steps[name] != null && (key == null || Str(q, key) == value))
                        index += (only?["step"] ?? steps[name]).GetValue<int>();
                }
            return list[Math.Min(index, list.Count - 1)]?.DeepClone();
        }

        /// <summary>{"$param": "name"} anywhere in a reply: that param's value.</summary>
        static JsonNode Echo(JsonNode node, JsonNode p)
        {
            if (node is JsonObject o)
            {
                if (o.Count == 1 && o["$param"] != null) return p?[o["$param"].ToString()]?.DeepClone();
                foreach (var k in o.Select(kv => kv.Key).ToList()) if (Echo(o[k], p) is var v && v != o[k]) o[k] = v;
            }
            else if (node is JsonArray a)
                for (int i = 0; i < a.Count; i++) if (Echo(a[i], p) is var v && v != a[i]) a[i] = v;
            return node;
        }

        static bool Matches(JsonNode want, JsonNode p)
            => want is not JsonObject o || o.All(kv => Str(p, kv.Key) == kv.Value?.ToString());

        /// <summary>The pushes of data/socket-events.json that follow this call (see the header), to the caller's socket.</summary>
        async Task After(string name, JsonNode p, JsonNode reply, long player, int seq)
        {
            if (Load("socket-events") is not JsonArray list) return;
            var calls = History(player);
            var events = list.Where(e => Str(e, "on") == name && Matches(e["if"], p)
                && (e["when"] is not JsonObject when || when.All(w => calls.LastOrDefault(c => c.name == w.Key) is var last && last.name != null && Matches(w.Value, last.p))))
                .Select(e => e.DeepClone()).ToList();
            foreach (var e in events)
            {
                var after = e["after"]?.GetValue<double>() ?? 0;
                if (after > 0) await Task.Delay(TimeSpan.FromSeconds(after));
                var until = Str(e, "until");
                if (until != null && History(player).Skip(seq + 1).Any(c => c.name == until)) continue;
                if (e["values"] is JsonArray values)
                    for (int i = 0; i < values.Count; i++)
                        if (values[i] is JsonObject r && r["$reply"] != null) values[i] = Field(reply, r["$reply"].ToString());
                        else if (values[i]?.GetValueKind() == JsonValueKind.String) values[i] = (p as JsonObject ?? new JsonObject()).Aggregate(values[i].ToString().Replace("{now}", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString()),
                            (text, param) => text.Replace("{$" + param.Key + "}", param.Value?.ToJsonString() ?? "null"));
                if (sockets.TryGetValue(player, out var send)) await Send(player, send, e);
            }
        }

        static JsonNode Field(JsonNode node, string path)
        {
            foreach (var part in path.Split('.')) node = node?[part];
            return node?.DeepClone();
        }

        /// <summary>The sign-in stand-in: opening the login page grants its state.</summary>
        public Task WebLogin(HttpContext ctx)
        {
            var q = ctx.Request.Query;
            string state = q["state"], challenge = q["code_challenge"], redirect = q["redirect_uri"];
            Log("GET /login " + ctx.Request.QueryString);
            if (string.IsNullOrEmpty(state)) { ctx.Response.StatusCode = 400; return Task.CompletedTask; }
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
            logins[state] = (challenge, code);
            codes[code] = challenge;
            if (!string.IsNullOrEmpty(redirect))
            {
                ctx.Response.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(state));
                return Task.CompletedTask;
            }
            ctx.Response.ContentType = "text/html";
            return ctx.Response.WriteAsync("<html><body><p>Signed in. You can go back to the game.</p></body></html>");
        }

        /// <summary>The realtime socket: V2 JSON frames ({"type":"ticket"}, ping/pong, {code, values}) or V1 words.</summary>
        public async Task Socket(HttpContext ctx)
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var gate = new SemaphoreSlim(1);
            async Task Send(string text)
            {
                await gate.WaitAsync();
                try { if (ws.State == WebSocketState.Open) await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
                finally { gate.Release(); }
            }
            long player = -1; bool v2 = true;
            var buffer = new byte[64 * 1024];
            while (ws.State == WebSocketState.Open)
            {
                var sb = new StringBuilder();
                WebSocketReceiveResult r;
                do
                {
                    try { r = await ws.ReceiveAsync(buffer, CancellationToken.None); }
                    catch (WebSocketException) { r = null; break; }
                    if (r.MessageType == WebSocketMessageType.Close) { r = null; break; }
                    sb.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                } while (!r.EndOfMessage);
                if (r == null) break;
                var msg = sb.ToString();
                JsonNode frame = null;
                try { if (msg.StartsWith("{")) frame = JsonNode.Parse(msg); } catch (JsonException) { }
                var type = Str(frame, "type");
                if (type != "ping" && msg != "ping") Log("socket <- " + msg);
                if (type == "ping" || msg == "ping") await Send(v2 && frame != null ? "{\"type\":\"pong\"}" : "pong");
                else if (type == "ticket" || msg.StartsWith("id_player:"))
                {
                    v2 = type == "ticket";
                    if (v2 && !tickets.TryRemove(Str(frame, "ticket") ?? "", out player)) { await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "bad ticket", CancellationToken.None); break; }
                    if (!v2) long.TryParse(msg.Substring(10), out player);
                    formats[player] = v2; sockets[player] = Send;
                    _ = Push(player, Send);
                }
                else if (type == "toclient" || msg.StartsWith("toclient:"))
                {
                    long to; string relay;
                    if (frame != null) { to = frame["to"].GetValue<long>(); relay = new JsonObject { ["code"] = frame["code"]?.DeepClone(), ["values"] = frame["values"]?.DeepClone() }.ToJsonString(); }
                    else { var f = msg.Split(':', 4); long.TryParse(f[1], out to); relay = f.Length > 3 ? f[2] + ":" + f[3] : f[2]; }
                    if (sockets.TryGetValue(to, out var target)) await target(relay);
                }
            }
            if (player >= 0) sockets.TryRemove(player, out _);
        }

        /// <summary>Pushes the validation (code 20) and then the entries of data/socket-events.json with no "on": [{"after": seconds, "code", "values"}].</summary>
        async Task Push(long player, Func<string, Task> send)
        {
            var events = new List<JsonNode> { new JsonObject { ["code"] = 20, ["values"] = new JsonArray() } };
            if (Load("socket-events") is JsonArray list) events.AddRange(list.Where(e => e?["on"] == null).Select(e => e.DeepClone()));
            foreach (var e in events)
            {
                var after = e["after"]?.GetValue<double>() ?? 0;
                if (after > 0) await Task.Delay(TimeSpan.FromSeconds(after));
                await Send(player, send, e);
            }
        }

        async Task Send(long player, Func<string, Task> send, JsonNode e)
        {
            var v2 = formats[player];
            var values = (e["values"] as JsonArray ?? new JsonArray()).Select(v => v?.ToString() ?? "").ToList();
            var text = v2 ? new JsonObject { ["code"] = e["code"]?.DeepClone(), ["values"] = e["values"]?.DeepClone() ?? new JsonArray() }.ToJsonString()
                          : e["code"] + (values.Count > 0 ? ":" + string.Join(":", values) : "");
            Log($"socket -> {player} {text}");
            await send(text);
        }
    }
}

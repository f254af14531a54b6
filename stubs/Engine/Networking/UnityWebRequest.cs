// Stand-in for the engine's web requests (UnityEngine.Networking): real HTTP through HttpClient.
// The exchange runs on a worker task that only fills a plain Reply; the main thread applies it
// (to the handlers and the request) when the program reads isDone or at the next frame's tick.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET", kHttpVerbHEAD = "HEAD", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbCREATE = "CREATE", kHttpVerbDELETE = "DELETE";

        /// <summary>What the worker task brings back: no engine object is touched off the main thread.</summary>
        sealed class Reply
        {
            public long code;
            public byte[] body;
            public Dictionary<string, string> headers;
            public string error;
            public Result result;
        }

        static readonly HttpClient shared = NewClient(null);
        static readonly List<UnityWebRequest> pending = new List<UnityWebRequest>();
        static bool hooked;

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        Task<Reply> task;
        CancellationTokenSource cts;
        UnityWebRequestAsyncOperation op;
        volatile bool aborted;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        /// <summary>Seconds; 0 means no limit.</summary>
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeCertificateHandlerOnDispose { get; set; } = true;

        public long responseCode { get; private set; }
        public string error { get; private set; }
        Result _result;
        public Result result { get { Poll(); return _result; } }
        public bool isDone { get { Poll(); return _result != Result.InProgress; } }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name");
            requestHeaders[name] = value;
        }
        public string GetResponseHeader(string name) => responseHeaders != null && responseHeaders.TryGetValue(name, out var v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => responseHeaders == null ? null : new Dictionary<string, string>(responseHeaders);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (task != null || op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.poll = Poll;
            if (aborted) { Finish(new Reply { error = "Request aborted", result = Result.ConnectionError }); return op; }

            // everything the worker needs is copied here, on the main thread
            var req = BuildMessage(out var failure);
            if (req == null) { Finish(new Reply { error = failure, result = Result.ConnectionError }); return op; }
            cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            var client = certificateHandler == null ? shared : NewClient(certificateHandler);
            var token = cts.Token;
            bool isFile = req.RequestUri.IsFile;
            string path = isFile ? req.RequestUri.LocalPath : null;
            task = isFile ? Task.Run(() => ReadFile(path)) : Task.Run(() => Exchange(client, req, token, () => aborted));

            lock (pending) pending.Add(this);
            if (!hooked) { hooked = true; EngineLoop.Tick += PollAll; }
            return op;
        }

        HttpRequestMessage BuildMessage(out string failure)
        {
            failure = null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) { failure = "Cannot resolve destination host"; return null; }
            var msg = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), u);
            var body = uploadHandler?.data;
            if (body != null)
            {
                msg.Content = new ByteArrayContent((byte[])body.Clone());
                var ct = uploadHandler.contentType ?? "application/octet-stream";
                msg.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
            }
            foreach (var h in requestHeaders)
            {
                if (h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                {
                    if (msg.Content == null) msg.Content = new ByteArrayContent(Array.Empty<byte>());
                    msg.Content.Headers.Remove(h.Key);
                    msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                else if (!h.Key.Equals("Host", StringComparison.OrdinalIgnoreCase))
                    msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            return msg;
        }

        static HttpClient NewClient(CertificateHandler ch)
        {
            var handler = new HttpClientHandler { UseCookies = false, AllowAutoRedirect = true, MaxAutomaticRedirections = 32, AutomaticDecompression = DecompressionMethods.All };
            if (ch != null) handler.ServerCertificateCustomValidationCallback = (m, cert, chain, errors) => ch.Check(cert?.GetRawCertData(), errors == System.Net.Security.SslPolicyErrors.None);
            return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        static async Task<Reply> Exchange(HttpClient client, HttpRequestMessage req, CancellationToken token, Func<bool> wasAborted)
        {
            try
            {
                using (req)
                using (var resp = await client.SendAsync(req, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
                {
                    var r = new Reply { code = (long)resp.StatusCode, headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) };
                    foreach (var h in resp.Headers.Concat(resp.Content.Headers)) r.headers[h.Key] = string.Join(", ", h.Value);
                    r.body = await resp.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    if (r.code >= 400)
                    {
                        r.result = Result.ProtocolError;
                        r.error = "HTTP/1.1 " + r.code + " " + (resp.ReasonPhrase ?? ((HttpStatusCode)r.code).ToString());
                    }
                    else r.result = Result.Success;
                    return r;
                }
            }
            catch (OperationCanceledException)
            {
                return new Reply { result = Result.ConnectionError, error = wasAborted() ? "Request aborted" : "Request timeout" };
            }
            catch (HttpRequestException ex)
            {
                string e = ex.InnerException is System.Security.Authentication.AuthenticationException ? "Unable to complete SSL connection"
                         : ex.InnerException is System.Net.Sockets.SocketException se && se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound ? "Cannot resolve destination host"
                         : "Cannot connect to destination host";
                return new Reply { result = Result.ConnectionError, error = e };
            }
            catch (Exception ex) { return new Reply { result = Result.ConnectionError, error = ex.Message }; }
        }

        static Reply ReadFile(string path)
        {
            try { return new Reply { body = File.ReadAllBytes(path), result = Result.Success, headers = new Dictionary<string, string>() }; }
            catch (Exception) { return new Reply { result = Result.ConnectionError, error = "Cannot connect to destination host" }; }
        }

        /// <summary>Main thread: applies a finished exchange.</summary>
        void Poll()
        {
            if (task == null || _result != Result.InProgress || !task.IsCompleted) return;
            Finish(task.Result);
        }

        static void PollAll()
        {
            UnityWebRequest[] list;
            lock (pending) list = pending.ToArray();
            foreach (var r in list) r.Poll();
        }

        void Finish(Reply r)
        {
            lock (pending) pending.Remove(this);
            responseCode = r.code;
            responseHeaders = r.headers;
            error = r.error;
            var res = r.result;
            if (r.body != null && downloadHandler != null && (res == Result.Success || res == Result.ProtocolError))
            {
                downloadHandler.Receive(r.body, r.headers != null && r.headers.TryGetValue("Content-Type", out var ct) ? ct : null);
                if (res == Result.Success && downloadHandler.error != null) { res = Result.DataProcessingError; error = downloadHandler.error; }
            }
            _result = res;
            op?.Complete();
        }

        public void Abort()
        {
            if (aborted || (task != null && _result != Result.InProgress)) return;
            aborted = true;
            cts?.Cancel();
            if (task == null) _result = Result.ConnectionError;
        }

        public void Dispose()
        {
            if (task != null && !task.IsCompleted) { aborted = true; cts?.Cancel(); }
            lock (pending) pending.Remove(this);
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
            if (disposeCertificateHandlerOnDispose) certificateHandler?.Dispose();
        }

        // ---- factories ----
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Put(string uri, byte[] bodyData)
            => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        public static UnityWebRequest Put(string uri, string bodyData)
            => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(bodyData ?? "")));
        public static UnityWebRequest Post(string uri, string postData, string contentType)
            => new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });
        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), null);
            if (formData != null)
            {
                var data = formData.data;
                r.uploadHandler = new UploadHandlerRaw(data.Length == 0 ? null : data);
                foreach (var h in formData.headers) r.SetRequestHeader(h.Key, h.Value);
                r.uploadHandler.contentType = formData.headers["Content-Type"];
            }
            return r;
        }
        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections) => Post(uri, multipartFormSections, GenerateBoundary());
        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections, byte[] boundary)
        {
            var data = SerializeFormSections(multipartFormSections, boundary);
            var up = new UploadHandlerRaw(data) { contentType = "multipart/form-data; boundary=" + Encoding.UTF8.GetString(boundary) };
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), up);
        }

        public static byte[] GenerateBoundary()
        {
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var rng = new System.Random();
            return Encoding.ASCII.GetBytes(new string(Enumerable.Range(0, 40).Select(_ => chars[rng.Next(chars.Length)]).ToArray()));
        }

        public static byte[] SerializeFormSections(List<IMultipartFormSection> sections, byte[] boundary)
        {
            var ms = new MemoryStream();
            void W(string s) { var b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
            var bnd = Encoding.UTF8.GetString(boundary);
            foreach (var s in sections)
            {
                W("--" + bnd + "\r\n");
                var disp = "Content-Disposition: form-data";
                if (!string.IsNullOrEmpty(s.sectionName)) disp += "; name=\"" + s.sectionName + "\"";
                if (!string.IsNullOrEmpty(s.fileName)) disp += "; filename=\"" + s.fileName + "\"";
                W(disp + "\r\n");
                if (!string.IsNullOrEmpty(s.contentType)) W("Content-Type: " + s.contentType + "\r\n");
                W("\r\n");
                var d = s.sectionData ?? Array.Empty<byte>();
                ms.Write(d, 0, d.Length);
                W("\r\n");
            }
            W("--" + bnd + "--\r\n");
            return ms.ToArray();
        }

        public static string EscapeURL(string s) => EscapeURL(s, Encoding.UTF8);
        public static string EscapeURL(string s, Encoding e)
        {
            if (s == null) return null;
            if (s == "") return "";
            var sb = new StringBuilder();
            foreach (var b in e.GetBytes(s))
            {
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '*') sb.Append(c);
                else if (c == ' ') sb.Append('+');
                else sb.Append('%').Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
        public static string UnEscapeURL(string s) => s == null ? null : WebUtility.UrlDecode(s);
        /// <summary>
        /// The encoding argument is ignored here and the text is decoded as UTF-8, while Unity's
        /// overload decodes with the given encoding.
        /// </summary>
        public static string UnEscapeURL(string s, Encoding e) => UnEscapeURL(s);
    }

    // ---- download handlers ----
    public abstract partial class DownloadHandler : IDisposable
    {
        byte[] received;
        public string error { get; protected set; }
        public bool isDone { get; private set; }
        public virtual byte[] data => received;
        /// <summary>
        /// Always decoded as UTF-8 here, and the content type handed to Receive is dropped. Unity's
        /// text uses the charset named in the response's Content-Type when there is one.
        /// </summary>
        public virtual string text => received == null ? null : Encoding.UTF8.GetString(received);
        internal void Receive(byte[] body, string contentType) { received = body; isDone = true; OnReceived(body); }
        protected virtual void OnReceived(byte[] body) { }
        public virtual void Dispose() { }
    }

    public sealed partial class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }

    /// <summary>Gives a blank texture of the image's size (read from its header).</summary>
    public sealed partial class DownloadHandlerTexture : DownloadHandler
    {
        readonly bool readable = true;
        Texture2D tex;
        public DownloadHandlerTexture() { }
        public DownloadHandlerTexture(bool readable) { this.readable = readable; }
        protected override void OnReceived(byte[] body)
        {
            if (!ImageConversion.IsImage(body)) { error = "Failed to decode the texture: the data is not an image"; return; }
            tex = new Texture2D(2, 2);
            tex.LoadImage(body, !readable);
        }
        public Texture2D texture => tex;
        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }

    /// <summary>No asset bundles here: the content is always null.</summary>
    public sealed partial class DownloadHandlerAssetBundle : DownloadHandler
    {
        public DownloadHandlerAssetBundle(string url, uint crc) { }
        public DownloadHandlerAssetBundle(string url, uint version, uint crc) { }
        public static AssetBundle GetContent(UnityWebRequest www) => null;
    }

    /// <summary>Gives a silent clip named after the URL.</summary>
    public sealed partial class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string url;
        AudioClip clip;
        public DownloadHandlerAudioClip(string url, AudioType audioType) { this.url = url; }
        protected override void OnReceived(byte[] body) { clip = new AudioClip { name = Path.GetFileNameWithoutExtension(url) }; }
        public AudioClip audioClip => clip;
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public static partial class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
    }
    public static partial class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri, uint crc = 0)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, crc), null);
        public static UnityWebRequest GetAssetBundle(string uri, uint version, uint crc)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, version, crc), null);
    }
    public static partial class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }

    // ---- upload handlers ----
    public abstract partial class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        /// <summary>
        /// Always 0 in this stub; Unity's progress rises from 0 to 1 as the body is sent.
        /// </summary>
        public float progress => 0f;
        public virtual void Dispose() { }
    }
    public sealed partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    /// <summary>Given a certificate handler, the server certificate is accepted when ValidateCertificate says so (called on the worker thread).</summary>
    public partial class CertificateHandler : IDisposable
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;
        internal bool Check(byte[] data, bool systemValid) { try { return ValidateCertificate(data); } catch { return false; } }
        public void Dispose() { }
    }

    // ---- multipart sections ----
    public partial interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public partial class MultipartFormDataSection : IMultipartFormSection
    {
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName => null;
        public string contentType { get; }
        public MultipartFormDataSection(string name, byte[] data, string contentType = null) { sectionName = name; sectionData = data; this.contentType = contentType; }
        public MultipartFormDataSection(string name, string data, Encoding encoding, string contentType)
            : this(name, (encoding ?? Encoding.UTF8).GetBytes(data ?? ""), contentType) { }
        public MultipartFormDataSection(string name, string data, string contentType) : this(name, data, Encoding.UTF8, contentType) { }
        public MultipartFormDataSection(string name, string data) : this(name, data, "text/plain; encoding=utf-8") { }
        public MultipartFormDataSection(string data) : this(null, data) { }
        public MultipartFormDataSection(byte[] data) : this(null, data) { }
    }

    public partial class MultipartFormFileSection : IMultipartFormSection
    {
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        { sectionName = name ?? "file"; sectionData = data; this.fileName = string.IsNullOrEmpty(fileName) ? "file.dat" : fileName; this.contentType = contentType ?? "application/octet-stream"; }
        public MultipartFormFileSection(byte[] data) : this(null, data, null, null) { }
        public MultipartFormFileSection(string fileName, byte[] data) : this(null, data, fileName, null) { }
        public MultipartFormFileSection(string name, string data, Encoding dataEncoding, string fileName)
            : this(name, (dataEncoding ?? Encoding.UTF8).GetBytes(data ?? ""), fileName, "text/plain; charset=" + (dataEncoding ?? Encoding.UTF8).WebName) { }
    }
}

namespace UnityEngine
{
    /// <summary>The old download object: a GET through UnityWebRequest, waited on as a yield instruction.</summary>
    public partial class WWW : CustomYieldInstruction, IDisposable
    {
        readonly Networking.UnityWebRequest req;
        public WWW(string url) { this.url = url; req = Networking.UnityWebRequest.Get(url); req.SendWebRequest(); }
        public string url { get; }
        public override bool keepWaiting => !req.isDone;
        public bool isDone => req.isDone;
        public string error => req.isDone ? req.error : null;
        public byte[] bytes => req.downloadHandler.data ?? Array.Empty<byte>();
        public string text => req.downloadHandler.text ?? "";
        public Texture2D texture { get { var t = new Texture2D(2, 2); t.LoadImage(bytes); return t; } }
        public void Dispose() => req.Dispose();
    }

    /// <summary>Form fields sent url-encoded, or multipart/form-data once binary data is added (as the engine does).</summary>
    public partial class WWWForm
    {
        readonly List<(string name, byte[] data, string file, string type)> fields = new List<(string, byte[], string, string)>();
        bool multipart;
        readonly byte[] boundary = Networking.UnityWebRequest.GenerateBoundary();
        public void AddField(string fieldName, string value) => AddField(fieldName, value, Encoding.UTF8);
        public void AddField(string fieldName, string value, Encoding e) => fields.Add((fieldName, e.GetBytes(value ?? ""), null, "text/plain; charset=\"" + e.WebName + "\""));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture));
        public void AddBinaryData(string fieldName, byte[] contents, string fileName = null, string mimeType = null)
        {
            multipart = true;
            fields.Add((fieldName, contents ?? Array.Empty<byte>(), fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream"));
        }
        public Dictionary<string, string> headers => new Dictionary<string, string>
        {
            ["Content-Type"] = multipart ? "multipart/form-data; boundary=\"" + Encoding.ASCII.GetString(boundary) + "\"" : "application/x-www-form-urlencoded"
        };
        public byte[] data
        {
            get
            {
                if (multipart)
                {
                    var sections = fields.Select(f => f.file != null
                        ? (Networking.IMultipartFormSection)new Networking.MultipartFormFileSection(f.name, f.data, f.file, f.type)
                        : new Networking.MultipartFormDataSection(f.name, f.data, f.type)).ToList();
                    return Networking.UnityWebRequest.SerializeFormSections(sections, boundary);
                }
                var s = string.Join("&", fields.Select(f => Networking.UnityWebRequest.EscapeURL(f.name) + "=" + Networking.UnityWebRequest.EscapeURL(Encoding.UTF8.GetString(f.data))));
                return Encoding.UTF8.GetBytes(s);
            }
        }
    }
}

/*
 * Controls OBS recording over the obs-websocket JSON protocol. Connect opens the socket, reads
 * Hello, sends Identify with an auth hash if Hello asks for one, waits for Identified, then starts
 * a background receive loop. After that, each Request sends op 6 under a fresh GUID id and parks a
 * completion source in _pending. It then blocks until the loop matches an op 7 reply by that id.
 * Sends are serialized by a semaphore. Protect and Unprotect wrap a stored password with per-user
 * DPAPI.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GalriTix.Core
{
    public class ObsRequestException : Exception
    {
        public int Code { get; }
        /// <summary>
        /// Code is -1 when the reply carried no status code; the comment part of the message is
        /// omitted when empty.
        /// </summary>
        public ObsRequestException(string type, int code, string comment) : base("OBS " + type + " failed (" + code + (string.IsNullOrEmpty(comment) ? "" : ": " + comment) + ")") { Code = code; }
    }

    /// <summary>
    /// OBS recording via its built-in WebSocket server.
    /// </summary>
    public sealed class ObsClient : IDisposable
    {
        private readonly string _host;
        private readonly int _port;
        private readonly string _password;
        private ClientWebSocket _ws;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Keyed by requestId: the receive loop removes an entry when its reply arrives, Request
        /// removes it on timeout, and entries still present when the loop ends are faulted.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<Dictionary<string, object>>> _pending
            = new ConcurrentDictionary<string, TaskCompletionSource<Dictionary<string, object>>>();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Volatile because the receive loop clears it on its own thread while callers read
        /// Connected.
        /// </summary>
        private volatile bool _identified;

        public bool Connected { get { return _ws != null && _ws.State == WebSocketState.Open && _identified; } }
        public string ObsVersion { get; private set; } = "";
        public string WebSocketVersion { get; private set; } = "";

        /// <summary>Blank host / port 0 mean the defaults (localhost, 4455).</summary>
        public ObsClient(string host, int port, string password)
        {
            _host = string.IsNullOrWhiteSpace(host) ? "localhost" : host.Trim();
            _port = port <= 0 ? 4455 : port;
            _password = password ?? "";
        }

        /// <summary>obs-websocket auth: base64(sha256(sha256(password + salt) + challenge)).</summary>
        public static string AuthString(string password, string salt, string challenge)
        {
            using (var sha = SHA256.Create())
            {
                // Two hashing rounds on one SHA256 instance: the base64 of hash(password + salt)
                // becomes the secret, which is then hashed with the challenge and base64-encoded.
                var secret = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password + salt)));
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(secret + challenge)));
            }
        }

        public void Connect(int timeoutMs = 5000)
        {
            _cts = new CancellationTokenSource();
            _ws = new ClientWebSocket();
            _ws.Options.AddSubProtocol("obswebsocket.json");
            var uri = new Uri("ws://" + _host + ":" + _port);
            try
            {
                // A false Wait means timeout; a failed ConnectAsync surfaces as AggregateException
                // and is rethrown as IOException carrying the base message.
                if (!_ws.ConnectAsync(uri, _cts.Token).Wait(timeoutMs)) throw new TimeoutException("Could not reach OBS at " + uri + " (is OBS open with the WebSocket server enabled?)");
            }
            catch (AggregateException ae) { throw new IOException("Could not reach OBS at " + uri + " — is OBS open with Tools → WebSocket Server Settings enabled? (" + ae.GetBaseException().Message + ")"); }

            // Hello (op 0) arrives immediately; identify (op 1) with auth computed when asked for.
            var hello = ReceiveOne(timeoutMs);
            if (hello == null || Op(hello) != 0) throw new IOException("OBS did not send Hello.");
            var helloData = Data(hello);
            WebSocketVersion = helloData.TryGetValue("obsWebSocketVersion", out var wsv) ? (wsv as string ?? "") : "";
            // An eventSubscriptions value of 0 asks for no events, so after login the loop should
            // see request responses.
            var identify = new Dictionary<string, object> { ["rpcVersion"] = 1, ["eventSubscriptions"] = 0 };
            if (helloData.TryGetValue("authentication", out var auth) && auth is Dictionary<string, object> au)
            {
                // Fails before Identify is sent when the server requires auth but no password is
                // set.
                if (string.IsNullOrEmpty(_password)) throw new UnauthorizedAccessException("OBS asks for a password — enter it in Setup → OBS.");
                identify["authentication"] = AuthString(_password, au["salt"] as string, au["challenge"] as string);
            }
            Send(new Dictionary<string, object> { ["op"] = 1, ["d"] = identify }, timeoutMs);
            var ident = ReceiveOne(timeoutMs);
            if (ident == null)
            {
                var closed = _ws.CloseStatus.HasValue ? " (" + (int)_ws.CloseStatus.Value + " " + _ws.CloseStatusDescription + ")" : "";
                // obs-websocket closes with code 4009 when authentication fails, which is reported
                // separately from other closes.
                if (_ws.CloseStatus.HasValue && _ws.CloseStatus.Value == (WebSocketCloseStatus)4009) throw new UnauthorizedAccessException("OBS rejected the password.");
                throw new IOException("OBS closed the connection during login" + closed);
            }
            // Op 2 is Identified; anything else aborts the login.
            if (Op(ident) != 2) throw new IOException("Unexpected OBS reply during login (op " + Op(ident) + ").");
            _identified = true;
            // The loop starts only after login, so ReceiveOne and the loop never read the socket
            // at the same time.
            Task.Run(() => ReceiveLoop());
            // A failed version lookup is ignored, leaving ObsVersion empty.
            try { var v = Request("GetVersion", null, timeoutMs); ObsVersion = v.TryGetValue("obsVersion", out var ov) ? (ov as string ?? "") : ""; } catch { }
        }

        private static int Op(Dictionary<string, object> msg) { return msg.TryGetValue("op", out var o) ? Convert.ToInt32(o) : -1; }
        /// <summary>
        /// Op yields -1 and Data an empty dictionary when the field is missing or has the wrong
        /// shape.
        /// </summary>
        private static Dictionary<string, object> Data(Dictionary<string, object> msg) { return msg.TryGetValue("d", out var d) && d is Dictionary<string, object> dd ? dd : new Dictionary<string, object>(); }

        private void Send(object msg, int timeoutMs)
        {
            var bytes = Encoding.UTF8.GetBytes(_json.Serialize(msg));
            // One send at a time, since ClientWebSocket allows a single outstanding send; a
            // timeout on either the lock or the send throws.
            if (!_sendLock.Wait(timeoutMs)) throw new TimeoutException("OBS send lock timeout");
            try { if (!_ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token).Wait(timeoutMs)) throw new TimeoutException("OBS send timeout"); }
            finally { _sendLock.Release(); }
        }

        private Dictionary<string, object> ReceiveOne(int timeoutMs)
        {
            var t = ReceiveMessageAsync();
            if (!t.Wait(timeoutMs)) throw new TimeoutException("OBS did not answer in time.");
            return t.Result;
        }

        private async Task<Dictionary<string, object>> ReceiveMessageAsync()
        {
            // Frames are appended until EndOfMessage, so messages larger than 16 KB are
            // reassembled. A receive error or Close returns null, and JSON that fails to parse
            // returns an empty dictionary, whose Op is -1.
            var buf = new byte[16384];
            using (var ms = new MemoryStream())
            {
                while (true)
                {
                    WebSocketReceiveResult r;
                    try { r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), _cts.Token).ConfigureAwait(false); }
                    catch { return null; }
                    if (r.MessageType == WebSocketMessageType.Close) return null;
                    ms.Write(buf, 0, r.Count);
                    if (r.EndOfMessage) break;
                }
                var text = Encoding.UTF8.GetString(ms.ToArray());
                try { return _json.Deserialize<Dictionary<string, object>>(text); } catch { return new Dictionary<string, object>(); }
            }
        }

        private async Task ReceiveLoop()
        {
            while (_ws != null && _ws.State == WebSocketState.Open && !_cts.IsCancellationRequested)
            {
                var msg = await ReceiveMessageAsync().ConfigureAwait(false);
                if (msg == null) break;
                if (Op(msg) == 7 /* RequestResponse */)
                {
                    var d = Data(msg);
                    // Only op 7 replies with a string requestId that is still pending complete a
                    // waiter; other messages are dropped.
                    if (d.TryGetValue("requestId", out var rid) && rid is string ridS && _pending.TryRemove(ridS, out var tcs)) tcs.TrySetResult(d);
                }
            }
            // On exit Connected turns false and every remaining waiter fails with IOException.
            _identified = false;
            foreach (var kv in _pending) kv.Value.TrySetException(new IOException("OBS connection closed."));
        }

        /// <summary>Sends a request and returns responseData. Throws ObsRequestException on failure.</summary>
        public Dictionary<string, object> Request(string type, Dictionary<string, object> data = null, int timeoutMs = 5000)
        {
            if (!Connected) throw new IOException("Not connected to OBS.");
            var id = Guid.NewGuid().ToString("N");
            // RunContinuationsAsynchronously keeps TrySetResult in the loop from running waiter
            // continuations on the receive thread.
            var tcs = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before sending, so a fast reply still finds its entry.
            _pending[id] = tcs;
            Send(new Dictionary<string, object>
            {
                ["op"] = 6,
                ["d"] = new Dictionary<string, object> { ["requestType"] = type, ["requestId"] = id, ["requestData"] = data ?? new Dictionary<string, object>() }
            }, timeoutMs);
            if (!tcs.Task.Wait(timeoutMs)) { _pending.TryRemove(id, out _); throw new TimeoutException("OBS did not answer " + type + "."); }
            var resp = tcs.Task.Result;
            Dictionary<string, object> status = resp.TryGetValue("requestStatus", out var rs) && rs is Dictionary<string, object> rsd ? rsd : new Dictionary<string, object>();
            // Success only when requestStatus.result is boolean true; a missing status counts as
            // failure with code -1.
            bool ok = status.TryGetValue("result", out var r) && r is true;
            if (!ok)
            {
                int code = status.TryGetValue("code", out var c) ? Convert.ToInt32(c) : -1;
                throw new ObsRequestException(type, code, status.TryGetValue("comment", out var cm) ? cm as string : null);
            }
            return resp.TryGetValue("responseData", out var rd) && rd is Dictionary<string, object> rdd ? rdd : new Dictionary<string, object>();
        }

        public bool IsRecording()
        {
            var d = Request("GetRecordStatus");
            return d.TryGetValue("outputActive", out var v) && v is true;
        }
        public void StartRecord() { Request("StartRecord"); }
        /// <summary>
        /// StopRecord gets a longer 15-second default and returns outputPath, or null if absent.
        /// </summary>
        public string StopRecord(int timeoutMs = 15000) { var d = Request("StopRecord", null, timeoutMs); return d.TryGetValue("outputPath", out var p) ? p as string : null; }

        /// <summary>Adds a chapter marker to the recording. Returns false if it fails or is unsupported.</summary>
        public bool TryChapter(string name)
        {
            // Any failure, including not being connected or a 3-second timeout, yields false.
            try { Request("CreateRecordChapter", new Dictionary<string, object> { ["chapterName"] = name }, 3000); return true; }
            catch { return false; }
        }

        public void Dispose()
        {
            // Tries a close handshake for up to 1.5 s, then cancels pending receives and disposes,
            // ignoring errors; the null socket makes Connected false.
            try { if (_ws != null && _ws.State == WebSocketState.Open) _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(1500); } catch { }
            try { _cts?.Cancel(); } catch { }
            try { _ws?.Dispose(); } catch { }
            _ws = null; _identified = false;
        }

        // --- Password wrapping (DPAPI, per-user) ---------------------------------------

        /// <summary>Wraps a plaintext secret with DPAPI (CurrentUser scope). Returns base64, or "" on failure.</summary>
        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            // CurrentUser scope means only the same Windows user can unwrap it; an empty input and
            // a failure both give "".
            try { return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }

        /// <summary>Reverses Protect. Returns "" on failure (no wrap, wrong user, corrupt blob).</summary>
        public static string Unprotect(string blob)
        {
            if (string.IsNullOrEmpty(blob)) return "";
            try { return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(blob), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }
    }
}

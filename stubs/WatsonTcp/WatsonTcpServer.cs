// Stand-in for the WatsonTcp library: a small, real TCP message server with only the members that
// VRC.PackageManagement.UnityWindowServer uses. Written for this project; it does not speak the
// real WatsonTcp protocol.
//
// Wire format (this stand-in's own): every frame is one JSON object on one line, UTF-8, ended by
// '\n' (the JSON text itself holds no raw newline). Fields:
//   "type"     "message" | "request" | "response" | "disconnect"
//   "id"       on "request" and "response" only: a request id (the server uses a GUID); a
//              response carries the id of the request it answers
//   "data"     the payload as text (a JSON string; absent or null means empty)
//   "metadata" a JSON object with string keys (may be {} or absent); values come back as
//              string / long / double / bool / null, anything else as its JSON text
//   "status"   on "disconnect" only: the MessageStatus name (e.g. "Shutdown"); the server sends
//              it just before it closes a connection in DisconnectClients or Dispose
// Either side may send "message" and "request"; whoever gets a "request" answers with exactly one
// "response". Examples:
//   {"type":"request","id":"0b7e...","data":"GetUnityProjectName","metadata":{"command":"RPC"}}
//   {"type":"response","id":"0b7e...","data":"MyProject","metadata":{}}
//   {"type":"message","data":"hello","metadata":{"command":"and-conquer"}}
//   {"type":"disconnect","status":"Shutdown"}
// A client is named by its remote end point, "ip:port". Client events run on the thread pool, one
// after another per client (connected, messages in arrival order, disconnected) and never on the
// client's reading thread, so a handler may call SendAndWait. A request from a client is answered
// on its own pool task.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WatsonTcp
{
    public enum Severity { Debug, Info, Warn, Error, Alert, Critical, Emergency }

    public enum MessageStatus { Timeout, Shutdown }

    public enum DisconnectReason { Normal, Removed, Timeout, Shutdown }

    public class ConnectionEventArgs : EventArgs
    {
        internal ConnectionEventArgs(string ipPort) { IpPort = ipPort; }
        public string IpPort { get; }
    }

    public class DisconnectionEventArgs : EventArgs
    {
        internal DisconnectionEventArgs(string ipPort, DisconnectReason reason) { IpPort = ipPort; Reason = reason; }
        public string IpPort { get; }
        public DisconnectReason Reason { get; }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        internal MessageReceivedEventArgs(string ipPort, byte[] data, Dictionary<object, object> metadata)
        { IpPort = ipPort; Data = data; Metadata = metadata; }
        public string IpPort { get; }
        public byte[] Data { get; }
        public Dictionary<object, object> Metadata { get; }
    }

    public class SyncRequest
    {
        internal SyncRequest(string ipPort, string id, byte[] data, Dictionary<object, object> metadata)
        { IpPort = ipPort; Id = id; Data = data; Metadata = metadata; }
        internal string Id { get; }
        public string IpPort { get; }
        public byte[] Data { get; }
        public Dictionary<object, object> Metadata { get; }
    }

    public class SyncResponse
    {
        public SyncResponse(SyncRequest req, Dictionary<object, object> metadata, string data)
            : this(req?.Id, metadata, Encoding.UTF8.GetBytes(data ?? "")) { }
        internal SyncResponse(string id, Dictionary<object, object> metadata, byte[] data) { Id = id; Metadata = metadata; Data = data; }
        internal string Id { get; }
        internal Dictionary<object, object> Metadata { get; }
        public byte[] Data { get; }
    }

    public class WatsonTcpServerEvents
    {
        public event EventHandler<ConnectionEventArgs> ClientConnected;
        public event EventHandler<DisconnectionEventArgs> ClientDisconnected;
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public event EventHandler ServerStarted;
        public event EventHandler ServerStopped;

        internal void OnClientConnected(object s, ConnectionEventArgs e) => ClientConnected?.Invoke(s, e);
        internal void OnClientDisconnected(object s, DisconnectionEventArgs e) => ClientDisconnected?.Invoke(s, e);
        internal void OnMessageReceived(object s, MessageReceivedEventArgs e) => MessageReceived?.Invoke(s, e);
        internal void OnServerStarted(object s) => ServerStarted?.Invoke(s, EventArgs.Empty);
        internal void OnServerStopped(object s) => ServerStopped?.Invoke(s, EventArgs.Empty);
    }

    public class WatsonTcpServerCallbacks
    {
        public Func<SyncRequest, SyncResponse> SyncRequestReceived { get; set; }
    }

    public class WatsonTcpServerSettings
    {
        public Action<Severity, string> Logger { get; set; }
        public bool DebugMessages { get; set; }
    }

    public class WatsonTcpKeepaliveSettings
    {
        public bool EnableTcpKeepAlives { get; set; }
        /// <summary>Seconds between keepalive probes.</summary>
        public int TcpKeepAliveInterval { get; set; } = 5;
        /// <summary>Seconds of idle time before the first probe.</summary>
        public int TcpKeepAliveTime { get; set; } = 5;
        public int TcpKeepAliveRetryCount { get; set; } = 5;
    }

    public class WatsonTcpServer : IDisposable
    {
        private readonly string _ip;
        private readonly int _port;
        private readonly ConcurrentDictionary<string, Client> _clients = new ConcurrentDictionary<string, Client>();
        private TcpListener _listener;
        private int _disposed;

        public WatsonTcpServer(string listenerIp, int listenerPort)
        {
            _ip = listenerIp;
            _port = listenerPort;
        }

        public WatsonTcpServerEvents Events { get; } = new WatsonTcpServerEvents();
        public WatsonTcpServerCallbacks Callbacks { get; } = new WatsonTcpServerCallbacks();
        public WatsonTcpServerSettings Settings { get; } = new WatsonTcpServerSettings();
        public WatsonTcpKeepaliveSettings Keepalive { get; } = new WatsonTcpKeepaliveSettings();

        /// <summary>Binds and listens; throws (SocketException) when the port is taken.</summary>
        public void Start()
        {
            var listener = new TcpListener(IPAddress.Parse(_ip), _port);
            listener.Start();
            _listener = listener;
            new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "WatsonTcp accept" }.Start();
            Events.OnServerStarted(this);
        }

        /// <summary>Sends a "message" frame; false when the client is unknown or the write fails.</summary>
        public bool Send(string ipPort, string data, Dictionary<object, object> metadata)
        {
            if (ipPort == null || !_clients.TryGetValue(ipPort, out Client client)) return false;
            return Write(client, Frame("message", null, data, metadata));
        }

        /// <summary>
        /// Sends a "request" frame and waits for its "response". Throws TimeoutException whenever no
        /// response comes back within timeoutMs (also when the client goes away or the request cannot
        /// be written), ArgumentException for a client that is not connected.
        /// </summary>
        public SyncResponse SendAndWait(int timeoutMs, string ipPort, string data, Dictionary<object, object> metadata)
        {
            if (timeoutMs <= 0) throw new ArgumentOutOfRangeException(nameof(timeoutMs));
            if (ipPort == null || !_clients.TryGetValue(ipPort, out Client client))
                throw new ArgumentException("No client is connected at " + ipPort, nameof(ipPort));
            string id = Guid.NewGuid().ToString();
            var pending = new TaskCompletionSource<SyncResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.Pending[id] = pending;
            try
            {
                if (Volatile.Read(ref client.Dropped) != 0 || !Write(client, Frame("request", id, data, metadata)))
                    throw new TimeoutException("Could not send the request to " + ipPort + ".");
                try
                {
                    if (!pending.Task.Wait(timeoutMs))
                        throw new TimeoutException("No response from " + ipPort + " within " + timeoutMs + " ms.");
                }
                catch (AggregateException e) when (e.InnerException is TimeoutException)
                {
                    throw new TimeoutException(e.InnerException.Message);
                }
                return pending.Task.Result;
            }
            finally
            {
                client.Pending.TryRemove(id, out _);
            }
        }

        /// <summary>Tells every client why (a "disconnect" frame) and closes it.</summary>
        public void DisconnectClients(MessageStatus status)
        {
            DisconnectReason reason = status == MessageStatus.Shutdown ? DisconnectReason.Shutdown
                : status == MessageStatus.Timeout ? DisconnectReason.Timeout : DisconnectReason.Removed;
            foreach (Client client in _clients.Values)
            {
                Write(client, new JObject { ["type"] = "disconnect", ["status"] = status.ToString() });
                Drop(client, reason);
            }
        }

        /// <summary>Stops listening, closes every client and raises ServerStopped.</summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            TcpListener listener = _listener;
            try { listener?.Stop(); } catch (SocketException) { }
            DisconnectClients(MessageStatus.Shutdown);
            if (listener != null) Events.OnServerStopped(this);
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    if (Volatile.Read(ref _disposed) != 0) return;
                    continue;
                }
                Client client;
                try { ApplyKeepalive(tcp.Client); client = new Client(tcp); }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    tcp.Close();
                    continue;
                }
                _clients[client.IpPort] = client;
                client.Enqueue(() => Events.OnClientConnected(this, new ConnectionEventArgs(client.IpPort)));
                new Thread(() => ReadLoop(client)) { IsBackground = true, Name = "WatsonTcp reader " + client.IpPort }.Start();
                if (Volatile.Read(ref _disposed) != 0) Drop(client, DisconnectReason.Shutdown);
            }
        }

        private void ReadLoop(Client client)
        {
            DisconnectReason reason = DisconnectReason.Normal;
            try
            {
                var reader = new StreamReader(client.Stream, new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    JObject frame;
                    try { frame = JObject.Parse(line); }
                    catch (JsonException) { continue; }
                    Handle(client, frame);
                }
            }
            catch (IOException e) when (e.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut)
            {
                reason = DisconnectReason.Timeout;
            }
            catch (Exception) { } // the connection ended (or broke); never let it kill the process
            Drop(client, reason);
        }

        private void Handle(Client client, JObject frame)
        {
            string type = TextOf(frame["type"]);
            string id = TextOf(frame["id"]);
            byte[] data = Encoding.UTF8.GetBytes(TextOf(frame["data"]));
            Dictionary<object, object> metadata = ToMetadata(frame["metadata"] as JObject);
            switch (type)
            {
                case "message":
                    client.Enqueue(() => Events.OnMessageReceived(this, new MessageReceivedEventArgs(client.IpPort, data, metadata)));
                    break;
                case "request":
                    Task.Run(() => Answer(client, new SyncRequest(client.IpPort, id, data, metadata)));
                    break;
                case "response":
                    if (client.Pending.TryRemove(id, out TaskCompletionSource<SyncResponse> waiter))
                        waiter.TrySetResult(new SyncResponse(id, metadata, data));
                    break;
            }
        }

        private void Answer(Client client, SyncRequest request)
        {
            SyncResponse response = null;
            Func<SyncRequest, SyncResponse> callback = Callbacks.SyncRequestReceived;
            if (callback != null)
            {
                try { response = callback(request); }
                catch (Exception) { }
            }
            string data = response == null ? "" : Encoding.UTF8.GetString(response.Data ?? new byte[0]);
            Write(client, Frame("response", request.Id, data, response?.Metadata));
        }

        /// <summary>Removes and closes a client, fails its waiting requests, raises ClientDisconnected once.</summary>
        private void Drop(Client client, DisconnectReason reason)
        {
            if (Interlocked.Exchange(ref client.Dropped, 1) != 0) return;
            _clients.TryRemove(new KeyValuePair<string, Client>(client.IpPort, client));
            client.Close();
            foreach (TaskCompletionSource<SyncResponse> waiter in client.Pending.Values)
                waiter.TrySetException(new TimeoutException("The client " + client.IpPort + " disconnected before responding."));
            client.Enqueue(() => Events.OnClientDisconnected(this, new DisconnectionEventArgs(client.IpPort, reason)));
        }

        private bool Write(Client client, JObject frame)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(frame.ToString(Formatting.None) + "\n");
            try
            {
                lock (client.WriteLock) { client.Stream.Write(bytes, 0, bytes.Length); client.Stream.Flush(); }
                return true;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                return false;
            }
        }

        private static JObject Frame(string type, string id, string data, Dictionary<object, object> metadata)
        {
            var frame = new JObject { ["type"] = type };
            if (id != null) frame["id"] = id;
            frame["data"] = data ?? "";
            var md = new JObject();
            if (metadata != null)
                foreach (KeyValuePair<object, object> pair in metadata)
                    md[pair.Key.ToString()] = pair.Value == null ? JValue.CreateNull() : JToken.FromObject(pair.Value);
            frame["metadata"] = md;
            return frame;
        }

        private static string TextOf(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return "";
            return token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
        }

        private static Dictionary<object, object> ToMetadata(JObject obj)
        {
            var result = new Dictionary<object, object>();
            if (obj != null)
                foreach (JProperty p in obj.Properties())
                    result[p.Name] = p.Value is JValue v ? v.Value : p.Value.ToString(Formatting.None);
            return result;
        }

        private void ApplyKeepalive(Socket socket)
        {
            if (!Keepalive.EnableTcpKeepAlives) return;
            void Set(SocketOptionLevel level, SocketOptionName name, int value)
            {
                try { socket.SetSocketOption(level, name, value); }
                catch (Exception e) when (e is SocketException || e is PlatformNotSupportedException) { }
            }
            Set(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
            Set(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, Keepalive.TcpKeepAliveTime);
            Set(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, Keepalive.TcpKeepAliveInterval);
            Set(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, Keepalive.TcpKeepAliveRetryCount);
        }

        private sealed class Client
        {
            internal readonly TcpClient Tcp;
            internal readonly NetworkStream Stream;
            internal readonly string IpPort;
            internal readonly object WriteLock = new object();
            internal readonly ConcurrentDictionary<string, TaskCompletionSource<SyncResponse>> Pending =
                new ConcurrentDictionary<string, TaskCompletionSource<SyncResponse>>();
            internal int Dropped;
            private readonly object _eventLock = new object();
            private Task _events = Task.CompletedTask;

            internal Client(TcpClient tcp)
            {
                Tcp = tcp;
                Stream = tcp.GetStream();
                IpPort = tcp.Client.RemoteEndPoint.ToString();
            }

            /// <summary>Runs the action on the thread pool after this client's earlier events.</summary>
            internal void Enqueue(Action action)
            {
                lock (_eventLock)
                    _events = _events.ContinueWith(_ =>
                    {
                        try { action(); } catch (Exception) { }
                    }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }

            internal void Close()
            {
                try { Tcp.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
                try { Tcp.Close(); } catch (Exception) { }
            }
        }
    }
}

/*
 * Runs a WatsonTcp server on the loopback address for clients that identify themselves by a Unity
 * project name. On connect it asks the client for its name, waiting up to five seconds, records
 * the name against the client's ip:port and raises OnProjectConnected with true. On disconnect it
 * finds the name by ip:port, removes it and raises OnProjectConnected with false. SendMessage
 * broadcasts to every recorded client. Every read or write of the name map takes a lock on it, and
 * Dispose disconnects clients and releases the server.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Text;
using System.Collections.Generic;
using WatsonTcp;

namespace VRC.PackageManagement {
    public class UnityWindowServer
    {

        /// <summary>
        /// Project names are associated with their ip:port as strings
        /// project name is the key, and ip:port is the associated string value
        /// </summary>
        Dictionary<string, string> _unityProjectClients = new Dictionary<string, string>();

        private readonly bool _debugMessages;
        /// <summary>
        /// Stays null if the WatsonTcpServer constructor throws; Dispose checks for that.
        /// </summary>
        private WatsonTcpServer _server = null;


        private int _serverPort = 0;
        public const int DEFAULT_PORT = 10101;
        private bool _enableLogging;

        public Action<ProjectConnectedResult> OnProjectConnected;

        public UnityWindowServer(int serverPort = DEFAULT_PORT)
        {


            // Binding to the loopback address means only processes on this machine can connect.
            string hostAddressOrHostname = IPAddress.Loopback.ToString();

            // Any failure while creating, configuring or starting the server is logged and
            // swallowed. The object is still built, but no clients can connect, and _server is
            // null only if the WatsonTcpServer constructor itself failed.
            try
            {
                // Make a new unity project server

                // instantiate
                _server = new WatsonTcpServer(hostAddressOrHostname, serverPort);

                // set events
                _server.Events.ClientConnected += ClientConnected;
                _server.Events.ClientDisconnected += ClientDisconnected;
                _server.Events.MessageReceived += MessageReceived;
                _server.Events.ServerStarted += ServerStarted;
                _server.Events.ServerStopped += ServerStopped;

                // set callbacks
                _server.Callbacks.SyncRequestReceived = SyncRequestReceived;

                // set logger
                _server.Settings.Logger = Logger;
                _server.Settings.DebugMessages = _debugMessages;

                // configure keepalives
                _server.Keepalive.EnableTcpKeepAlives = true;
                // TCP keepalives make a dead connection fail instead of staying open silently,
                // which lets the disconnect handler run for it.
                _server.Keepalive.TcpKeepAliveInterval = 1;
                _server.Keepalive.TcpKeepAliveTime = 1;
                _server.Keepalive.TcpKeepAliveRetryCount = 3;

                // start
                _server.Start();
            }
            catch( Exception e )
            {
                VRCLogger.LogError( e.ToString() );
            }

        }

        private void ClientConnected(object sender, ConnectionEventArgs args)
        {
            Logger(Severity.Info, "Client connected: " + args.IpPort);

            // SendAndWait blocks this handler until the client replies or 5000 ms pass. A timeout
            // is caught below and leaves the client connected but unnamed, so it gets no
            // broadcasts and its disconnect raises no event.
            int timeoutMs = 5000;

            var data = new Dictionary<object, object>();
            data.Add("command", "RPC");
            try
            {
                SyncResponse res = _server.SendAndWait(timeoutMs, args.IpPort, "GetUnityProjectName", data);
                // The reply body is read as UTF-8 text and taken as the project name; an empty
                // reply is only logged and leaves the client out of the map, with the same effects
                // as a timeout.
                string unityProjectName = Encoding.UTF8.GetString(res.Data);

                // Got a valid response, and now we got a valid project name
                if (unityProjectName.Length > 0)
                {
                    // A second connection reporting the same project name, such as a reconnect
                    // before the old disconnect is handled, takes the name over.
                    lock (_unityProjectClients)
                    {
                        _unityProjectClients[unityProjectName] = args.IpPort;
                    }
                    // Raised outside the lock; SharedData's handler then adds the name to its own
                    // set.
                    OnProjectConnected?.Invoke(new ProjectConnectedResult(true, unityProjectName));
                    Logger(Severity.Info, $"Found project {unityProjectName} at {args.IpPort}");
                }
                else
                {
                    UnityEngine.Debug.LogWarning("Couldn't get project name from " + args.IpPort);
                }
            }
            catch (TimeoutException)
            {
                Logger(Severity.Error, "Too slow...");
            }

        }

        /// <summary>
        /// Called when something disconnects from us
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void ClientDisconnected(object sender, DisconnectionEventArgs args)
        {
           // The lookup goes by value because the map is keyed by project name. It is null for
           // clients that never gave a name, or whose name another connection took over.
           string projectName;
           lock (_unityProjectClients)
           {
               projectName = _unityProjectClients.FindFirstKeyByValue(args.IpPort);
               // As long as we found the project name for the client, we can remove it
               if (projectName != null) _unityProjectClients.Remove(projectName);
           }
           // Only a client still in the map raises a disconnect event. For example, "A" connects
           // from port 1 and then from port 2 before port 1 drops: the map ends as A to port 2,
           // and port 1's disconnect raises nothing. Port 2's disconnect then raises the single
           // false event for "A".
           if (projectName != null) {
               OnProjectConnected?.Invoke(new ProjectConnectedResult(false, projectName));
           }

            Logger(Severity.Info, "Client with project " + projectName + " disconnected: " + args.IpPort + ": " + args.Reason.ToString());
        }

        private void MessageReceived(object sender, MessageReceivedEventArgs args)
        {
            // Only logs the message and any metadata; nothing is sent back.
            Console.Write("Message from " + args.IpPort + ": ");
            if (args.Data != null)
            {
                Logger(Severity.Info, Encoding.UTF8.GetString(args.Data));
            }
            else
            {
                Logger(Severity.Warn, "[null]");
            }

            if (args.Metadata != null && args.Metadata.Count > 0)
            {
                Logger(Severity.Info, "Metadata:");
                foreach (KeyValuePair<object, object> curr in args.Metadata)
                {
                    Logger(Severity.Info, "  " + curr.Key + ": " + curr.Value);
                }
            }
        }

        private void ServerStarted(object sender, EventArgs args)
        {
            Logger(Severity.Info, "Server started");
        }

        private void ServerStopped(object sender, EventArgs args)
        {
            Logger(Severity.Info, "Server stopped");
        }

        /// <summary>
        /// Logs the request, then answers every synchronous request with the same fixed metadata
        /// and text.
        /// </summary>
        private SyncResponse SyncRequestReceived(SyncRequest req)
        {
            Logger(Severity.Info, "Synchronous request received from " + req.IpPort + ": ");
            if (req.Data != null)
            {
                Logger(Severity.Info, Encoding.UTF8.GetString(req.Data));
            }
            else
            {
                Logger(Severity.Warn, "[null]");
            }

            if (req.Metadata != null && req.Metadata.Count > 0)
            {
                Logger(Severity.Info, "Metadata:");
                foreach (KeyValuePair<object, object> curr in req.Metadata)
                {
                    Logger(Severity.Info, "  " + curr.Key + ": " + curr.Value);
                }
            }

            Dictionary<object, object> retMetadata = new Dictionary<object, object>();
            retMetadata.Add("foo", "bar");
            retMetadata.Add("bar", "baz");
            Logger(Severity.Info, "Sending synchronous response");
            return new SyncResponse(req, retMetadata, "Here is your response!");
        }

        private void Send()
        {
            string message = "userInput";
            lock (_unityProjectClients)
            foreach(string projectIpAddress in _unityProjectClients.Values)
            {

                if (!_server.Send(projectIpAddress, message, null)) Logger(Severity.Warn, "Could not send to " + projectIpAddress);
            }
        }

        /// <summary>
        /// Sends the message with command metadata to every client in the map, meaning only clients
        /// that reported a project name; a failed send is logged and the loop goes on to the next
        /// client.
        /// </summary>
        public void SendMessage(string message)
        {
            Dictionary<object, object> metadata = new Dictionary<object, object>();
            metadata.Add("command", "and-conquer");

            // Send the request to all connected unity projects
            lock (_unityProjectClients)
            foreach(string projectIpAddress in _unityProjectClients.Values)
            {
                if (!_server.Send(projectIpAddress, message, metadata)) Logger(Severity.Warn, "Could not send to " + projectIpAddress);
            }
        }

        public void Dispose()
        {
            // A null server, left by a failed WatsonTcpServer constructor, is skipped.
            if (_server != null)
            {
                _server.DisconnectClients(MessageStatus.Shutdown);
                _server.Dispose();
            }
        }

        /// <summary>
        /// Handles WatsonTCP internal logging
        /// </summary>
        /// <param name="sev"></param>
        /// <param name="msg"></param>
        private void Logger(Severity sev, string msg)
        {
            // With _enableLogging false every message is dropped here. Otherwise the severity
            // picks the VRCLogger level, Debug goes to info, and any severity not listed is
            // dropped.
            if (!_enableLogging) return;

            switch (sev)
            {
                case Severity.Alert:
                case Severity.Critical:
                case Severity.Emergency:
                case Severity.Error:
                    VRC.Core.UpdateDelegator.Dispatch(() =>
                    {
                        VRCLogger.LogError(msg);
                    });
                    break;
                case Severity.Debug:
                case Severity.Info:
                    VRC.Core.UpdateDelegator.Dispatch(() =>
                    {
                        VRCLogger.LogInfo(msg);
                    });
                    break;
                case Severity.Warn:
                    VRC.Core.UpdateDelegator.Dispatch(() =>
                    {
                        VRCLogger.LogWarning(msg);
                    });
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// One type carries both events: isConnected is true for a newly named client and false for
        /// a removed one.
        /// </summary>
        public class ProjectConnectedResult: EventArgs
        {
            public bool isConnected;
            public string projectName;

            public ProjectConnectedResult(bool isConnected, string projectName)
            {
                this.isConnected = isConnected;
                this.projectName = projectName;
            }
        }
    }
}

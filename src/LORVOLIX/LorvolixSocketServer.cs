/*
 * Accepts client socket connections, keeps a record for each one in a shared static registry, and
 * turns incoming bytes into wire messages queued for handling. The server binds its settings in
 * its constructor. RunServer must run before any socket callback: it creates the logger every
 * callback writes to and registers this object as the listener's callback target. On connect, a
 * client record keyed by the resource Guid is added to xClientDS. Each data callback appends bytes
 * to that record's parse state and queues a message once one can be read, and a close or transport
 * error removes the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using WebPortal.Services;
using System.Xml.Linq;
using xEngine.Connector.ServerSocket;
using xEngine.Framework;
using xLab.Requisition;
using xLab.Common;
using WebPortal.Types;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace LORVOLIX
{
    /// <summary>
    /// Implements two interfaces: the socket callback interface, whose methods the listener calls
    /// for each connection, and the logger-context interface, which supplies the name, directory
    /// and level that Logger uses.
    /// </summary>
    public class LorvolixSocketServer : xEngine.Connector.ServerSocket.IServerSocketCallback, IProvideLoggerContext
    {
        private const string CompanyName = "TorsaLor";
        private const string ProductName = "LORVOLIX";
        /// <summary>
        /// Holds every setting bound from configuration; each ParamString, ParamInt or ParamUShort
        /// lookup below reads it and falls back to the given default when a key is absent.
        /// </summary>
        xParamDictionary m_params = new xParamDictionary();

        public LorvolixSocketServer(IConfiguration configuration_)
        {
            // Reads its settings from the "LORVOLIX" configuration section.
            configuration_.GetSection(LorvolixSocketServer.ProductName).Bind(this.m_params);
        }

        // Begin Logger Interface
        public string CallerName
        {
            get { return ProductName; }
        }

        public string LogDirectory
        {
            get { return "LorvoLixPortal"; }
        }

        /// <summary>
        /// Maps the "loglevel" setting to an LL value with a case-sensitive match; a missing key,
        /// an unrecognised name, or a different casing such as "debug" leaves the initial LL.Max.
        /// </summary>
        LL IProvideLoggerContext.MaxLogLevel
        {
            get 
            {
                LL ll = LL.Max;

                switch (this.m_params.ParamString("loglevel", "Max"))
                {
                    case "None":
                        ll = LL.None;
                        break;
                    case "Error":
                        ll = LL.Error;
                        break;
                    case "Warning":
                        ll = LL.Warning;
                        break;
                    case "Info":
                        ll = LL.Info;
                        break;
                    case "Debug":
                        ll = LL.Debug;
                        break;
                    case "Debug1":
                        ll = LL.Debug1;
                        break;
                    case "Debug2":
                        ll = LL.Debug2;
                        break;
                    case "Debug3":
                        ll = LL.Debug3;
                        break;
                    case "Debug4":
                        ll = LL.Debug4;
                        break;
                    case "Max":
                        ll = LL.Max;
                        break;
                }

                return ll;
            }
        }
        // End Logger Interface

        // Begin ServerSocket Interface
        public void OnSocketError(Guid resourceUid, eTransportError error, string message)
        {
            m_log.Error("Transport Error");
            m_log.Error("Guid: " + resourceUid.ToString());
            m_log.Error("Error: " + error.ToString());
            m_log.Error("Message: " + message);

            Console.WriteLine(String.Format("Transport Error on ResourceUID: {0}\r\nError: {1}\r\nMessage: {2}", resourceUid, error, message));

            // Removing the record ends the connection's registry entry, so any later data for the
            // same resource is rejected as coming from a non-logged-in entity.
            if (xClientDS.GetClientInfoByResource(resourceUid) != null)
                xClientDS.Close(resourceUid);
        }

        public void OnClientConnected(Guid resourceUid)
        {
            // Opens a record only for an unseen resource; a second connect with the same Guid is
            // logged, and the existing record and its partial parse state are kept.
            if (xClientDS.GetClientInfoByResource(resourceUid) == null)
            {
                m_log.Info("Client Connected ResourceUID: " + resourceUid.ToString());
                Console.WriteLine("Client Connected.  ResourceUID = " + resourceUid.ToString());
                xClientDS.Open(resourceUid, m_log);
            }
            else
                m_log.Error("Connected Resource already in use UID: " + resourceUid.ToString());
        }

        public void OnSocketClosed(Guid resourceUid)
        {
            // Only known resources are removed; a close for an unknown resource is just logged.
            if (xClientDS.GetClientInfoByResource(resourceUid) == null)
            {
                m_log.Info("Unknown Client Closed Socket.  ResourceID: " + resourceUid.ToString());
                Console.WriteLine("Unknown Client Closed Socket.  ResourceUID = " + resourceUid.ToString());
            }
            else
            {
                m_log.Info("Client Closed Socket.  ResourceID: " + resourceUid.ToString());
                Console.WriteLine("Client Closed Socket.  ResourceUID = " + resourceUid.ToString());
                xClientDS.Close(resourceUid);
            }
        }

        public void OnDataReceived(Guid resourceUid_, byte[] data_, int length_)
        {
            xClientInfo client = xClientDS.GetClientInfoByResource(resourceUid_);
            

            if (client == null)
            {
                m_log.Error("Received data for a non-logged in entity");
                Console.WriteLine("Received data for a non-logged in Client.  ResourceUID: " + resourceUid_.ToString());
                return;
            }
                

            // Bytes accumulate in the per-client parse state, so a message split across several
            // receives is assembled before parsing; appending must come first, or the header check
            // would not see the bytes just received.
            client.m_ps.AppendData(data_, length_);

            // False means there are not yet enough bytes for a header, so the method returns and
            // waits for the next receive.
            if (client.m_ps.TryParseHeader() == false)
                return;

            // A null result means the parsed message type has no mapping, and the message is
            // dropped with a warning.
            xWireMessageBase xwm = xWireMessageBase.Deserialize(client.m_ps);

            if (xwm == null)
            {
                m_log.Warning("Wire message '" + client.m_ps.MessageType.ToString() + "' is not mapped in xPluginBase::m_msgTypeMap.");
                return;
            }

            Console.WriteLine("Received Wire Message from Client Resource: " + resourceUid_.ToString());
            m_log.Debug4("Received Wire Message from Client Resource: " + resourceUid_.ToString());

            // place into handling queue here.
            xClientDS.m_wireMsgInQue.Add(new WireMessageIn(resourceUid_, xwm));
        }

        public void OnPacketSent(Guid resourceUid, Guid packetUid)
        {
        }
        // End ServerSocket Callback Interface

        public xParamDictionary readParameters(String xmlFile)
        {
            // The root element must be named LORVOLIX_SOCKET, compared without regard to case.
            // Otherwise the result is empty. Leaf children of "lorvolix" are read first, then every
            // descendant under "params".
            XElement el = XElement.Load(xmlFile);
            // Under "params" every descendant element is added, including non-leaf ones whose
            // Value is the concatenated text of their children; for example,
            // <params><a>1</a></params> adds key "a" with value "1".
            xParamDictionary parameters = new xParamDictionary();

            if (el != null)
            {
                if (el.Name.ToString().ToUpper() == "LORVOLIX_SOCKET")
                {
                    // Descendants searches the whole tree below the root, so a "lorvolix" element
                    // at any depth is used, and if several match, all of them are read.
                    var lorvolix = el.Descendants("lorvolix");
                    var paramSet = lorvolix.Descendants("params");
                    foreach (XElement attr in lorvolix.Elements())
                    {
                        if (!attr.HasElements)
                        {
                            string key = attr.Name.LocalName;
                            string val = attr.Value;
                            parameters.Add(key, val);
                        }
                    }

                    foreach (XElement attr in paramSet.Descendants())
                    {
                        string key = attr.Name.LocalName;
                        string val = attr.Value;

                        parameters.Add(key, val);
                    }
                }
            }

            return parameters;
        }

        public void RunServer()
        {

            // The logger is created here rather than in the constructor; it must exist before the
            // socket is built, because the socket and every callback log through it.
            m_log = new Logger(this);
            // Defaults apply when a setting is missing: port 10020, no connection limit (-1) and
            // TLS on.
            xParamDictionary listenerParams = new xParamDictionary()
            {
                {"port_number", this.m_params.ParamString("port_number", "10020")},
                {"connection_limit", this.m_params.ParamString("connection_limit", "-1")},
                {"use_tls", this.m_params.ParamString("use_tls", "true")},
                {"loglevel", this.m_params.ParamString("loglevel", "Max")}
            };



            // Settings are stored as strings with string defaults and converted by the typed
            // lookups; report_period defaults to 500 ms.
            int reportPeriodMs = this.m_params.ParamInt("report_period", "500");
            // Parsed as an unsigned short, so the value must fit 0 to 65535; here it only feeds
            // the log messages, while the listener takes its port from listenerParams.
            int listeningPort = this.m_params.ParamUShort("port_number", "10020");
            Log.Information($"Starting Server Socket: Listening on Port: {listeningPort}");
            try
            {
                // Passing this registers the server as the callback target, so the On* methods
                // begin firing once BindAndListen succeeds.
                m_connector = new ServerSocket(this, m_log);

                m_connector.BindAndListen(new ServerSocketParams(listenerParams));
            }
            catch (Exception ex_)
            {
                // A bind failure is logged and not rethrown, so startup continues and the report
                // thread below is still created.
                m_log.Error($"Error opening Server Socket on port {listeningPort} {ex_.Message}");
            }

            // A report_period of 0 or less turns the report thread off; with the default of 500,
            // the thread receives the logger, the connector and the period.
            if (reportPeriodMs> 0)
            {
                m_log.Info($"Starting Report Worker Thread: Period = {reportPeriodMs} ms, Logging = " + this.m_params.ParamString("report_loglevel", "Max"));
                Log.Information($"Starting Report Worker Thread: Period = {reportPeriodMs} ms, Logging = " + this.m_params.ParamString("report_loglevel", "Max"));
                m_Threadxwm = ThreadProcImpl.CreateThread(new ThreadHandlerXwm(m_log, m_connector, reportPeriodMs)._XwmHandler);
            }
            else
            {
                m_log.Info("Report Worker Thread not started");
            }
        }

        // ====================================================================================
        #region Members

        Logger m_log = null;
        ServerSocket m_connector = null;

        ThreadProcImpl m_Threadxwm = null;

        #endregion
    }

    /// <summary>
    /// Process-wide registry of connected clients shared by every socket callback; the methods
    /// below lock SyncRoot around each list access.
    /// </summary>
    public static class xClientDS
    {
        public static object SyncRoot { get { return m_SyncRoot; } }

        public static xClientInfo GetClientInfo(Guid guid_)
        {
            lock (xClientDS.SyncRoot)
            {
                // Matches on gGuid, not on the resource key; returns null when no record matches.
                return xClientDS.xClientList.Find(x => x.gGuid == guid_);
            }
        }

        public static xClientInfo GetClientInfoByResource(Guid resource)
        {
            lock (xClientDS.SyncRoot)
            {
                // Find returns the first match or null, and callers treat null as an unknown
                // resource.
                return xClientDS.xClientList.Find(x => x.m_clientGuid == resource);
            }
        }

        /// <summary>
        /// Adds without checking for duplicates; OnClientConnected performs that check before
        /// calling.
        /// </summary>
        public static void Open(Guid resource, xEngine.Framework.Logger log_ = null)
        {
            xClientInfo info = new xClientInfo(log_);
            info.m_clientGuid = resource;
            lock (xClientDS.SyncRoot)
            {
                xClientDS.xClientList.Add(info);
            }
        }

        public static void Close(Guid resource)
        {
            // The lookup and the removal each take the lock separately; an unknown resource is a
            // no-op.
            xClientInfo info = GetClientInfoByResource(resource);

            if (info != null)
            {
                lock (xClientDS.SyncRoot)
                {
                    xClientDS.xClientList.Remove(info);
                }
            }
        }

        public enum TimerAction
        {
            Start = 0,
            Stop = 1,
            Create = 2,
        }

        /// <summary>
        /// Asks this class's static m_connector to drop the socket of a known resource; unknown
        /// resources are ignored.
        /// </summary>
        public static void Disconnect(Guid resource)
        {
            xClientInfo info = GetClientInfoByResource(resource);

            if (info != null)
            {
                lock (xClientDS.SyncRoot)
                    xClientDS.m_connector.DisconnectResource(resource);
            }
        }

        static object m_SyncRoot = new object();
        public static ServerSocket m_connector = null;
        /// <summary>
        /// Inbound queue that OnDataReceived fills with one entry per parsed message, each tagged
        /// with the resource Guid it arrived on.
        /// </summary>
        public static SyncList<WireMessageIn> m_wireMsgInQue = new SyncList<WireMessageIn>();

        /// <summary>
        /// Each lookup scans this list linearly for the first matching record.
        /// </summary>
        public static List<xClientInfo> xClientList = new List<xClientInfo>();

    }

    /// <summary>
    /// Per-connection state: m_clientGuid is the resource key used by the registry lookups, and
    /// m_ps carries partially received bytes between data callbacks.
    /// </summary>
    public class xClientInfo
    {
        xEngine.Framework.Logger m_log = null;

        public xClientInfo(xEngine.Framework.Logger log = null) { m_log = log; }

        public Guid gGuid = Guid.Empty;
        public string name = string.Empty;

        // This is the key to the client resource info
        public Guid m_clientGuid = Guid.Empty;

        public xWireParseState m_ps = new xWireParseState();
    }

    /// <summary>
    /// Pairs a parsed message with the resource Guid it arrived on, so a consumer can find the
    /// sender with GetClientInfoByResource.
    /// </summary>
    public class WireMessageIn
    {
        public Guid m_clientGuid = Guid.Empty;
        public xWireMessageBase xwm = null;
        public WireMessageIn(Guid client, xWireMessageBase xwm_)
        {
            this.m_clientGuid = client;
            this.xwm = xwm_;
        }
    }
}

// Stand-in for the maker's xEngine.Connector.ServerSocket: a plain TCP listener on any address.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using xEngine.Framework;

namespace xEngine.Connector.ServerSocket
{
    public enum eTransportError { WriteFailed }

    public interface IServerSocketCallback
    {
        void OnSocketError(Guid resourceUid, eTransportError error, string message);
        void OnClientConnected(Guid resourceUid);
        void OnSocketClosed(Guid resourceUid);
        void OnDataReceived(Guid resourceUid, byte[] data, int length);
        void OnPacketSent(Guid resourceUid, Guid packetUid);
    }

    public class ServerSocketParams
    {
        public xParamDictionary Parameters { get; }

        public ServerSocketParams(xParamDictionary parameters)
        {
            Parameters = parameters;
        }
    }

    public class ServerSocket
    {
        readonly IServerSocketCallback m_callback;
        readonly Logger m_log;
        readonly Dictionary<Guid, TcpClient> m_clients = new Dictionary<Guid, TcpClient>();

        public ServerSocket(IServerSocketCallback callback, Logger log)
        {
            m_callback = callback;
            m_log = log;
        }

        /// <summary>Listens on port_number; use_tls "true" is refused (no certificate store here); connection_limit -1 means no limit.</summary>
        public void BindAndListen(ServerSocketParams parameters)
        {
            xParamDictionary p = parameters.Parameters;
            if (p.ParamString("use_tls", "false").Equals("true", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("use_tls is not supported: no certificate store is available");
            int limit = p.ParamInt("connection_limit", "-1");
            var listener = new TcpListener(IPAddress.Any, p.ParamUShort("port_number", "10020"));
            listener.Start();
            m_log.Info("Listening on port " + p.ParamString("port_number", "10020"));
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Guid resource = Guid.NewGuid();
                    lock (m_clients)
                    {
                        if (limit >= 0 && m_clients.Count >= limit)
                        {
                            client.Close();
                            continue;
                        }
                        m_clients[resource] = client;
                    }
                    m_callback.OnClientConnected(resource);
                    new Thread(() => Receive(resource, client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        void Receive(Guid resource, TcpClient client)
        {
            byte[] buffer = new byte[65536];
            try
            {
                int read;
                while ((read = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    m_callback.OnDataReceived(resource, buffer, read);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // A connection closed by DisconnectResource ends here too.
            }
            lock (m_clients)
                m_clients.Remove(resource);
            client.Close();
            m_callback.OnSocketClosed(resource);
        }

        public void DisconnectResource(Guid resource)
        {
            lock (m_clients)
                if (m_clients.TryGetValue(resource, out TcpClient client))
                    client.Close();
        }

        public void AsyncWrite(Guid resource, Guid packetUid, PacketBuffer buffer)
        {
            TcpClient client;
            lock (m_clients)
                m_clients.TryGetValue(resource, out client);
            try
            {
                client.GetStream().Write(buffer.Buffer, 0, buffer.Length);
            }
            catch (Exception ex)
            {
                m_callback.OnSocketError(resource, eTransportError.WriteFailed, ex.Message);
                return;
            }
            m_callback.OnPacketSent(resource, packetUid);
        }
    }
}

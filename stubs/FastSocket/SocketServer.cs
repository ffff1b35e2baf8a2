// Stands in for the Sodao.FastSocket socket library: a small replacement on System.Net.Sockets
// with only the members that the service calls.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Sodao.FastSocket.SocketBase;

namespace Sodao.FastSocket.Server
{
    /// <summary>
    /// TCP server: accepts clients on the port and hands their connections and whole messages to
    /// the service.
    /// </summary>
    public class SocketServer<TMessage> where TMessage : class
    {
        private TcpListener m_listener;
        private AbsSocketService<TMessage> m_service;
        private IProtocol<TMessage> m_protocol;

        public SocketServer(int port, AbsSocketService<TMessage> service, IProtocol<TMessage> protocol)
        {
            m_listener = new TcpListener(IPAddress.Any, port);
            m_service = service;
            m_protocol = protocol;
        }

        /// <summary>
        /// The port listens once Start returns; clients are accepted in the background.
        /// </summary>
        public void Start()
        {
            m_listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    Socket socket = await m_listener.AcceptSocketAsync();
                    m_service.OnConnected(new Connection(socket, m_service, m_protocol));
                }
            });
        }

        private class Connection : IConnection
        {
            private static long s_lastID = 0;
            private Socket m_socket;
            private AbsSocketService<TMessage> m_service;
            private IProtocol<TMessage> m_protocol;
            private int n_closed = 0;

            public Connection(Socket socket, AbsSocketService<TMessage> service, IProtocol<TMessage> protocol)
            {
                m_socket = socket;
                m_service = service;
                m_protocol = protocol;
                ConnectionID = Interlocked.Increment(ref s_lastID);
                LocalEndPoint = (IPEndPoint)socket.LocalEndPoint;
                RemoteEndPoint = (IPEndPoint)socket.RemoteEndPoint;
                LatestActiveTime = DateTime.UtcNow;
            }

            public long ConnectionID { get; private set; }
            public IPEndPoint LocalEndPoint { get; private set; }
            public IPEndPoint RemoteEndPoint { get; private set; }
            public DateTime LatestActiveTime { get; private set; }

            public bool Active
            {
                get { return Volatile.Read(ref n_closed) == 0; }
            }

            public void BeginReceive()
            {
                Task.Run(Receive);
            }

            /// <summary>
            /// Reads until the peer closes or the socket is closed; a message the protocol or the
            /// service throws on is reported to OnException and closes the connection.
            /// </summary>
            private async Task Receive()
            {
                Exception error = null;
                byte[] buffer = new byte[8192];
                int count = 0;
                try
                {
                    while (true)
                    {
                        if (count == buffer.Length)
                            Array.Resize(ref buffer, buffer.Length * 2);
                        int read = await m_socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), SocketFlags.None);
                        if (read == 0)
                            break;
                        LatestActiveTime = DateTime.UtcNow;
                        count += read;
                        int offset = 0;
                        int length;
                        do
                        {
                            TMessage message = m_protocol.Parse(new ArraySegment<byte>(buffer, offset, count - offset), out length);
                            offset += length;
                            if (message != null)
                                m_service.OnReceived(this, message);
                        } while (length > 0 && Active);
                        Buffer.BlockCopy(buffer, offset, buffer, 0, count - offset);
                        count -= offset;
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception ex)
                {
                    error = ex;
                    m_service.OnException(this, ex);
                }
                BeginDisconnect(error);
            }

            /// <summary>
            /// The first call closes the socket and tells the service OnDisconnected; later calls do
            /// nothing.
            /// </summary>
            public void BeginDisconnect(Exception ex)
            {
                if (Interlocked.Exchange(ref n_closed, 1) == 1)
                    return;
                try
                {
                    m_socket.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException)
                {
                }
                m_socket.Close();
                m_service.OnDisconnected(this, ex);
            }

            public void Send(byte[] payload)
            {
                lock (m_socket)
                {
                    try
                    {
                        m_socket.Send(payload);
                    }
                    catch (SocketException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
        }
    }
}

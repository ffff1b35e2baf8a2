// Stands in for the Sodao.FastSocket socket library: a small replacement on System.Net.Sockets
// with only the members that the service calls.
using System;
using System.Net;

namespace Sodao.FastSocket.SocketBase
{
    /// <summary>
    /// One accepted client connection.
    /// </summary>
    public interface IConnection
    {
        long ConnectionID { get; }
        IPEndPoint LocalEndPoint { get; }
        IPEndPoint RemoteEndPoint { get; }
        /// <summary>
        /// UTC time of the latest receive.
        /// </summary>
        DateTime LatestActiveTime { get; }
        /// <summary>
        /// False once the connection is closed, by the peer or by BeginDisconnect.
        /// </summary>
        bool Active { get; }
        /// <summary>
        /// Starts receiving; nothing is read before it is called.
        /// </summary>
        void BeginReceive();
        /// <summary>
        /// Closes the socket; on a connection already closed it does nothing.
        /// </summary>
        void BeginDisconnect(Exception ex);
        /// <summary>
        /// Writes the bytes to the peer; on a closed connection they are dropped.
        /// </summary>
        void Send(byte[] payload);
    }
}

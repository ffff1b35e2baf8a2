// Stands in for the Sodao.FastSocket socket library: a small replacement on System.Net.Sockets
// with only the members that the service calls.
using System;
using Sodao.FastSocket.SocketBase;

namespace Sodao.FastSocket.Server
{
    /// <summary>
    /// The callbacks that SocketServer calls for each connection.
    /// </summary>
    public abstract class AbsSocketService<TMessage>
    {
        public virtual void OnConnected(IConnection connection)
        {
        }

        public virtual void OnDisconnected(IConnection connection, Exception ex)
        {
        }

        public virtual void OnReceived(IConnection connection, TMessage message)
        {
        }

        public virtual void OnException(IConnection connection, Exception ex)
        {
        }
    }
}

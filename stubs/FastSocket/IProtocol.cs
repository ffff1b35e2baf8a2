// Stands in for the Sodao.FastSocket socket library: a small replacement on System.Net.Sockets
// with only the members that the service calls.
using System;

namespace Sodao.FastSocket.Server
{
    public interface IProtocol<TMessage>
    {
        /// <summary>
        /// Cuts one whole message from the front of buffer. readLength is the number of bytes
        /// taken, 0 while the buffer holds no whole message; a message of no content is returned
        /// as null with its length. Throws on bytes that are no message.
        /// </summary>
        TMessage Parse(ArraySegment<byte> buffer, out int readLength);
    }
}

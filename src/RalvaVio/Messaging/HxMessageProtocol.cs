using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Sodao.FastSocket.Server.Messaging
{
    /// <summary>
    /// Cuts HxMessages out of the bytes received: one UTF-8 JSON object a line, ending in "\r\n" or
    /// "\n". A line that is not a JSON object throws.
    /// </summary>
    public class HxMessageProtocol : IProtocol<HxMessage>
    {
        public HxMessage Parse(ArraySegment<byte> buffer, out int readLength)
        {
            int end = Array.IndexOf(buffer.Array, (byte)'\n', buffer.Offset, buffer.Count);
            if (end < 0)
            {
                readLength = 0;
                return null;
            }
            readLength = end - buffer.Offset + 1;
            string line = Encoding.UTF8.GetString(buffer.Array, buffer.Offset, readLength).Trim();
            if (line.Length == 0)
                return null;
            return new HxMessage(JObject.Parse(line));
        }
    }
}

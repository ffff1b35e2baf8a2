/*
 * Wraps one parsed JSON request and writes the replies to it over an IConnection. The constructor
 * copies the request's fields once, with defaults for those that are absent. Each reply starts
 * from a header holding the request's message_id, message_type and method, so the client can match
 * replies to requests, and then gets a status and its own fields. Every reply is written compactly
 * as one UTF-8 line ending in "\r\n". HeartbeatGW is the one exception: it sends the request back
 * as it came.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sodao.FastSocket.SocketBase;

namespace Sodao.FastSocket.Server.Messaging
{
    /// <summary>
    /// One request of the wire format, a JSON object on one line, and the replies to it, each one
    /// JSON line carrying the request's message_id, message_type and method.
    /// </summary>
    public class HxMessage
    {
        // Equal to HxInstruction.INSTYPE_*, which MessageDispatch compares them with.
        public const int MESSAGE_TYPE_HEARTBEAT = 0;
        public const int MESSAGE_TYPE_TASK = 1;
        public const int MESSAGE_TYPE_QUERY = 2;

        /// <summary>
        /// Reply statuses: a task or query gets ACK first and then exactly one of the others, as
        /// the tests expect.
        /// </summary>
        public const int METHOD_STATUS_ACK = 1;
        public const int METHOD_STATUS_COMPLETED = 2;
        public const int METHOD_STATUS_FAILED = 3;
        public const int METHOD_STATUS_ERROR = 4;

        /// <summary>
        /// Missing fields read as an empty string or 0.
        /// </summary>
        public HxMessage(JObject origin)
        {
            // Kept whole so that HeartbeatGW can echo it, fields not copied below included.
            OriginJSON = origin;
            MessageID = (string)origin["message_id"] ?? "";
            // A missing field, or a JSON null, casts to a null int? and so becomes 0, the
            // heartbeat type.
            MessageType = (int?)origin["message_type"] ?? 0;
            Method = (string)origin["method"] ?? "";
            // A missing "parameters", or one that is not a JSON object, gives null here.
            Parameters = origin["parameters"] as JObject;
            Troubleshoot = (int?)origin["troubleshoot"] ?? 0;
        }

        public string MessageID { get; private set; }
        public int MessageType { get; private set; }
        /// <summary>
        /// For a troubleshoot, the error code it treats.
        /// </summary>
        public string Method { get; private set; }
        public JObject Parameters { get; private set; }
        public int Troubleshoot { get; private set; }
        public JObject OriginJSON { get; private set; }
        /// <summary>
        /// Not read from the request; the caller sets it before Heartbeat writes it into the reply.
        /// </summary>
        public int Connected { get; set; }

        public void Heartbeat(IConnection connection)
        {
            JObject reply = Header();
            reply["connected"] = Connected;
            Send(connection, reply);
        }

        public void HeartbeatGW(IConnection connection)
        {
            Send(connection, OriginJSON);
        }

        public void Ack(IConnection connection)
        {
            JObject reply = Header();
            reply["status"] = METHOD_STATUS_ACK;
            Send(connection, reply);
        }

        public void Finish(IConnection connection, JObject data)
        {
            JObject reply = Header();
            reply["status"] = METHOD_STATUS_COMPLETED;
            reply["data"] = data;
            Send(connection, reply);
        }

        public void Failed(IConnection connection, JObject data, string error_code, string error_text, int dealwithtype, int troubleshoot)
        {
            Send(connection, ErrorReply(METHOD_STATUS_FAILED, data, error_code, error_text, dealwithtype, troubleshoot));
        }

        public void Error(IConnection connection, JObject data, string error_code, string error_text, int dealwithtype, int troubleshoot)
        {
            Send(connection, ErrorReply(METHOD_STATUS_ERROR, data, error_code, error_text, dealwithtype, troubleshoot));
        }

        /// <summary>
        /// Failed and Error build the same reply and differ only in this status: 3 or 4.
        /// </summary>
        private JObject ErrorReply(int status, JObject data, string error_code, string error_text, int dealwithtype, int troubleshoot)
        {
            JObject reply = Header();
            reply["status"] = status;
            reply["data"] = data;
            reply["error_code"] = error_code;
            reply["error_text"] = error_text;
            reply["dealwithtype"] = dealwithtype;
            reply["troubleshoot"] = troubleshoot;
            return reply;
        }

        /// <summary>
        /// message_id, message_type and method are copied unchanged, so every reply can be matched
        /// to its request. The tests' Client.Next relies on this.
        /// </summary>
        private JObject Header()
        {
            JObject reply = new JObject();
            reply["message_id"] = MessageID;
            reply["message_type"] = MessageType;
            reply["method"] = Method;
            return reply;
        }

        private static void Send(IConnection connection, JObject reply)
        {
            // Formatting.None keeps the JSON on one line, and the "\r\n" ends it, which is how
            // HxMessageProtocol cuts messages on '\n'.
            connection.Send(Encoding.UTF8.GetBytes(reply.ToString(Formatting.None) + "\r\n"));
        }
    }
}

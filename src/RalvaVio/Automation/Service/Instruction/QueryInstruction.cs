/*
 * Wraps a query message, optionally with a parsed command, and exposes a delegate field that
 * callers can assign as a data callback.
 */
using Sodao.FastSocket.Server.Messaging;

namespace RalvaVio.Automation.Service.Instruction
{
    public class QueryInstruction : HxInstruction
    {
        public QueryDataDelegate OnDataReturned;
        private HxInsParser command = null;

        public QueryInstruction(HxMessage message) : base(message) { }

        public QueryInstruction(HxMessage message, HxInsParser cmd) : base(message)
        {
            command = cmd;
        }

    }
}

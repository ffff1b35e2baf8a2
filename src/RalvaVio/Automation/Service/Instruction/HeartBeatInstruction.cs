/*
 * Wraps a heartbeat message as an instruction and adds nothing to the base class.
 */
using Sodao.FastSocket.Server.Messaging;

namespace RalvaVio.Automation.Service.Instruction
{
    public class HeartBeatInstruction : HxInstruction
    {
        public HeartBeatInstruction(HxMessage message) : base(message) { }

    }
}

/*
 * Wraps the client's troubleshoot reply and exposes its chosen treatment code, which
 * InstructionManager tests against the pending task's allowed mask.
 */
using Sodao.FastSocket.Server.Messaging;

using RalvaVio.Automation.Library.HxDriverLib;

namespace RalvaVio.Automation.Service.Instruction
{
    public class TroubleshootInstruction:HxInstruction
    {
        public TroubleshootInstruction(HxMessage message) : base(message)
        { 
        }

        public int TSCode
        {
            get { return m_Message.Troubleshoot;}
        }

    }
}

/*
 * Base wrapper that exposes a received message's ID, method and type as instruction properties and
 * holds a task status code. The status starts at -1, and only subclasses change it, through the
 * protected field.
 */
using System;

using Sodao.FastSocket.Server.Messaging;

namespace RalvaVio.Automation.Service.Instruction
{
    public class HxInstruction : IInstruction
    {
        public const int INSTYPE_HeartBeat = 0;
        public const int INSTYPE_Task = 1;
        public const int INSTYPE_Query = 2;
        public const int INSTYPE_Troubleshoot = 3;

        public const int TASKSTAT_Scheduled = 0;
        public const int TASKSTAT_InProgress = 1;
        public const int TASKSTAT_Completed = 2;
        public const int TASKSTAT_Failed = 3;
        public const int TASKSTAT_Canceled = 4;

        protected HxMessage m_Message;

        // Instruction的状态，0:预处理;1:执行中;2:完成;3:处理失败;4:取消
        protected int n_TaskStatus;

        public HxInstruction(HxMessage message)
        {
            m_Message = message;
            // -1 lies outside the TASKSTAT range of 0 to 4, which marks an instruction whose
            // status has never been set.
            n_TaskStatus = -1;
        }
        public string InsId
        {
            get { return m_Message.MessageID; }
        }

        public string InsName
        {
            get { return m_Message.Method; }
        }

        /// <summary>
        /// InstructionManager compares Type with the INSTYPE constants, so message types must use
        /// the same numbering.
        /// </summary>
        public int Type
        {
            get { return m_Message.MessageType; }
        }

        public int Status
        {
            get { return n_TaskStatus; }
        }

        public HxMessage Message
        {
            get { return m_Message; }
        }

    }
}

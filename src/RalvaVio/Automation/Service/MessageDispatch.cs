/*
 * Routes each parsed client message by type into the instruction manager and turns failures into
 * Failed replies. Task and query messages are first acknowledged to every connection and then
 * wrapped as a TaskInstruction, while troubleshoot messages are wrapped as a
 * TroubleshootInstruction. A single instance, created on the first GetInstance call, owns the one
 * InstructionManager, so all connections share the same task tracking.
 */
using TeltaVio.Exceptions;
using Sodao.FastSocket.Server.Messaging;
using System;
using Utility;
using RalvaVio.Automation.Library.HxDriverLib;
using RalvaVio.Automation.Service.Instruction;
using RalvaVio.Automation.Service.Interface;

namespace RalvaVio.Automation.Service
{
    /// <summary>
    /// 消息调度，负责逻辑判断、设备驱动设置和指令调度
    /// </summary>
    internal class MessageDispatch : IMessageDispatch
    {
        private static MessageDispatch m_Instance;
        private HxMessage m_taskMessage;
        private InstructionManager insManager;

        private MessageDispatch()
        {
            insManager = new InstructionManager();
        }
        public static MessageDispatch GetInstance()
        {
            if(m_Instance == null)
            {
                m_Instance = new MessageDispatch();
            }
            return m_Instance;
        }

        /// <summary>
        /// 提供socket通知消息连接状态的功能
        /// </summary>
        /// <param name="isConnect">连接标识符</param>
        public void OnConnect(bool isConnect)
        {
            insManager.OnConnect(isConnect);
        }

        /*
         * 指令解析
         */
        public void Parse(HxMessage message)
        {
            // The ACK is sent before the instruction is created, so a client receives it even when
            // the instruction then fails and a Failed reply follows. From 0 sends it to every
            // connection, not only to the sender.
            if (HxMessage.MESSAGE_TYPE_TASK == message.MessageType || HxMessage.MESSAGE_TYPE_QUERY == message.MessageType)
            {
                HxTcpHandler.ReplyAckMessage(message, 0);
                LogConstant.logger.Print($"已收到{message.Method}指令，发送确认帧");
            }
            // The switch compares MessageType with the INSTYPE constants. A type with no case,
            // such as heartbeat, is ignored here.
            switch (message.MessageType)
            {
                case HxInstruction.INSTYPE_Task:
                // Query messages take the same path as tasks and are wrapped as TaskInstruction.
                // InstructionManager keeps only task-type ones as the current task.
                case HxInstruction.INSTYPE_Query:
                    try
                    {
                        TaskInstruction tIns = new TaskInstruction(message);
                        insManager.Add(tIns);
                    }
                    catch (TaskUncompletedException e)
                    {
                        LogConstant.logger.Print(e.Message);
                        HxTcpHandler.ReplyFailedMessage(message, ResponseMessagePackage.NullData, e.ErrCode, e.Message);
                    }
                    catch(UndefinedInstructionException e)
                    {
                        LogConstant.logger.Print(e.Message);
                        HxTcpHandler.ReplyFailedMessage(message, ResponseMessagePackage.NullData, e.ErrCode, e.Message);
                    }
                    catch (Exception e)
                    {
                        LogConstant.logger.Print(e.Message);
                        HxTcpHandler.ReplyFailedMessage(message, ResponseMessagePackage.NullData, "EC_UNKOWN", e.Message);
                    }
                    break;
                case HxInstruction.INSTYPE_Troubleshoot:
                    try
                    {
                        LogConstant.logger.Print($"收到针对错误{message.Method}的错误处理");
                        TroubleshootInstruction tsIns = new TroubleshootInstruction(message);
                        insManager.Add(tsIns);
                    }
                    catch (Exception e)
                    {
                        LogConstant.logger.Print(e.Message);
                        HxTcpHandler.ReplyFailedMessage(message, ResponseMessagePackage.NullData, "EC-00-000", e.Message);
                    }
                    break;
            }
        }

    }
}

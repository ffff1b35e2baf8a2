/*
 * Tracks received task instructions and routes their outcomes and the client's troubleshoot
 * replies. Add for a task hands it to InsProtocol together with OnTaskFinish and OnTaskAbort as
 * callbacks, and keeps the latest task-type instruction. Those callbacks set the task's status and
 * send Finish or Failed. Add for a troubleshoot instruction forwards the client's treatment to
 * that task's error handler only after checking the task's state, ID and allowed mask.
 */
using System;

using Sodao.FastSocket.Server.Messaging;
using System.Threading;
using Newtonsoft.Json.Linq;
using RalvaVio.Automation.Library.HxDriverLib;
using TeltaVio.Exceptions;
using RalvaVio.Automation.Service.Interface;
using Utility;

namespace RalvaVio.Automation.Service.Instruction
{
    public class InstructionManager
    {
        private static readonly object qryLock = new object();
        private Timer qTimer;
        private InsProtocol insProtocol;
        public InstructionManager()
        {
            insProtocol = new InsProtocol();
        }

        public void OnConnect(bool isConnect)
        {
            insProtocol.OnConnect(isConnect);
        }
        /*
         * 当处理的任务对象完成时触发该方法
         */
        public void OnTaskFinish(TaskInstruction tIns, JObject data, int status)
        {
            if(tIns != null)
            {
                // Any status other than completed is reported as Failed with the generic code
                // EC-00-000, and the task is marked failed.
                if (status == HxMessage.METHOD_STATUS_COMPLETED)
                {
                    tIns.Finish();
                    HxTcpHandler.ReplyFinishMessage(tIns.Message, data);
                }
                else
                {
                    tIns.Abort();
                    HxTcpHandler.ReplyFailedMessage(tIns.Message, data, "EC-00-000", "OnTaskFinish status=failed");
                }
            }
        }

        /// <summary>
        /// Marks the task failed and sends Failed with no data, the generic code EC-00-000 and
        /// errString as the text.
        /// </summary>
        public void OnTaskAbort(TaskInstruction tIns, string errCode, string errString)
        {
            if (tIns != null)
            {
                tIns.Abort();
                HxTcpHandler.ReplyFailedMessage(tIns.Message, ResponseMessagePackage.NullData, "EC-00-000", errString);
            }
        }

        /// <summary>
        /// The latest task-type instruction. Each new task replaces it, so a troubleshoot reply can
        /// only address the most recent task.
        /// </summary>
        TaskInstruction t_Instruction = null;

        public void Add(TaskInstruction tIns)
        {
            LogConstant.logger.Print(string.Format("收到指令:{0},{1}", tIns.InsName, tIns.InsId));

            // tIns is passed by ref, so the instruction stored below is whatever reference
            // AsyncTask leaves in it.
            insProtocol.AsyncTask(ref tIns, new OnTaskFinishDelegate(OnTaskFinish), new OnTaskAbortDelegate(OnTaskAbort));
            // Queries also come here; only a task is the one that troubleshoot replies treat
            if (tIns.Type == HxInstruction.INSTYPE_Task)
                t_Instruction = tIns;
        }

        public void Add(QueryInstruction qIns)
        {
            lock(qryLock)
            {
            }
        }

        public void Add(TroubleshootInstruction tsIns)
        {
            // The checks run in order, and the first one that fails only logs, with no reply sent.
            // For example, for an in-progress task with ID A and mask 5, a reply for A with code 2
            // fails the mask test, while code 4 is forwarded.
            if(t_Instruction == null)
            {
                LogConstant.logger.Print("没有前置错误可以处理");
            }else if(t_Instruction.Status != TaskInstruction.TASKSTAT_InProgress)
            {
                LogConstant.logger.Print($"任务状态不符合错误处理要求，当前状态为:{t_Instruction.Status}");
            }else if(!tsIns.InsId.Equals(t_Instruction.InsId))
            {
                LogConstant.logger.Print($"任务ID不一致，当前需要处理的任务ID为:{t_Instruction.InsId}");
            }else if(!(t_Instruction.ErrorHandler.MatchTSCode(tsIns.TSCode)))
            {
                LogConstant.logger.Print($"错误处理方式{tsIns.TSCode}不符合要求");
            }else
            {
                LogConstant.logger.Print($"开始处理错误，TS Code={tsIns.TSCode}");
                // ReplyAsync returns at once, and the handler for the treatment runs on a pool
                // thread.
                t_Instruction.ErrorHandler.ReplyAsync(tsIns.TSCode);
            }
        }



    }
}

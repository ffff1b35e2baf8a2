/*
 * Wraps a task message with its own HxTroubleShoot error handler and the status changes of a task.
 * Its error and abort callbacks forward to that handler, which replies to the client, while
 * OnFinishTest replies Finish directly. InstructionManager reads the status and accepts
 * troubleshoot replies only while the task is in progress.
 */
using System.Collections.Generic;
using Sodao.FastSocket.Server.Messaging;
using Newtonsoft.Json.Linq;

using RalvaVio.Automation.Library.HxDriverLib;

namespace RalvaVio.Automation.Service.Instruction
{
    /// <summary>
    /// Task是操作级别的指令，Task指令下发后返回ACK表示可以开始执行，同一个设备不能同时下发多个Task指令
    /// 当执行完成后上报完成表示执行完成，以免进入下次阻塞
    /// </summary>
    public class TaskInstruction : HxInstruction
    {

        public HxTroubleShoot ErrorHandler;

        private HxInsParser command = null;



        public TaskInstruction(HxMessage message) : base(message) {
            // Each task gets a fresh handler, so error state and event subscriptions do not carry
            // over between tasks.
            ErrorHandler = new HxTroubleShoot();

        }

        public TaskInstruction(HxMessage message, HxInsParser cmd) : base(message)
        {
            ErrorHandler = new HxTroubleShoot();
            command = cmd;
        }

        public void OnTaskError(object objMsg, string errCode, int TroubleshootPossibility, string message, int dealwithtype)
        {
            LogConstant.logger.Print("OnTaskError: " + message);
            // objMsg must be a JObject with a message_id. Otherwise the as-cast or the key lookup
            // yields null, and calling ToString on it throws NullReferenceException.
            JObject obj = objMsg as JObject;
            string msgid = obj["message_id"].ToString();
            if (Message.MessageID == msgid)//only end current task 
            {
                ErrorHandler.Error(Message, errCode, TroubleshootPossibility, message, dealwithtype);
            }

        }

        /// <summary>
        /// Unlike OnTaskError, this makes no message ID check. The handler may block until no
        /// troubleshoot wait is running before it sends Failed.
        /// </summary>
        public void OnTaskAbort(object objMsg, string errCode, int TroubleshootPossibility, string message, int dealwithtype)
        {
            ErrorHandler.Abort(Message, errCode, TroubleshootPossibility, message, dealwithtype);
        }

        /// <summary>
        /// Sends Finish with an empty JSON object.
        /// </summary>
        public void OnFinishTest(Dictionary<string, int> result)
        {
            JObject obj = new JObject();
            HxTcpHandler.ReplyFinishMessage(Message, obj);
        }

        /*
         * 提供Task的一些状态设置功能
         * 
         */
        public void Standby()
        {
            n_TaskStatus = TASKSTAT_Scheduled;
        }

        public void Execute()
        {
            // InstructionManager forwards troubleshoot replies only while the status has this
            // value, 1.
            n_TaskStatus = TASKSTAT_InProgress;
        }
        public void Finish()
        {
            n_TaskStatus = TASKSTAT_Completed;
        }
        public void Abort()
        {
            // Records Failed (3), not Canceled (4).
            n_TaskStatus = TASKSTAT_Failed;
        }

    }
}

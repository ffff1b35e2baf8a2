/*
 * Holds the error state of one task and the handshake with the client about how to treat that
 * error. Error records the code, text and allowed treatments, clears any earlier reply and sends
 * an Error reply. Wait or WaitAsync then polls until Reply or ReplyAsync stores the client's
 * choice and raises the matching Ignore, Retry or Abort event. Abort waits until no wait is
 * running and then sends a Failed reply that carries the original message JSON.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Sodao.FastSocket.Server;
using Sodao.FastSocket.Server.Messaging;
using Newtonsoft.Json.Linq;

namespace RalvaVio.Automation.Service.Instruction
{
    public class HxTroubleShoot
    {
        public const int TS_Ignore = 1;
        public const int TS_Retry = 2;
        public const int TS_Abort = 4;
        /// <summary>
        /// Bit mask of the treatments the client may choose: 1 is ignore, 2 is retry and 4 is
        /// abort. It defaults to all three, which is 7.
        /// </summary>
        private int p_Troubleshoot = TS_Ignore | TS_Retry | TS_Abort;
        //deal with type, 0 end current task, 1 for other task
        private int nDealwithtype = 0;
        private string str_errCode;
        private string str_Message;
        /// <summary>
        /// True while Wait or WaitAsync is polling. Abort holds off until it drops.
        /// </summary>
        private bool b_onWaiting = false;
        /// <summary>
        /// The client's chosen treatment. -1 means no choice has been received for the current
        /// error.
        /// </summary>
        private int r_Troubleshoot = -1;

        public event TroubleShootDelegate IgnoreTrigger;
        public event TroubleShootDelegate RetryTrigger;
        public event TroubleShootDelegate AbortTrigger;

        public void Error(HxMessage hxMessage, string errCode, int TroubleshootPossibility, string MsgText, int nDealwithtype)
        {
            str_errCode = errCode;
            p_Troubleshoot = TroubleshootPossibility;
            str_Message = MsgText;
            this.nDealwithtype = nDealwithtype;
            // A new error waits for a new reply
            r_Troubleshoot = -1;

            // These fields are sent as JSON. error_possible_treatment carries the mask, for
            // example 6 when retry or abort is allowed.
            JObject data = JObject.FromObject(new { error_code = str_errCode,
                error_text = str_Message,
                error_possible_treatment = p_Troubleshoot,
                dealwithtype = nDealwithtype
        }); 
            HxTcpHandler.ReplyErrorMessage(hxMessage, data, str_errCode, str_Message, nDealwithtype, p_Troubleshoot);
        }
        public void Abort(HxMessage hxMessage, string errCode, int TroubleshootPossibility, string MsgText, int nDealwithtype)
        {
            // Polls once a second, so a Failed reply is not sent while a Wait is still expecting
            // the client's choice.
            while (b_onWaiting)
            {
                Thread.Sleep(1000);
            }
            str_errCode = errCode;
            p_Troubleshoot = TroubleshootPossibility;
            str_Message = MsgText;
            this.nDealwithtype = nDealwithtype;
            HxTcpHandler.ReplyFailedMessage(hxMessage, hxMessage.OriginJSON, str_errCode, str_Message, nDealwithtype, p_Troubleshoot);
        }

        /// <summary>
        /// Bitwise test. With mask 3 (ignore|retry), code 2 matches and code 4 does not. Code 0
        /// never matches, and a combined code such as 6 matches if either of its bits is allowed.
        /// </summary>
        public bool MatchTSCode(int TS_Code)
        {
            return (p_Troubleshoot & TS_Code) > 0;
        }

        /// <summary>
        /// Blocks the caller and checks every 500 ms. It returns only after a reply arrives, so
        /// without one it does not return.
        /// </summary>
        public void Wait()
        {
            b_onWaiting = true;
            // r_Troubleshoot is -1 from the latest Error until the client's reply to it.
            while(r_Troubleshoot<0)
            {
                Thread.Sleep(500);
            }
            b_onWaiting = false;
        }

        /// <summary>
        /// Because this is async void, the caller resumes at the first await and cannot await
        /// completion. b_onWaiting stays true until the polling task ends.
        /// </summary>
        public async void WaitAsync()
        {
            b_onWaiting = true;
            await Task.Run(() =>
            {
                while(r_Troubleshoot < 0 )
                {
                    Thread.Sleep(500);
                }
            }
            );
            b_onWaiting = false;
        }

        /// <summary>
        /// Storing the reply first releases any waiter, and the event then runs on the caller's
        /// thread. Only the exact values 1, 2 and 4 raise an event; another value, such as 3, ends
        /// the wait without any event. The chosen event needs a subscriber, because invoking a null
        /// event throws NullReferenceException.
        /// </summary>
        public void Reply(int TroubleshootReply)
        {
            r_Troubleshoot = TroubleshootReply;
            if (TroubleshootReply == TS_Ignore)
                IgnoreTrigger();
            else if (TroubleshootReply == TS_Retry)
                RetryTrigger();
            else if (TroubleshootReply == TS_Abort)
                AbortTrigger();
        }

        /// <summary>
        /// Works like Reply, but the handler runs on a pool thread. Because this is async void, the
        /// caller returns at once.
        /// </summary>
        public async void ReplyAsync(int TroubleshootReply)
        {
            r_Troubleshoot = TroubleshootReply;
            if (TroubleshootReply == TS_Ignore)
                await Task.Run(() => { IgnoreTrigger(); });
            else if (TroubleshootReply == TS_Retry)
                await Task.Run(() => { RetryTrigger(); });
            else if (TroubleshootReply == TS_Abort)
                await Task.Run(() => { AbortTrigger(); });
        }

        /// <summary>
        /// Finalizer that prints the method name of each handler to the console and unsubscribes it
        /// from all three events.
        /// </summary>
        ~HxTroubleShoot()
        {
            if(IgnoreTrigger != null)
            {
                var delegates = IgnoreTrigger.GetInvocationList();
                foreach (var del in delegates)
                {
                    Console.WriteLine(del.Method.Name);
                    this.IgnoreTrigger -= del as TroubleShootDelegate;
                }
            }


            if (RetryTrigger != null)
            {
                var delegates = RetryTrigger.GetInvocationList();
                foreach (var del in delegates)
                {
                    Console.WriteLine(del.Method.Name);
                    this.RetryTrigger -= del as TroubleShootDelegate;
                }
            }

            if (AbortTrigger != null)
            {
                var delegates = AbortTrigger.GetInvocationList();
                foreach (var del in delegates)
                {
                    Console.WriteLine(del.Method.Name);
                    this.AbortTrigger -= del as TroubleShootDelegate;
                }
            }
        }
    }
}

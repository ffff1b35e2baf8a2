// Stands in for the device: the device's own runtime is not part of this code. Movements are
// simulated with ISimulator's block timer.
using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using TeltaVio.Exceptions;
using TeltaVio.Instruction;
using RalvaVio.Automation.Service.Instruction;
using RalvaVio.Automation.Service.Interface;

namespace RalvaVio.Automation.Library.HxDriverLib
{
    /// <summary>
    /// Simulated device runtime: InsProtocol invokes its public methods by the message's method name.
    /// </summary>
    public class HxSimulator : ISimulator, IRuntime
    {
        public ErrorHandleDelegate errorHandle { get; set; }
        public ErrorHandleDelegate abortHandle { get; set; }
        public RuntimeState State { get; set; }

        // The treatment the client chose for a waiting Move, -1 while none
        private volatile int n_Treatment = -1;
        // Moves that hold the device or wait for a treatment
        private int n_Moves = 0;

        /// <summary>
        /// Moves for parameters.time ms (1000 when absent). While another Move holds the device it
        /// reports an error and waits for the client's treatment: Retry tries again, Ignore returns
        /// at once, Abort throws.
        /// </summary>
        public JObject Move(JObject message)
        {
            JToken parameters = message["parameters"];
            eMovement movement = (eMovement)Enum.Parse(typeof(eMovement), (string)parameters["movement"]);
            int time = (int?)parameters["time"] ?? 1000;
            Interlocked.Increment(ref n_Moves);
            try
            {
                while (!BlockTime(time))
                {
                    State = RuntimeState.OnError;
                    n_Treatment = -1;
                    errorHandle(message, "EC-01-001", HxTroubleShoot.TS_Ignore | HxTroubleShoot.TS_Retry | HxTroubleShoot.TS_Abort, "设备忙，无法执行" + movement, 0);
                    while (n_Treatment < 0)
                    {
                        Thread.Sleep(500);
                    }
                    if (n_Treatment == HxTroubleShoot.TS_Ignore)
                        return null;
                    if (n_Treatment == HxTroubleShoot.TS_Abort)
                        throw new TaskUncompletedException("任务已中止:" + movement);
                }
                State = RuntimeState.OnBusy;
                WaitForBlock();
                State = RuntimeState.OnIdle;
                return HxInsParser.ReturnDataWrapper(new PairItem("movement", movement));
            }
            finally
            {
                Interlocked.Decrement(ref n_Moves);
            }
        }

        public JObject GetState(JObject message)
        {
            return HxInsParser.ReturnDataWrapper(new PairItem("state", State));
        }

        public void ReplyIgnore()
        {
            n_Treatment = HxTroubleShoot.TS_Ignore;
        }

        public void ReplyRetry()
        {
            n_Treatment = HxTroubleShoot.TS_Retry;
        }

        public void ReplyAbort()
        {
            n_Treatment = HxTroubleShoot.TS_Abort;
        }

        /// <summary>
        /// Back to idle once no Move holds the device or waits, so that a Move ended by Ignore or
        /// Abort leaves no error state; a Move still running or waiting keeps its state.
        /// </summary>
        public void Dispose()
        {
            if (Volatile.Read(ref n_Moves) == 0)
                State = RuntimeState.OnIdle;
        }

        public void OnConnected(bool isConnected)
        {
            LogConstant.logger.Print("[Simulator]连接状态:" + isConnected);
        }
    }
}

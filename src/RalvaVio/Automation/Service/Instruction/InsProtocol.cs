/*
 * Loads a runtime type named in app settings and sends instructions to it by reflection, matching
 * each instruction name to a public method on that runtime. AsyncTask links the instruction's
 * error handler to the runtime's reply methods and the runtime's error and abort handles to the
 * instruction. It then runs the method on a background task, reports through the finish or abort
 * callback, and detaches the handles. Query calls a method synchronously and returns its result,
 * and OnConnect forwards the connection state to an optional OnConnected method. The constructor
 * creates a single runtime that every call shares, and the lock serializes changes to its delegate
 * handles.
 */
using TeltaVio.Exceptions;
using Newtonsoft.Json.Linq;
using Sodao.FastSocket.Server.Messaging;
using System;
using System.Configuration;
using System.Reflection;
using System.Threading.Tasks;
using RalvaVio.Automation.Library.HxDriverLib;
using RalvaVio.Automation.Service.Interface;

namespace RalvaVio.Automation.Service.Instruction
{
    public class InsProtocol
    {
        IRuntime m_runtime;
        // Guards the runtime's errorHandle and abortHandle, which tasks add to and remove from
        private readonly object m_handleLock = new object();

        public InsProtocol()
        {
            CreateRuntime();
        }

        private IProtocolArgs ProtocolParse(HxMessage message)
        {
            // The args class is found by name as Method plus "InsArgs". A null return means no
            // such type is loaded, and any constructor failure, including a missing one-argument
            // constructor, becomes UndefinedInstructionException.
            Type insArgsType = Type.GetType("BriroZo.Service.Instruction." + message.Method + "InsArgs");
            if (insArgsType == null)
            {
                return null;
            }
            try
            {
                return (IProtocolArgs)Activator.CreateInstance(insArgsType, new object[] { message.Parameters });
            }
            catch (Exception)
            {
                throw new UndefinedInstructionException("执行方法不存在:" + message.Method);
            }
        }

        private void CreateRuntime()
        {
            string runtimetype = "";
            string issimulator = ConfigurationManager.AppSettings.Get("IsSimulator");
            // Only the exact string "true" selects the simulator; any other value, or a missing
            // key, falls back to the Runtime setting.
            if (issimulator == "true")
                runtimetype = ConfigurationManager.AppSettings.Get("Simulator");
            else
                runtimetype = ConfigurationManager.AppSettings.Get("Runtime");

            // The named type must resolve and must have a public parameterless constructor, or
            // construction throws.
            m_runtime = (IRuntime)Activator.CreateInstance(Type.GetType(runtimetype));
        }

        public void DestroyRuntime()
        {
        }

        public void OnConnect(Boolean isConnect)
        {
            Task task = Task.Run(()=> {
                // OnConnected is optional, so a runtime without it simply ignores connection
                // changes; the call runs without being awaited.
                MethodInfo method = m_runtime.GetType().GetMethod("OnConnected");

                if (method != null)
                {
                    method.Invoke(m_runtime, new object[] { isConnect });
                }
            });
        }

        public void AsyncTask(ref TaskInstruction tIns, OnTaskFinishDelegate finishCallback, OnTaskAbortDelegate abortCallback)
        {
            JObject Obj = tIns.Message.OriginJSON;

            tIns.ErrorHandler.AbortTrigger += m_runtime.ReplyAbort;
            tIns.ErrorHandler.RetryTrigger += m_runtime.ReplyRetry;
            tIns.ErrorHandler.IgnoreTrigger += m_runtime.ReplyIgnore;

            lock (m_handleLock)
            {
                m_runtime.errorHandle += tIns.OnTaskError;
                m_runtime.abortHandle += tIns.OnTaskAbort;
            }
            // A ref parameter cannot be captured inside a lambda, so the task body works on this
            // local copy.
            TaskInstruction instruction = tIns;
            string methodName = tIns.InsName;

            Task task = new Task(() => {
                try
                {
                    LogConstant.logger.Print("Task Method=" + methodName + " ---- 开始");
                    MethodInfo method = m_runtime.GetType().GetMethod(methodName);

                    if (method != null)
                    {
                        LogConstant.logger.Print("Method=" + method.Name + " ---- run");
                        // Invoke wraps anything the runtime method throws in
                        // TargetInvocationException, which is why the catch takes InnerException
                        // when it is present.
                        JObject data = (JObject)method.Invoke(m_runtime, new object[] { Obj });
                        if (data == null)
                            data = new JObject();

                        LogConstant.logger.Print("Method=" + method.Name + " ---- run finish");
                        finishCallback(instruction, data, HxMessage.METHOD_STATUS_COMPLETED);
                    }
                    else
                    {
                        LogConstant.logger.Print("Method=" + methodName + " ---- Not Support this method");
                        abortCallback(instruction, "EC_000_UNKNOWN", "Not Support this method: " + methodName);
                    }
                    m_runtime.Dispose();
                }
                catch (Exception ex)
                {
                    Exception error = ex.InnerException ?? ex;
                    LogConstant.logger.Print("Catch expeption Method=" + methodName + " ---- " + error.Message);
                    abortCallback(instruction, "EC_000_UNKNOWN", error.Message);
                    m_runtime.Dispose();
                }
                finally
                {
                    // Detaching here stops later runtime errors from reaching an instruction that
                    // has already finished.
                    lock (m_handleLock)
                    {
                        m_runtime.errorHandle -= instruction.OnTaskError;
                        m_runtime.abortHandle -= instruction.OnTaskAbort;
                    }
                }
            });

            task.ContinueWith(r =>
            {
                Exception error = task.Exception.InnerException.InnerException ?? task.Exception.InnerException;
                LogConstant.logger.Print("Task 错误结束 Method=" + methodName + " ---- " + error.Message);
                abortCallback(instruction, "EC_000_UNKNOWN", error.Message);
            }, TaskContinuationOptions.OnlyOnFaulted);

            // The continuation is attached before Start, so no fault can slip past it, and Execute
            // runs before the work begins.
            tIns.Execute();
            task.Start();
        }

        public JObject Query(QueryInstruction qIns)
        {
            // Unlike AsyncTask, a missing method throws instead of calling an abort callback, and
            // the whole message is passed rather than OriginJSON.
            MethodInfo method = m_runtime.GetType().GetMethod(qIns.InsName);
            if (method == null)
                throw new UndefinedInstructionException("执行方法不存在:" + qIns.InsName);
            return (JObject)method.Invoke(m_runtime, new object[] { qIns.Message });
        }
    }
}

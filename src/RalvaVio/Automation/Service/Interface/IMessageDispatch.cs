/*
 * Declares what a runtime must provide to the instruction layer: two error callback slots, a
 * state, replies for abort, retry and ignore after an error, and Dispose. It also declares a
 * dispatcher that receives connection changes and incoming messages.
 */
using Sodao.FastSocket.Server.Messaging;
using System;
using System.Collections.Generic;

namespace RalvaVio.Automation.Service.Interface
{
    // 错误回调
    public delegate void ErrorHandleDelegate(object msgObj, string errcode, int troubleshoot, string message, int dealwithtype);
    public delegate void FinishHandleDelegate(Dictionary<string, int> result);

    public enum RuntimeState
    {
        OnIdle = 0,
        OnBusy,
        OnError,
    }

    public interface IRuntime
    {
        // 错误回调
       ErrorHandleDelegate errorHandle { get; set; }
        // 错误回调
        ErrorHandleDelegate abortHandle { get; set; }

        RuntimeState State { get; set; }

        void ReplyAbort();

        void ReplyRetry();

        void ReplyIgnore();
        void Dispose();
    }

    public interface IMessageDispatch
    {
        void OnConnect(Boolean isConnect);
        void Parse(HxMessage message);
    }
}

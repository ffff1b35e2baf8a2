using Newtonsoft.Json.Linq;

namespace RalvaVio.Automation.Service.Instruction
{
    public delegate void TroubleShootDelegate();

    // Task complete, task will send data and status to sender
    public delegate void OnTaskFinishDelegate(TaskInstruction tIns, JObject data, int status);

    /// <summary>
    /// Raised instead of the finish delegate when a task cannot run; errCode and errString say why.
    /// </summary>
    public delegate void OnTaskAbortDelegate(TaskInstruction tIns, string errCode, string errString);

    public delegate void QueryDataDelegate(JObject data);
}

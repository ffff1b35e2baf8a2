using System;

namespace RalvaVio.Automation.Library.HxDriverLib
{
    /// <summary>
    /// The service's log: each line printed to the console with its time.
    /// </summary>
    public class LogConstant
    {
        public static readonly LogConstant logger = new LogConstant();

        public void Print(string message)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message);
        }
    }
}

using System;

namespace TeltaVio.Exceptions
{
    /// <summary>
    /// A task that ended before it was done.
    /// </summary>
    public class TaskUncompletedException : Exception
    {
        public TaskUncompletedException(string message) : base(message) { }

        public string ErrCode
        {
            get { return "EC-00-001"; }
        }
    }
}

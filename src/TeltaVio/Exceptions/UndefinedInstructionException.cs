using System;

namespace TeltaVio.Exceptions
{
    /// <summary>
    /// An instruction whose method is not defined.
    /// </summary>
    public class UndefinedInstructionException : Exception
    {
        public UndefinedInstructionException(string message) : base(message) { }

        public string ErrCode
        {
            get { return "EC-00-002"; }
        }
    }
}

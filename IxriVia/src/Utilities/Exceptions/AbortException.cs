using System;

namespace IxriVia.Utilities.Exceptions
{
    /// <summary>
    /// Should be used to denote deliberate termination of the users command
    /// </summary>
    public class AbortException : Exception
    {
        public AbortException()
            : base("Operation aborted")
        {
        }

        public AbortException(string msg)
            : base(msg)
        {
        }
    }
}

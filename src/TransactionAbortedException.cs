using System;

namespace CadDash
{
    /// <summary>
    /// Thrown inside Active.UsingTransaction to end the command and roll back everything the
    /// transaction did. Only an abort given a message is reported on the command line.
    /// </summary>
    public class TransactionAbortedException : Exception
    {
        public bool HasMessage { get; }

        public TransactionAbortedException()
        {
        }

        public TransactionAbortedException(string message) : base(message)
        {
            HasMessage = true;
        }
    }
}

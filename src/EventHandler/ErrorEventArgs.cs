using System;

namespace rentaTix.EventHandler
{
    /// <summary>
    /// IsCritical is true where a whole step failed and false where only one index failed.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception exception, string message, bool isCritical)
        {
            Exception = exception;
            Message = message;
            IsCritical = isCritical;
        }

        public Exception Exception { get; }
        public string Message { get; }
        public bool IsCritical { get; }
    }
}

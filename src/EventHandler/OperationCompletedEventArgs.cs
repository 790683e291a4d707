using System;

namespace rentaTix.EventHandler
{
    /// <summary>
    /// Raised when a step of IndexManager ends; Success is false when the step failed.
    /// </summary>
    public class OperationCompletedEventArgs : EventArgs
    {
        public OperationCompletedEventArgs(bool success)
        {
            Success = success;
        }

        public bool Success { get; }
    }
}

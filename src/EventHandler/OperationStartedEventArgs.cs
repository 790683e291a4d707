using System;

namespace rentaTix.EventHandler
{
    /// <summary>
    /// Raised before a step of IndexManager begins. The level also serves InfoEventArgs.
    /// </summary>
    public class OperationStartedEventArgs : EventArgs
    {
        public enum MessageLevelType
        {
            Info,
            Warning
        }

        public OperationStartedEventArgs(string message, MessageLevelType level)
        {
            Message = message;
            Level = level;
        }

        public string Message { get; }
        public MessageLevelType Level { get; }
    }
}

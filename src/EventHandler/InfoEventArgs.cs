/*
 * Carries one message and its level, both fixed at construction; the level reuses the enum nested
 * in OperationStartedEventArgs.
 */
using System;

namespace rentaTix.EventHandler
{
    public class InfoEventArgs : EventArgs
    {
        public InfoEventArgs(string message, OperationStartedEventArgs.MessageLevelType level)
        {
            Message = message;
            Level = level;
        }

        public string Message { get; }
        public OperationStartedEventArgs.MessageLevelType Level { get; }
    }
}

/*
 * Event arguments for operator messages: MessageEventArgs carries text with its MessageLevel,
 * which MessageManager.ShowMessage raises through MessageShown; ExceptionEventArgs pairs a message
 * with its exception.
 */
using System;

namespace Zennenex.Kernal.Messages
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message, MessageLevel level)
        {
            Message = message;
            Level = level;
        }

        public string Message { get; }

        public MessageLevel Level { get; }
    }

    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(string message, Exception exception)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }

        public Exception Exception { get; }
    }
}

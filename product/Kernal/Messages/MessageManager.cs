using System;

namespace Zennenex.Kernal.Messages
{
    /// <summary>The operator's message window: ShowMessage raises MessageShown for whoever displays it.</summary>
    public static class MessageManager
    {
        public static event EventHandler<MessageEventArgs> MessageShown;

        public static void ShowMessage(string message, MessageLevel level = MessageLevel.Info)
        {
            MessageShown?.Invoke(null, new MessageEventArgs(message, level));
        }
    }
}

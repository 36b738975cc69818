using System;

namespace Jalnolor.Core
{
    // Tells the player something: to whoever listens, or on screen otherwise, and always to the log.
    internal static class Report
    {
        internal static Action<string> Listener { get; set; }

        internal static string Last { get; private set; } = string.Empty;

        internal static void Say(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            // Last is kept even when nothing shows the message.
            Last = message;
            Log.Info("[report] " + message);
            // A listener takes the place of the on-screen message. The log gets the message either
            // way.
            if (Listener != null)
            {
                Listener(message);
            }
            else if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
            }
        }
    }
}

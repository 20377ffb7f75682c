/*
 * Shows a modal message box and passes its answer back through a shared singleton: Show resets
 * Answer to Other, opens the window as a dialog owned by the caller, and returns whatever a Yes or
 * No click stored before the window closed.
 */
using System.Windows;
using static Hobbyist_Core.MessageBoxMetro;

namespace Hobbyist_Core {
    public static class MessageBoxMetro {
        public enum MessageBoxType { OK, YesNo, YesNoCancel }
        public enum MessageBoxAnswer { Yes, No, Other }
    }

    public class MetroMessageBoxDispatcher {
        public MessageBoxAnswer Answer;
        private static MetroMessageBoxDispatcher _instance;

        private MetroMessageBoxDispatcher() {}

        public static MetroMessageBoxDispatcher Instance {
            get { return _instance ?? (_instance = new MetroMessageBoxDispatcher()); }
        }

        public MessageBoxAnswer Show(string message, string title, MessageBoxType type, Window callerWindow) {
            // The instance is shared, so Answer is reset here; otherwise a window closed without a
            // Yes or No click would return the previous call's answer.
            Answer = MessageBoxAnswer.Other;
            var mb = new MessageBox(message, title, type) {Owner = callerWindow};

            // ShowDialog blocks until the window closes, so Answer is read only after the click
            // handlers have run.
            mb.ShowDialog();

            return Answer;
        }
    }
}

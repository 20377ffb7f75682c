using System.Windows;

namespace Hobbyist_Core {
    public enum MessageBoxType { OK, YesNo }
    public enum MessageBoxAnswer { Yes, No, Other }

    public class MessageBoxDispatcher {
        public MessageBoxAnswer Answer;
        private static MessageBoxDispatcher _instance;

        private MessageBoxDispatcher() {}

        public static MessageBoxDispatcher Instance {
            get { return _instance ?? (_instance = new MessageBoxDispatcher()); }
        }

        public MessageBoxAnswer Show(string title, string message, MessageBoxType type, Window callerWindow) {
            // Reset on every call because the singleton keeps the last answer; OK or closing the
            // window would otherwise return it.
            Answer = MessageBoxAnswer.Other;
            var mb = new MessageBox(message, title, type) {Owner = callerWindow};

            // Blocks until the window closes.
            mb.ShowDialog();

            return Answer;
        }
    }
}

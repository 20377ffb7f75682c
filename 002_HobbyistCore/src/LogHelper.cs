namespace Hobbyist_Core
{
    public static class LogHelper
    {
        public static string LogFileName;
        public static void LogMessage(string text) { }
        public static void LogAnalytics(string evt, bool allowed) { }
    }
}

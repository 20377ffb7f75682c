namespace Hobbyist_Core
{
    public static class ConnectionHelpRequestHelper
    {
        /// <summary>
        /// The connection-help page for the app and the port it serves on (placeholder host).
        /// </summary>
        public static string ConnectionHelpString(string app, int port)
        {
            return "https://help.example/connection?app=" + app + "&port=" + port;
        }
    }
}

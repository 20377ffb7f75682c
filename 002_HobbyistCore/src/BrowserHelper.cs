using System;
using System.Diagnostics;

namespace Hobbyist_Core
{
    public static class BrowserHelper
    {
        /// <summary>
        /// Opens the address in the default browser; a failure is logged.
        /// </summary>
        public static void OpenURL(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Exception e)
            {
                LogHelper.LogMessage("Couldn't open " + url + ": " + e.Message);
            }
        }
    }
}

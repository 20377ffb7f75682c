/*
 * Tells whether Windows reports a major version number below 6.
 */
using System;

namespace Hobbyist_Core
{
    public static class OSVersion
    {
        /// <summary>
        /// Vista is Windows 6.0.
        /// </summary>
        public static bool OlderThanVista()
        {
            return Environment.OSVersion.Version.Major < 6;
        }
    }
}

using System;

namespace VLC_Streamer_Core
{
    /// <summary>
    /// A browsed folder that does not exist.
    /// </summary>
    public class FileNotFoundException : Exception
    {
    }
}

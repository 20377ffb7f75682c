namespace VLC_Streamer_Configuration
{
    /// <summary>
    /// A movie waiting in the _Queue folder: its params file and that file's name.
    /// </summary>
    public class QueueEntry
    {
        public string Name;
        public string FileName;
    }

    /// <summary>
    /// A converted or queued movie and the files that belong to it.
    /// </summary>
    public class MovieIDEntry
    {
        public string Name;
        public string FileType;
        public string ServerID;
        public string QueueParamsFileName;
        public string ParamsPath;
        public string FileName;
        public string FileToDelete;
    }

    public enum InvalidWorkingFolderType
    {
        no_error,
        network,
        access_denied,
        apostroph,
        left_parenthesis,
        right_parenthesis,
        comma
    }
}

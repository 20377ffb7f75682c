namespace VLC_Streamer_Core
{
    public static class ResponseHandler
    {
        public enum Format { Json, Xml, JSONP }
    }

    public class Result
    {
        public Result(string result, string error) { }
    }

    public class BrowseResult
    {
    }
}

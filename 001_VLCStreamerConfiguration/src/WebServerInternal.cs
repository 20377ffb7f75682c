namespace VLC_Streamer_Configuration
{
    public class WebServerInternal
    {
    }
}

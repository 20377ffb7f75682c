namespace VLC_Streamer_Configuration.Security
{
    public class AuthenticationService
    {
    }
}

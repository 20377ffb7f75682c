/*
 * A fixed authentication user whose name is always "user" and whose password is the stored
 * PasswordHash setting; every setter discards its value.
 */
using System.Runtime.CompilerServices;
using Griffin.Net.Protocols.Http.Authentication;
using VLC_Streamer_Configuration.SettingsService;

namespace VLC_Streamer_Configuration
{
    class AuthenticationUser : IAuthenticationUser
    {
        public string Username { get { return "user"; } set { } }

        public string Password { get { return ApplicationSettings.Instance.PasswordHash; } set { } }

        public string HA1 { get { return ""; } set { } }
    }
}

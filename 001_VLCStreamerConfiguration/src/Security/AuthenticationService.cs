using Griffin.Net.Protocols.Http.Authentication;
using Griffin.WebServer;
using VLC_Streamer_Configuration.SettingsService;

namespace VLC_Streamer_Configuration.Security
{
    /// <summary>
    /// While a password is set, only requests with valid digest credentials pass; the others get the challenge.
    /// </summary>
    public class AuthenticationService : IAuthenticatorModule
    {
        internal DigestAuthenticator _authenticator;

        public ModuleResult Authenticate(HttpRequest request, HttpResponse response)
        {
            if (ApplicationSettings.Instance.PasswordEmpty || _authenticator.Authenticate(request) != null)
            {
                return ModuleResult.Continue;
            }
            _authenticator.CreateChallenge(response);
            return ModuleResult.Stop;
        }
    }
}

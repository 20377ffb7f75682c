/*
 * Serves account lookups for the HTTP authentication layer. Any user name and host resolve to a
 * new AuthenticationUser, while password comparison and hashing throw NotSupportedException.
 */
using System;
using Griffin.Net.Protocols.Http.Authentication;

namespace VLC_Streamer_Configuration
{
    internal class AccountStorage : IAccountService
    {
        public bool ComparePassword(IAuthenticationUser user, string password)
        {
            throw new NotSupportedException();
        }

        public string HashPassword(string userName, Uri host, string password)
        {
            throw new NotSupportedException();
        }


        public IAuthenticationUser Lookup(string userName, Uri host)
        {
            return new AuthenticationUser();
        }
    }
}

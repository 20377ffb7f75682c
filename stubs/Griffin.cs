namespace Griffin.Net.Protocols.Http.Authentication
{
    public interface IAuthenticationUser { }
    public interface IAccountService { }
    public class SingleRealmRepository { public SingleRealmRepository(string realm) { } }
    public class DigestAuthenticator { public DigestAuthenticator(SingleRealmRepository realms, IAccountService accounts) { } }
}

namespace Griffin.WebServer
{
    public class ModuleManager { }
    public class HttpServer { public HttpServer(ModuleManager m) { } }
}

// Stand-in for the legacy authentication manager (Dazzle.Model.Authentication): no sign-in happens
// here, so a connection holds no session and answers no cookie.
using Dazzle.Logger;

namespace Dazzle.Model.Authentication
{
    public static class AuthManager
    {
        public static AuthManConnection CreateConnection()
        {
            Tracer.Misc.Trace("AuthManager: connection created (no sign-in sessions here).");
            return new AuthManConnection();
        }
    }

    /// <summary>
    /// A connection to the authentication manager.
    /// </summary>
    public class AuthManConnection
    {
        internal AuthManConnection()
        {
        }

        /// <summary>
        /// The session cookie of the gateway's sign-in: none (null, false), since nobody signed in.
        /// </summary>
        public bool GetSessionCookie(string gatewayUrl, out string cookie)
        {
            cookie = null;
            Tracer.Misc.Trace($"AuthManager: session cookie asked for gateway {gatewayUrl}: none, no sign-in happened.");
            return false;
        }
    }
}

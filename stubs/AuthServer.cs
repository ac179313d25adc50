// Stand-in for the authentication (sign-in) server's client proxy, which is not rebuilt here.
// No network: a login succeeds when a well-formed absolute URL was configured and user and password are given.
using System;
using System.Threading.Tasks;

namespace AuthServer.Proxy
{
    public class LoginStatus
    {
        public bool LoginSuccessful { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
    }

    public class AuthServerProxy
    {
        public static AuthServerProxy Instance { get; } = new AuthServerProxy();

        private Uri authServerUrl = null;

        public void Configure(string url)
        {
            Uri.TryCreate(url, UriKind.Absolute, out authServerUrl);
        }

        public Task<LoginStatus> doLogin(string user, string password, object options)
        {
            LoginStatus status = new LoginStatus();
            if (authServerUrl == null)
            {
                status.ErrorCode = 1;
                status.ErrorDescription = "No valid auth server URL configured";
            }
            else if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
            {
                status.ErrorCode = 2;
                status.ErrorDescription = "User and password are required";
            }
            else
            {
                status.LoginSuccessful = true;
            }
            return Task.FromResult(status);
        }
    }
}

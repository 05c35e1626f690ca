// Plain stand-in for the Amazon Cognito sign-in service (Amazon.Extensions.CognitoAuthentication):
// any non-empty username and password sign in, no challenge is ever asked, and the tokens name the
// user so that the survey server replacement can find it:
//   id.<base64url(username)>.<expiry Unix seconds>, access.<base64url(username)>.<expiry Unix
//   seconds>, refresh.<base64url(username)>.
using System;
using System.Text;
using System.Threading.Tasks;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;

namespace Amazon.Extensions.CognitoAuthentication
{
    public class CognitoUserPool
    {
        public CognitoUserPool(string poolID, string clientID, AmazonCognitoIdentityProviderClient provider)
        {
        }
    }

    public class CognitoUser
    {
        public CognitoUser(string userID, string clientID, CognitoUserPool pool, AmazonCognitoIdentityProviderClient provider, string clientSecret = null, string username = null)
        {
            UserID = userID;
            Username = username ?? userID;
        }

        public string UserID { get; }
        public string Username { get; }
        public CognitoUserSession SessionTokens { get; set; }

        public async Task<AuthFlowResponse> StartWithSrpAuthAsync(InitiateSrpAuthRequest request)
        {
            if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(request.Password))
            {
                throw new NotAuthorizedException("Incorrect username or password.");
            }
            // The tokens are made on this machine rather than issued by the service, and they
            // expire one hour after sign-in.
            SessionTokens = NewSession(Username);
            return new AuthFlowResponse();
        }

        // Renews the id and access tokens from the refresh token, which keeps its value.
        public async Task<AuthFlowResponse> StartWithRefreshTokenAuthAsync(InitiateRefreshTokenAuthRequest request)
        {
            string token = SessionTokens?.RefreshToken ?? "";
            string name = null;
            if (token.StartsWith("refresh.") && token.Length > 8)
            {
                try
                {
                    string text = token.Substring(8).Replace('-', '+').Replace('_', '/');
                    // Unlike the service, which checks the token itself, this reads the user name
                    // back from the token. The text is padded back to a multiple of four, so six
                    // characters gain two '=' signs, and bad text leaves the name null.
                    name = Encoding.UTF8.GetString(Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=')));
                }
                catch (FormatException)
                {
                }
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new NotAuthorizedException("Invalid Refresh Token");
            }
            SessionTokens = NewSession(name);
            return new AuthFlowResponse();
        }

        public Task ChangePasswordAsync(string oldPass, string newPass)
        {
            // Does nothing here, so nothing is checked or changed, while the real call sends the
            // change to the service.
            return Task.CompletedTask;
        }

        public Task GlobalSignOutAsync()
        {
            // Does nothing here, while the real call asks the service to revoke the user's tokens.
            return Task.CompletedTask;
        }

        private static CognitoUserSession NewSession(string username)
        {
            DateTime now = DateTime.Now;
            DateTime expiry = now.AddHours(1);
            string name = Convert.ToBase64String(Encoding.UTF8.GetBytes(username)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string seconds = new DateTimeOffset(expiry).ToUnixTimeSeconds().ToString();
            return new CognitoUserSession("id." + name + "." + seconds, "access." + name + "." + seconds, "refresh." + name, now, expiry);
        }
    }

    public class CognitoUserSession
    {
        public CognitoUserSession(string idToken, string accessToken, string refreshToken, DateTime issuedTime, DateTime expirationTime)
        {
            IdToken = idToken;
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            IssuedTime = issuedTime;
            ExpirationTime = expirationTime;
        }

        public string IdToken { get; private set; }
        public string AccessToken { get; private set; }
        public string RefreshToken { get; set; }
        public DateTime IssuedTime { get; private set; }
        public DateTime ExpirationTime { get; private set; }

        public bool IsValid()
        {
            return DateTime.UtcNow < ExpirationTime.ToUniversalTime();
        }
    }

    public class InitiateSrpAuthRequest
    {
        public string Password { get; set; }
    }

    public class InitiateRefreshTokenAuthRequest
    {
        public AuthFlowType AuthFlowType { get; set; }
    }

    public class AuthFlowResponse
    {
        public string SessionID { get; set; }
        public ChallengeNameType ChallengeName { get; set; }
    }
}

// Plain stand-in for the Amazon Cognito sign-in service (AWSSDK.CognitoIdentityProvider): the
// client, its config and the constants ApiClient uses. No request leaves the machine.
using System;
using System.Threading.Tasks;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Runtime;

namespace Amazon.CognitoIdentityProvider
{
    public class AmazonCognitoIdentityProviderConfig : ClientConfig
    {
        public override string RegionEndpointServiceName => "cognito-idp";
        public override string ServiceVersion => "2016-04-18";
        public override string UserAgent => "aws-sdk-dotnet-stand-in";
    }

    public class AmazonCognitoIdentityProviderClient : IDisposable
    {
        public AmazonCognitoIdentityProviderClient(AWSCredentials credentials, AmazonCognitoIdentityProviderConfig config)
        {
        }

        public AmazonCognitoIdentityProviderClient(AWSCredentials credentials, RegionEndpoint region)
        {
        }

        public Task<RespondToAuthChallengeResponse> RespondToAuthChallengeAsync(RespondToAuthChallengeRequest request)
        {
            // Always succeeds here without checking the answer, while the service validates it.
            return Task.FromResult(new RespondToAuthChallengeResponse());
        }

        // As the service, an empty user name, confirmation code or new password is refused.
        public Task<ForgotPasswordResponse> ForgotPasswordAsync(ForgotPasswordRequest request)
        {
            Require(request.Username, "username");
            // No code is sent here, while the service would send a confirmation code to the user.
            return Task.FromResult(new ForgotPasswordResponse());
        }

        public Task<ConfirmForgotPasswordResponse> ConfirmForgotPasswordAsync(ConfirmForgotPasswordRequest request)
        {
            Require(request.Username, "username");
            Require(request.ConfirmationCode, "confirmation code");
            Require(request.Password, "password");
            // Any non-empty code is accepted here, unlike the service, which checks it against the
            // code it sent.
            return Task.FromResult(new ConfirmForgotPasswordResponse());
        }

        static void Require(string value, string name)
        {
            if (string.IsNullOrEmpty(value))
                throw new InvalidParameterException("The " + name + " must not be empty.");
        }

        public void Dispose()
        {
        }
    }

    public class AmazonCognitoIdentityProviderException : AmazonServiceException
    {
        public AmazonCognitoIdentityProviderException(string message) : base(message)
        {
        }
    }

    public class AuthFlowType : ConstantClass
    {
        public static readonly AuthFlowType USER_PASSWORD_AUTH = new AuthFlowType("USER_PASSWORD_AUTH");
        public static readonly AuthFlowType REFRESH_TOKEN_AUTH = new AuthFlowType("REFRESH_TOKEN_AUTH");

        public AuthFlowType(string value) : base(value)
        {
        }
    }

    public class ChallengeNameType : ConstantClass
    {
        public static readonly ChallengeNameType NEW_PASSWORD_REQUIRED = new ChallengeNameType("NEW_PASSWORD_REQUIRED");

        public ChallengeNameType(string value) : base(value)
        {
        }
    }
}

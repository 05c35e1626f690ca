// Plain stand-in for the Amazon Cognito sign-in service: the request, response and exception
// types of AWSSDK.CognitoIdentityProvider's model that ApiClient uses.
using System.Collections.Generic;

namespace Amazon.CognitoIdentityProvider.Model
{
    public class InitiateAuthRequest
    {
        public AuthFlowType AuthFlow { get; set; }
        public string ClientId { get; set; }
        public Dictionary<string, string> AuthParameters { get; set; }
    }

    public class RespondToAuthChallengeRequest
    {
        public ChallengeNameType ChallengeName { get; set; }
        public Dictionary<string, string> ChallengeResponses { get; set; }
        public string Session { get; set; }
        public string ClientId { get; set; }
    }

    /// <summary>
    /// Empty here, unlike the SDK's response, which carries the authentication result and any next
    /// challenge.
    /// </summary>
    public class RespondToAuthChallengeResponse
    {
    }

    public class ForgotPasswordRequest
    {
        public string ClientId { get; set; }
        public string Username { get; set; }
    }

    public class ForgotPasswordResponse
    {
    }

    public class ConfirmForgotPasswordRequest
    {
        public string ClientId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ConfirmationCode { get; set; }
    }

    public class ConfirmForgotPasswordResponse
    {
    }

    public class NotAuthorizedException : AmazonCognitoIdentityProviderException
    {
        public NotAuthorizedException(string message) : base(message)
        {
        }
    }

    public class InvalidParameterException : AmazonCognitoIdentityProviderException
    {
        public InvalidParameterException(string message) : base(message)
        {
        }
    }
}

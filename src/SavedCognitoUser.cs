/*
 * Holds a Cognito username, user ID and session tokens. IsValid needs a non-empty Username and
 * non-null tokens, and ignores UserID.
 */
using Amazon.Extensions.CognitoAuthentication;
using UnityEngine;


public class SavedCognitoUser
{
    public string Username { get; set; }
    public string UserID { get; set; }
    public CognitoUserSession SessionTokens { get; set; }

    public bool IsValid()
    {
        return (!string.IsNullOrEmpty(Username) && SessionTokens != null);
    }
}

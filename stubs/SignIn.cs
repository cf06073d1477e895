/*
 * Plain stand-in for Google's OAuth sign-in: it signs in the given user at once, with no browser,
 * no token and no network, and adds nothing to the HTTP client it is handed.
 */
using System;
using Google.Apis.Http;

namespace GoogleSignIn
{
    public class UserCredential : IConfigurableHttpClientInitializer
    {
        private UserCredential(string userId)
        {
            UserId = userId;
        }

        public string UserId { get; }

        /// <summary>Signs the user in; an empty user cannot sign in.</summary>
        public static UserCredential SignIn(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                throw new InvalidOperationException("Sign-in failed: no Google user is set.");
            }
            return new UserCredential(userId);
        }

        public void Initialize(ConfigurableHttpClient httpClient)
        {
        }
    }
}

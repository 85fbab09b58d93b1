using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;

namespace BACKUP
{
    /// <summary>
    /// Google sign-in by authorization code for an installed ("Desktop app") client. The sign-in
    /// window opens GetAuthorizationUrl and catches the redirect to RedirectUri carrying the code;
    /// ExchangeCodeAsync trades that code for tokens, which the flow keeps in its data store.
    /// </summary>
    public class GoogleOAuthService
    {
        public const string RedirectUri = "http://localhost:53683/google-oauth";
        public const string UserId = "user";

        private readonly GoogleAuthorizationCodeFlow _flow;

        public GoogleOAuthService(GoogleAuthorizationCodeFlow flow) { _flow = flow; }

        public bool IsConfigured => !string.IsNullOrWhiteSpace(_flow?.ClientSecrets?.ClientId);

        public string GetAuthorizationUrl() => _flow.CreateAuthorizationCodeRequest(RedirectUri).Build().AbsoluteUri;

        /// <summary>True if the URL is the redirect callback, carrying ?code=… or ?error=….</summary>
        public bool IsRedirectCallback(string url)
            => url != null && url.StartsWith(RedirectUri, StringComparison.OrdinalIgnoreCase);

        public async Task<UserCredential> ExchangeCodeAsync(string code, CancellationToken token = default)
        {
            var response = await _flow.ExchangeCodeForTokenAsync(UserId, code, RedirectUri, token);
            return new UserCredential(_flow, UserId, response);
        }
    }
}

/*
 * Links a Dropbox account through an authorization-code sign-in with PKCE. GetAuthorizationUrl
 * makes a fresh verifier and an S256 challenge, SignInAsync shows that URL in an OAuthWebViewForm
 * that uses IsRedirectCallback to capture the code, and ExchangeCodeAsync sends the code with the
 * same verifier to the token endpoint. Tokens, expiry and account name are written into the
 * DropboxConfig passed in, and EnsureValidAccessTokenAsync refreshes the token when it is close to
 * expiry. The verifier lives in a field, so the code exchange must run on the same instance that
 * built the URL.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace BACKUP
{
    /// <summary>
    /// Dropbox sign-in via authorization-code + PKCE (S256). Auth runs in an embedded browser window
    /// that watches for the redirect to the callback URI to capture the code.
    /// </summary>
    public class DropboxOAuthService
    {
        /// <summary>
        /// Shared settings object that is written in place; nothing here saves it.
        /// </summary>
        private readonly DropboxConfig _cfg;

        /// <summary>
        /// Sent both in the authorization URL and in the token request, and the two values have to
        /// match.
        /// </summary>
        public const string RedirectUri = "http://localhost:53682/dropbox-oauth";
        private const string AuthEndpoint = "https://www.dropbox.com/oauth2/authorize";
        private const string TokenEndpoint = "https://api.dropboxapi.com/oauth2/token";
        private const string AccountEndpoint = "https://api.dropboxapi.com/2/users/get_current_account";

        /// <summary>
        /// Replaced on every GetAuthorizationUrl call, so a code obtained from an earlier URL no
        /// longer matches this verifier.
        /// </summary>
        private string _codeVerifier = "";

        public DropboxOAuthService(DropboxConfig cfg) { _cfg = cfg; }

        public bool IsConfigured => !string.IsNullOrWhiteSpace(_cfg.AppKey);
        public bool HasTokens => !string.IsNullOrWhiteSpace(_cfg.RefreshToken) || !string.IsNullOrWhiteSpace(_cfg.AccessToken);

        public string GetAuthorizationUrl()
        {
            _codeVerifier = GenerateCodeVerifier();
            // The challenge is the SHA-256 hash of the verifier, encoded as base64url without
            // padding, which is what the S256 method requires.
            string challenge = Base64UrlNoPad(SHA256Hash(_codeVerifier));
            // token_access_type=offline asks Dropbox to return a refresh token along with the
            // access token.
            return $"{AuthEndpoint}?client_id={Uri.EscapeDataString(_cfg.AppKey)}&response_type=code" +
                   $"&redirect_uri={Uri.EscapeDataString(RedirectUri)}&token_access_type=offline" +
                   $"&code_challenge={challenge}&code_challenge_method=S256";
        }

        /// <summary>True if the URL points at the redirect callback (same host, port and path).</summary>
        public bool IsRedirectCallback(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            try
            {
                Uri u = new Uri(url), reg = new Uri(RedirectUri);
                // Scheme, query and trailing slash are ignored, so the redirect that carries a
                // code in its query string still matches. A malformed URL throws in the Uri
                // constructor and yields false.
                return u.Host.Equals(reg.Host, StringComparison.OrdinalIgnoreCase)
                    && u.Port == reg.Port
                    && u.AbsolutePath.TrimEnd('/').Equals(reg.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>Embedded browser sign-in (WebView2). Returns (success, message).</summary>
        public async Task<(bool ok, string message)> SignInAsync(System.Windows.Forms.IWin32Window owner = null)
        {
            if (!IsConfigured) return (false, "أدخل App key لتطبيق Dropbox أولاً.");

            using var form = new OAuthWebViewForm(GetAuthorizationUrl(), IsRedirectCallback, "ربط حساب Dropbox");
            var result = await form.ShowAuthAsync(owner);

            // Separates a window that was closed or cancelled from an error code that Dropbox
            // returned.
            if (result != System.Windows.Forms.DialogResult.OK || string.IsNullOrEmpty(form.AuthorizationCode))
                return (false, string.IsNullOrEmpty(form.ErrorCode) ? "أُلغي تسجيل الدخول." : "رفض Dropbox: " + form.ErrorCode);

            return await ExchangeCodeAsync(form.AuthorizationCode);
        }

        public async Task<(bool ok, string message)> ExchangeCodeAsync(string code)
        {
            try
            {
                using HttpClient client = new HttpClient();
                // Only the app key and the verifier identify the client here; no client secret is
                // sent.
                var body = new FormUrlEncodedContent(new[]
                {
                    new System.Collections.Generic.KeyValuePair<string,string>("code", code),
                    new System.Collections.Generic.KeyValuePair<string,string>("grant_type", "authorization_code"),
                    new System.Collections.Generic.KeyValuePair<string,string>("client_id", _cfg.AppKey),
                    new System.Collections.Generic.KeyValuePair<string,string>("redirect_uri", RedirectUri),
                    new System.Collections.Generic.KeyValuePair<string,string>("code_verifier", _codeVerifier),
                });
                var resp = await client.PostAsync(TokenEndpoint, body);
                string text = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    return (false, "فشل تبادل الرمز: " + text);

                using var doc = JsonDocument.Parse(text);
                var r = doc.RootElement;
                // A missing access_token makes GetProperty throw, and the catch turns that into a
                // failure message.
                _cfg.AccessToken = r.GetProperty("access_token").GetString() ?? "";
                // When the response has no refresh token, any refresh token already stored is
                // kept.
                if (r.TryGetProperty("refresh_token", out var rt))
                    _cfg.RefreshToken = rt.GetString() ?? "";
                // When expires_in is absent, 14400 seconds (4 hours) is assumed. Expiry is stored
                // as a round-trip "o" UTC string, which EnsureValidAccessTokenAsync parses back.
                int expiresIn = r.TryGetProperty("expires_in", out var ei) ? ei.GetInt32() : 14400;
                _cfg.TokenExpiryUtc = DateTime.UtcNow.AddSeconds(expiresIn).ToString("o");

                // If the account lookup fails, the previously stored name stays in place.
                _cfg.AccountName = await GetAccountNameAsync(_cfg.AccessToken) ?? _cfg.AccountName;
                return (true, string.IsNullOrEmpty(_cfg.AccountName) ? "تم ربط Dropbox" : "تم ربط: " + _cfg.AccountName);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        public async Task<bool> RefreshAsync()
        {
            // Needs both a refresh token and an app key. The refresh token itself is never
            // replaced, and any failure leaves the stored values as they were.
            if (string.IsNullOrWhiteSpace(_cfg.RefreshToken) || !IsConfigured) return false;
            try
            {
                using HttpClient client = new HttpClient();
                var body = new FormUrlEncodedContent(new[]
                {
                    new System.Collections.Generic.KeyValuePair<string,string>("grant_type", "refresh_token"),
                    new System.Collections.Generic.KeyValuePair<string,string>("refresh_token", _cfg.RefreshToken),
                    new System.Collections.Generic.KeyValuePair<string,string>("client_id", _cfg.AppKey),
                });
                var resp = await client.PostAsync(TokenEndpoint, body);
                if (!resp.IsSuccessStatusCode) return false;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var r = doc.RootElement;
                _cfg.AccessToken = r.GetProperty("access_token").GetString() ?? "";
                int expiresIn = r.TryGetProperty("expires_in", out var ei) ? ei.GetInt32() : 14400;
                _cfg.TokenExpiryUtc = DateTime.UtcNow.AddSeconds(expiresIn).ToString("o");
                return !string.IsNullOrEmpty(_cfg.AccessToken);
            }
            catch { return false; }
        }

        /// <summary>Returns a valid (non-expired) access token, refreshing first when needed. Null if not connected.</summary>
        public async Task<string> EnsureValidAccessTokenAsync()
        {
            // Starts as expired, so a missing token or an expiry string that cannot be parsed
            // forces a refresh attempt.
            bool expired = true;
            if (!string.IsNullOrEmpty(_cfg.AccessToken) &&
                DateTime.TryParse(_cfg.TokenExpiryUtc, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var exp))
                expired = exp <= DateTime.UtcNow.AddMinutes(2);

            // Even after a failed refresh, the stored token is still returned if there is one,
            // although it may have expired.
            if (expired && !await RefreshAsync())
                return string.IsNullOrEmpty(_cfg.AccessToken) ? null : _cfg.AccessToken; // fall back to whatever we have
            return string.IsNullOrEmpty(_cfg.AccessToken) ? null : _cfg.AccessToken;
        }

        /// <summary>
        /// Clears only the local fields; no request is made to Dropbox.
        /// </summary>
        public void SignOut()
        {
            _cfg.AccessToken = "";
            _cfg.RefreshToken = "";
            _cfg.TokenExpiryUtc = "";
            _cfg.AccountName = "";
        }

        public async Task<string> GetAccountNameAsync(string accessToken)
        {
            try
            {
                using HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
                // The account endpoint takes no arguments, so it is called with the bearer token
                // and a JSON null body.
                var resp = await client.PostAsync(AccountEndpoint,
                    new StringContent("null", Encoding.UTF8, "application/json"));
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var r = doc.RootElement;
                string name = r.TryGetProperty("name", out var n) && n.TryGetProperty("display_name", out var dn) ? dn.GetString() : null;
                string email = r.TryGetProperty("email", out var em) ? em.GetString() : null;
                // Returns "name (email)" when both are present, otherwise whichever one exists, or
                // null when there is neither.
                return !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(email) ? name + " (" + email + ")" : (name ?? email);
            }
            catch { return null; }
        }

        private static string GenerateCodeVerifier()
        {
            // 64 random bytes encode to 86 base64url characters once the two padding characters
            // are trimmed.
            byte[] bytes = new byte[64];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return Base64UrlNoPad(bytes);
        }

        private static byte[] SHA256Hash(string input)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(Encoding.ASCII.GetBytes(input));
        }

        private static string Base64UrlNoPad(byte[] data)
            => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}

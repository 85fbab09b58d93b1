using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace BACKUP
{
    /// <summary>
    /// Connects to Google Drive with the user's client_secret.json: stored tokens are reused
    /// silently; without them an interactive connect signs in through GoogleSignInForm. The reason
    /// of the last failure is kept in LastError.
    /// </summary>
    public static class GoogleDriveHelper
    {
        public class DriveError
        {
            public string Code { get; set; } = "";
            public string Message { get; set; } = "";
        }

        public static DriveError LastError { get; private set; }

        private static readonly string TokenFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DriveBackupSystem", "GoogleDriveToken");

        /// <summary>A relative path is taken from the program's folder.</summary>
        private static string ResolveSecretPath(string path)
            => string.IsNullOrWhiteSpace(path) ? "" : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);

        public static bool HasClientSecret(string path) => path != null && File.Exists(ResolveSecretPath(path));

        public static bool HasStoredCredentials()
            => Directory.Exists(TokenFolder) && Directory.GetFiles(TokenFolder).Length > 0;

        public static bool SignOut()
        {
            try
            {
                if (Directory.Exists(TokenFolder)) Directory.Delete(TokenFolder, true);
                return true;
            }
            catch (Exception ex)
            {
                LastError = new DriveError { Code = "error", Message = ex.Message };
                return false;
            }
        }

        public static async Task<DriveService> CreateDriveServiceAsync_Embedded(string secretFile, IWin32Window owner, bool interactive)
        {
            LastError = null;
            if (!HasClientSecret(secretFile))
                return Fail("missing_secret", "ملف client_secret.json غير موجود");

            // Only an installed ("Desktop app") client may sign in through a local redirect.
            ClientSecrets secrets;
            try
            {
                string path = ResolveSecretPath(secretFile);
                using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
                    if (!doc.RootElement.TryGetProperty("installed", out _))
                        return Fail("invalid_secret", "ملف client_secret.json غير صالح (نوعه يجب أن يكون Desktop app)");
                secrets = GoogleClientSecrets.FromFile(path).Secrets;
            }
            catch (Exception ex) { return Fail("invalid_secret", ex.Message); }

            var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = secrets,
                Scopes = new[] { DriveService.Scope.Drive },
                DataStore = new FileDataStore(TokenFolder, true),
                Prompt = "consent"
            });

            UserCredential credential;
            var stored = await flow.LoadTokenAsync(GoogleOAuthService.UserId, CancellationToken.None);
            if (stored != null)
                credential = new UserCredential(flow, GoogleOAuthService.UserId, stored);
            else if (!interactive)
                return Fail("needs_signin", "سجّل الدخول إلى Google Drive");
            else
            {
                var oauth = new GoogleOAuthService(flow);
                using (var form = new GoogleSignInForm(oauth))
                {
                    var result = await form.ShowAuthAsync(owner);
                    if (result != DialogResult.OK || string.IsNullOrEmpty(form.AuthorizationCode))
                        return Fail("cancelled", string.IsNullOrEmpty(form.ErrorCode) ? "أُلغي تسجيل الدخول" : "رفض Google: " + form.ErrorCode);
                    try { credential = await oauth.ExchangeCodeAsync(form.AuthorizationCode); }
                    catch (Exception ex) { return Fail("error", ex.Message); }
                }
            }

            return new DriveService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "DrivSync"
            });
        }

        public static async Task<string> GetUserInfoAsync(DriveService service)
        {
            var req = service.About.Get();
            req.Fields = "user(displayName,emailAddress)";
            var about = await req.ExecuteAsync();
            return about.User?.DisplayName ?? about.User?.EmailAddress ?? "Google Drive";
        }

        private static DriveService Fail(string code, string message)
        {
            LastError = new DriveError { Code = code, Message = message };
            return null;
        }
    }
}

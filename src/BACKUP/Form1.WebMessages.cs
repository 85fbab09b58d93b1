/*
 * Takes the JSON messages that the WebView2 page posts and turns each one into a call on the form,
 * chosen by the message's "action" string. The message's optional "payload" object is passed to
 * the handlers that need it, or read here for a few fields. The "ready" action marks the page as
 * able to receive pushes and then sends it the current state. Actions that touch settings, storage
 * providers, WhatsApp, SMS, retention, the account service or the license each go to their own
 * handler. Parse errors and errors from awaited handlers are caught once at the end and written to
 * the log.
 */
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Guna.UI2.WinForms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Data;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO.Compression;
using System.Drawing.Design;
using System.ComponentModel.Design;
using System.Net.Mime;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace BACKUP
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Being async void, this method returns to WebView2 at its first await. The try still
        /// wraps every awaited handler, so an exception thrown after a resume still lands in the
        /// catch below instead of being lost.
        /// </summary>
        private async void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // WebMessageAsJson is always JSON text. A page that posts a plain string arrives
                // as a JSON string literal, so RootElement is a string and the GetProperty call
                // below throws InvalidOperationException, which is then logged.
                using (JsonDocument doc = JsonDocument.Parse(e.WebMessageAsJson))
                {
                    // JsonElement values are views into doc and become invalid once the using
                    // block disposes it. Awaited handlers that take payload therefore finish while
                    // the document is still alive.
                    JsonElement root = doc.RootElement;
                    // GetProperty throws KeyNotFoundException when "action" is absent, which ends
                    // the message in the outer catch. A JSON null action becomes "", which matches
                    // no case.
                    string action = root.GetProperty("action").GetString() ?? "";
                    // A missing payload becomes default(JsonElement), whose ValueKind is
                    // Undefined. Calling TryGetProperty on it throws InvalidOperationException
                    // rather than returning false. For example, "setLanguage" sent without a
                    // payload is logged as a WebMessage error instead of falling back to "ar".
                    JsonElement payload = root.TryGetProperty("payload", out JsonElement p)
                        ? p
                        : default(JsonElement);

                    // There is no default branch, so an action name that matches no case is
                    // ignored without a log entry or a reply.
                    switch (action)
                    {
                        case "ready":
                            // The flag is set before any push so that state sent during the
                            // following steps, and afterwards, is treated as deliverable. The full
                            // state is awaited first, so it reaches the page before the auth and
                            // Drive pushes.
                            _webReady = true;
                            await PushFullStateToWeb();
                            PushAuthStateToWeb();
                            PushDriveStateToWeb();
                            // The returned task is not awaited, so the "ready" handling completes
                            // without waiting for the license check.
                            EnforceLicenseAsync();
                            break;
                        case "setLanguage":
                            // The language defaults to "ar" in two cases: when the key is missing,
                            // or when its value is JSON null (GetString returns null for that).
                            _uiLang = payload.TryGetProperty("lang", out JsonElement lang)
                                ? (lang.GetString() ?? "ar")
                                : "ar";
                            // History, stats and license UI are refreshed only after _uiLang is
                            // assigned, so any of them that read it see the new value.
                            await UpdateBackupHistoryList();
                            await UpdateDashboardStats();
                            UpdateLicenseUI();
                            break;
                        case "refresh":
                            await UpdateBackupHistoryList();
                            await UpdateDashboardStats();
                            WebToast("تم تحديث البيانات", "success");
                            break;
                        case "startBackup":
                            StartBackupProcess();
                            break;
                        case "stopBackup":
                            // The field is copied into a local before the null test. If another
                            // path replaces or clears _cts between the test and Cancel, the call
                            // still goes to the instance that was checked, instead of throwing
                            // NullReferenceException.
                            CancellationTokenSource cts = _cts;
                            if (cts != null)
                            {
                                cts.Cancel();
                            }
                            break;
                        case "openSettings":
                            // The button handlers are reused with a null sender and an empty
                            // EventArgs, so they must not depend on either argument.
                            BtnSettings_Click(null, EventArgs.Empty);
                            break;
                        case "openSchedule":
                            BtnSchedule_Click(null, EventArgs.Empty);
                            break;
                        case "openWhatsApp":
                            BtnWhatsApp_Click(null, EventArgs.Empty);
                            break;
                        case "openEmail":
                            BtnEmail_Click(null, EventArgs.Empty);
                            break;
                        case "openFileBrowser":
                            BtnFileBrowser_Click(null, EventArgs.Empty);
                            break;
                        case "clearHistory":
                            BtnDeleteHistory_Click(null, EventArgs.Empty);
                            break;
                        case "exportCsv":
                            // If "content" is missing, an empty string is passed. If it is JSON
                            // null, GetString yields null, so SaveExportedCsv can receive either
                            // "" or null.
                            SaveExportedCsv(payload.TryGetProperty("content", out JsonElement content) ? content.GetString() : "");
                            break;
                        case "getConfig":
                            PushFullConfigToWeb();
                            break;
                        case "getLicense":
                            PushLicenseInfoToWeb();
                            break;
                        case "saveSchedule":
                            SaveScheduleFromWeb(payload);
                            break;
                        case "saveEmail":
                            SaveEmailFromWeb(payload);
                            break;
                        case "saveSettings":
                            SaveSettingsFromWeb(payload);
                            break;
                        case "browseClientSecret":
                            BrowseClientSecretFile();
                            break;
                        case "getStorageState":
                            PushStorageStateToWeb();
                            break;
                        case "saveStorageProvider":
                            // The storage, Backblaze and Dropbox connect handlers are awaited, so
                            // later messages queued behind this one wait on them. The synchronous
                            // save handlers return at once.
                            await SaveStorageProviderFromWeb(payload);
                            break;
                        case "saveBackblaze":
                            await SaveBackblazeFromWeb(payload);
                            break;
                        case "testBackblaze":
                            await TestBackblazeFromWeb(payload);
                            break;
                        case "saveDropbox":
                            SaveDropboxFromWeb(payload);
                            break;
                        case "connectDropbox":
                            await ConnectDropboxFromWeb();
                            break;
                        case "disconnectDropbox":
                            DisconnectDropboxFromWeb();
                            break;
                        case "testEmail":
                            await TestEmailAsync();
                            break;
                        case "activateLicense":
                            ActivateLicenseFromWeb(payload);
                            break;
                        case "startTrial":
                            StartTrialFromWeb();
                            break;
                        case "openPaths":
                            ShowPathsView();
                            break;
                        case "getPaths":
                            PushPathsToWeb();
                            break;
                        case "savePath":
                            SavePathFromWeb(payload);
                            break;
                        case "deletePath":
                            DeletePathFromWeb(payload);
                            break;
                        case "togglePath":
                            TogglePathFromWeb(payload);
                            break;
                        case "browseFolder":
                            BrowseFolderForPath();
                            break;
                        case "getTracking":
                            await PushTrackingDataToWeb();
                            break;
                        case "runSourceNow":
                            // GetInt is given -1 as its fallback, so a message without "index"
                            // still calls RunSingleSourceAsync, which must handle -1. The call is
                            // not awaited, so the source runs while this handler returns.
                            RunSingleSourceAsync(GetInt(payload, "index", -1));
                            break;
                        case "getFileSources":
                            PushFileSourcesToWeb();
                            break;
                        case "listFolder":
                            // A missing "path" reaches PushFolderContentsToWeb as an empty string.
                            PushFolderContentsToWeb(GetStr(payload, "path", ""));
                            break;
                        case "getWhatsAppState":
                            await PushWhatsAppStateToWebAsync();
                            break;
                        case "whatsAppAutoConnect":
                            await WhatsAppAutoConnectAsync();
                            break;
                        case "whatsAppRefreshQr":
                            await WhatsAppRefreshQrAsync();
                            break;
                        case "whatsAppConnect":
                            await WhatsAppConnectAsync();
                            break;
                        case "whatsAppDisconnect":
                            await WhatsAppDisconnectAsync();
                            break;
                        case "whatsAppSendTest":
                            await WhatsAppSendTestAsync(payload);
                            break;
                        case "getWaSetup":
                            PushWaSetupToWeb();
                            break;
                        case "waInstallNode":
                            WaInstallNode();
                            break;
                        case "waInstallDeps":
                            // These WhatsApp service calls are started without await. This handler
                            // does not wait for install, start, stop or restart to finish, and
                            // failures they raise after yielding do not pass through this catch.
                            WaInstallDepsAsync();
                            break;
                        case "waStartService":
                            WaStartServiceAsync();
                            break;
                        case "waStopService":
                            WaStopServiceAsync();
                            break;
                        case "waRestartService":
                            WaRestartServiceAsync();
                            break;
                        case "addWaRecipient":
                            // A message without "phone" passes "" to the add or remove call.
                            // Rejecting empty numbers is left to those methods.
                            AddWaRecipient(GetStr(payload, "phone", ""));
                            break;
                        case "removeWaRecipient":
                            RemoveWaRecipient(GetStr(payload, "phone", ""));
                            break;
                        case "toggleWaNotifications":
                            ToggleWaNotifications(payload);
                            break;
                        case "waFindFreePort":
                            FindFreeWaPort();
                            break;
                        case "waSavePort":
                            // 3000 is the fallback when the payload has no "port".
                            SaveWaPort(GetInt(payload, "port", 3000));
                            break;
                        case "driveState":
                            PushDriveStateToWeb();
                            break;
                        case "driveSignIn":
                            await DriveSignInAsync();
                            break;
                        case "driveSignOut":
                            DriveSignOut();
                            break;
                        case "drivePickSecret":
                            DrivePickSecret();
                            break;
                        case "driveOpenConsole":
                            DriveOpenConsole();
                            break;
                        case "getSmsState":
                            PushSmsStateToWeb();
                            break;
                        case "saveSmsProvider":
                            SaveSmsProviderFromWeb(payload);
                            break;
                        case "setSmsActive":
                            SetActiveSmsProvider(payload);
                            break;
                        case "clearSmsProvider":
                            ClearSmsProvider(payload);
                            break;
                        case "addSmsRecipient":
                            AddSmsRecipient(payload);
                            break;
                        case "removeSmsRecipient":
                            RemoveSmsRecipient(payload);
                            break;
                        case "toggleSmsNotifications":
                            ToggleSmsNotifications(payload);
                            break;
                        case "smsSendTest":
                            await SmsSendTestAsync(payload);
                            break;
                        case "getRetentionState":
                            // The retention actions are awaited one after another within a
                            // message. A dry run and an apply arriving as two separate messages
                            // are still separate calls, with no ordering enforced here.
                            await PushRetentionStateToWebAsync();
                            break;
                        case "saveRetentionConfig":
                            await SaveRetentionConfigFromWebAsync(payload);
                            break;
                        case "runRetentionDryRun":
                            await RunRetentionDryRunAsync();
                            break;
                        case "applyRetentionPlan":
                            await ApplyRetentionPlanAsync();
                            break;
                        case "restoreFromQuarantine":
                            await RestoreFromQuarantineAsync(payload);
                            break;
                        case "purgeQuarantineNow":
                            await PurgeQuarantineNowAsync();
                            break;
                        case "apiRegister":
                            // Account actions are awaited here, so an exception from the service
                            // call is caught by the outer handler and logged as a WebMessage
                            // error.
                            await ApiRegisterAsync(payload);
                            break;
                        case "apiLogin":
                            await ApiLoginAsync(payload);
                            break;
                        case "apiLogout":
                            await ApiLogoutAsync();
                            break;
                        case "apiRefreshLicense":
                            await ApiRefreshLicenseAsync();
                            break;
                        case "apiGetPlans":
                            await ApiGetPlansAsync();
                            break;
                        case "apiAuthState":
                            // "apiAuthState" only pushes the stored auth state. Unlike
                            // "apiRefreshLicense", it makes no service call.
                            PushAuthStateToWeb();
                            break;
                        case "acknowledgeDisclaimer":
                            AcknowledgeDisclaimer();
                            break;
                        case "apiOpenWebsite":
                            try
                            {
                                // UseShellExecute must be true for a URL to open in the default
                                // browser, because .NET Core and later default it to false and
                                // would try to run the URL as an executable. The empty catch drops
                                // any launch failure, so the page gets no feedback.
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = _api.BaseUrl,
                                    UseShellExecute = true
                                });
                            }
                            catch
                            {
                            }
                            break;
                        case "apiOpenPlan":
                            try
                            {
                                string slug = GetStr(payload, "slug", "");
                                // With slug "pro", the result is BaseUrl + "/plans/pro". An empty
                                // or missing slug falls back to BaseUrl itself.
                                string url = string.IsNullOrEmpty(slug) ? _api.BaseUrl : _api.BaseUrl + "/plans/" + slug;
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = url,
                                    UseShellExecute = true
                                });
                            }
                            catch
                            {
                            }
                            break;
                        case "__jslog":
                            // This inner catch keeps a malformed log message (for example one
                            // without a payload object) from reaching the outer catch. Such a
                            // message is dropped silently rather than producing a "WebMessage
                            // error" entry.
                            try
                            {
                                string level = payload.TryGetProperty("level", out JsonElement levelElement)
                                    ? (levelElement.GetString() ?? "log")
                                    : "log";
                                string msg = payload.TryGetProperty("msg", out JsonElement msgElement)
                                    ? (msgElement.GetString() ?? "")
                                    : "";
                                // The page's level is used both inside the prefix and,
                                // upper-cased, as AppendLog's level. For example, level "warn"
                                // with msg "x" logs "[JS:warn] x" at level "WARN". A missing level
                                // gives "[JS:log] ..." at "LOG".
                                AppendLog("[JS:" + level + "] " + msg, level.ToUpper());
                            }
                            catch
                            {
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only ex.Message is recorded, at level "ERROR". The action name and stack trace
                // are not included, and no reply is sent to the page.
                AppendLog("WebMessage error: " + ex.Message, "ERROR");
            }
        }
    }
}

/*
 * Connects the web settings UI to the backup manager's retention, SMS and storage-destination
 * settings: each handler reads a JSON payload, updates the manager's config, saves it and then
 * pushes a fresh state snapshot back to the page through InvokeJs. Each handler returns early when
 * _backupManager is null. Retention handlers share _lastDryRunPlan: a preview stores it, apply
 * consumes and clears it, and every push renders it. A background loop started by
 * StartRetentionPurgeTimer purges expired quarantine entries hourly while retention is enabled.
 * Storage changes end in BuildActiveStorageProviderAsync, which binds the chosen provider and
 * refreshes the dashboard.
 */
using System;
using System.Drawing.Drawing2D;
using System.Net.Mail;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Google.Apis.Drive.v3;

namespace BACKUP
{
    public partial class Form1 : Form
    {
        #region Retention (web bridge)

        /// <summary>Push the current retention config + last dry-run plan + quarantine + audit to the web UI.</summary>
        private async Task PushRetentionStateToWebAsync()
        {
            // With no manager the page still receives a call, with an empty object, so its handler
            // runs on every push.
            if (_backupManager == null)
            {
                InvokeJs("DrivSync.setRetentionState({})");
                return;
            }

            // The fallback config is only used to render defaults; it is not attached to the
            // manager, so nothing is saved here.
            RetentionConfig cfg = _backupManager.Config.Retention ?? new RetentionConfig();
            RetentionService svc = _backupManager.GetRetentionService();

            // plan → UI-friendly shape
            object planObj = null;
            // A plan appears only after a preview; it stays null after an apply or when no preview
            // has run.
            if (_lastDryRunPlan != null)
            {
                planObj = new
                {
                    evaluatedAt = _lastDryRunPlan.EvaluatedAt.ToLocalTime().ToString("o"),
                    totalBytesFreed = _lastDryRunPlan.TotalBytesFreed,
                    items = _lastDryRunPlan.Items.Select(i => new
                    {
                        versionId = i.VersionId,
                        path = i.LogicalPath,
                        fileName = i.FileName,
                        driveFileId = i.DriveFileId,
                        size = i.FileSize,
                        uploadedAt = i.UploadedAt.ToLocalTime().ToString("o"),
                        sourceName = i.SourceName,
                        reasons = i.Reasons,
                        remainingAfter = i.RemainingAfter
                    }).ToArray(),
                    skipped = _lastDryRunPlan.Skipped
                };
            }

            // A missing retention service yields empty arrays rather than null, so the page always
            // gets both quarantine and audit lists.
            object[] quarantine = svc == null
                ? Array.Empty<object>()
                : (await svc.ListQuarantineAsync()).Select(q => new
                {
                    versionId = q.VersionId,
                    path = q.LogicalPath,
                    fileName = q.FileName,
                    driveFileId = q.DriveFileId,
                    size = q.FileSize,
                    quarantinedAt = q.QuarantinedAt.ToString("o"),
                    expiresAt = q.QuarantineExpiresAt.ToString("o")
                }).ToArray();

            // The audit listing is requested with 100 as its argument, which bounds what the page
            // can show.
            object[] audit = svc == null
                ? Array.Empty<object>()
                : (await svc.ListAuditAsync(100)).Select(a => new
                {
                    at = a.ActionAt.ToString("o"),
                    action = a.Action,
                    path = a.LogicalPath,
                    driveFileId = a.DriveFileId,
                    reason = a.Reason,
                    remaining = a.RemainingActiveCopies,
                    bySchedule = a.BySchedule
                }).ToArray();

            // The keys sent here (enabled, minFreeDrivePercent, minSafeCopies) are shorter than
            // the keys SaveRetentionConfigFromWebAsync reads back (isEnabled,
            // minFreeDriveSpacePercent, minSafeCopiesBeforeDelete), so the page must map between
            // them.
            var state = new
            {
                config = new
                {
                    enabled = cfg.IsEnabled,
                    maxAgeDays = cfg.MaxAgeDays,
                    maxVersionsPerFile = cfg.MaxVersionsPerFile,
                    maxTotalSizeMB = cfg.MaxTotalSizeMB,
                    minFreeDrivePercent = cfg.MinFreeDriveSpacePercent,
                    protectedRecentVersions = cfg.ProtectedRecentVersions,
                    minSafeCopies = cfg.MinSafeCopiesBeforeDelete,
                    quarantineDays = cfg.QuarantineDays
                },
                plan = planObj,
                quarantine,
                audit
            };

            // The J output is spliced directly into the script text, so it must be a valid
            // JavaScript expression.
            InvokeJs("DrivSync.setRetentionState(" + J(state) + ")");
        }

        private async Task SaveRetentionConfigFromWebAsync(JsonElement p)
        {
            if (_backupManager == null) return;
            try
            {
                AppConfig cfg = _backupManager.Config;
                // A missing Retention section is created and attached to the config, so the
                // SaveConfig call below persists it.
                RetentionConfig r = cfg.Retention ?? (cfg.Retention = new RetentionConfig());

                // A missing or non-boolean isEnabled keeps the current setting.
                r.IsEnabled = GetBool(p, "isEnabled", r.IsEnabled);
                // The four limits are cleared, not kept, when a key is absent, null or not an
                // integer: a payload without maxAgeDays, or with 30.5, sets MaxAgeDays to null.
                r.MaxAgeDays = GetNullableInt(p, "maxAgeDays");
                r.MaxVersionsPerFile = GetNullableInt(p, "maxVersionsPerFile");
                r.MaxTotalSizeMB = GetNullableLong(p, "maxTotalSizeMB");
                r.MinFreeDriveSpacePercent = GetNullableInt(p, "minFreeDriveSpacePercent");
                // Counts are clamped: protectedRecentVersions -3 becomes 0, and
                // minSafeCopiesBeforeDelete 0 becomes 1, so at least one safe copy is always
                // required.
                r.ProtectedRecentVersions = Math.Max(0, GetInt(p, "protectedRecentVersions", r.ProtectedRecentVersions));
                r.MinSafeCopiesBeforeDelete = Math.Max(1, GetInt(p, "minSafeCopiesBeforeDelete", r.MinSafeCopiesBeforeDelete));
                r.QuarantineDays = Math.Max(0, GetInt(p, "quarantineDays", r.QuarantineDays));

                // The save comes before the push so the page renders the values that were
                // persisted.
                _backupManager.SaveConfig();
                WebToast(_uiLang == "ar" ? "تم حفظ سياسة الاحتفاظ ✅" : "Retention policy saved ✅", "success");
                await PushRetentionStateToWebAsync();
            }
            catch (Exception ex) { WebToast(ex.Message, "error"); }
        }

        private async Task RunRetentionDryRunAsync()
        {
            RetentionService svc = _backupManager?.GetRetentionService();
            if (svc == null) return;
            try
            {
                // The preview is kept so a later apply acts on exactly the list the user reviewed.
                _lastDryRunPlan = await svc.EvaluateAsync();
                WebToast(_uiLang == "ar"
                    ? $"معاينة: {_lastDryRunPlan.Items.Count} نسخة مرشّحة للحجر"
                    : $"Preview: {_lastDryRunPlan.Items.Count} versions ready for quarantine", "info");
                await PushRetentionStateToWebAsync();
            }
            catch (Exception ex) { WebToast(ex.Message, "error"); }
        }

        private async Task ApplyRetentionPlanAsync()
        {
            RetentionService svc = _backupManager?.GetRetentionService();
            if (svc == null) return;
            try
            {
                // A stored preview is used as is, without re-evaluating; only when none exists is
                // a fresh evaluation made.
                RetentionService.RetentionPlan plan = _lastDryRunPlan ?? await svc.EvaluateAsync();
                // An empty plan stops here, so ApplyAsync is never called with nothing to do.
                if (plan.Items.Count == 0)
                {
                    WebToast(_uiLang == "ar" ? "لا يوجد ما يُحجَر" : "Nothing to quarantine", "info");
                    return;
                }
                int moved = await svc.ApplyAsync(plan, false);
                // Clearing the preview makes the next apply evaluate afresh instead of reusing
                // versions already moved.
                _lastDryRunPlan = null;
                WebToast(_uiLang == "ar" ? $"تم نقل {moved} نسخة إلى الحجر" : $"Moved {moved} versions to quarantine", "success");
                await PushRetentionStateToWebAsync();
            }
            catch (Exception ex) { WebToast(ex.Message, "error"); }
        }

        private async Task RestoreFromQuarantineAsync(JsonElement p)
        {
            RetentionService svc = _backupManager?.GetRetentionService();
            if (svc == null) return;
            try
            {
                // GetInt fails for ids beyond the Int32 range, so the Int64 read follows:
                // 3000000000 gives 0 from GetInt, then 3000000000 from GetInt64.
                long versionId = GetInt(p, "versionId", 0);
                // A fractional number makes GetInt64 throw; the catch below turns that into an
                // error toast.
                if (p.TryGetProperty("versionId", out JsonElement idElement) && idElement.ValueKind == JsonValueKind.Number)
                    versionId = idElement.GetInt64();
                // A missing, zero or negative id ends the call silently, with no toast.
                if (versionId <= 0) return;

                await svc.RestoreAsync(versionId);
                WebToast(_uiLang == "ar" ? "تم استعادة النسخة ✅" : "Version restored ✅", "success");
                await PushRetentionStateToWebAsync();
            }
            catch (Exception ex) { WebToast(ex.Message, "error"); }
        }

        private async Task PurgeQuarantineNowAsync()
        {
            RetentionService svc = _backupManager?.GetRetentionService();
            if (svc == null) return;
            try
            {
                // The timer loop passes true here while this manual purge passes false.
                int n = await svc.PurgeQuarantineAsync(false);
                WebToast(_uiLang == "ar" ? $"تم حذف {n} نسخة منتهية" : $"Purged {n} expired versions", "success");
                await PushRetentionStateToWebAsync();
            }
            catch (Exception ex) { WebToast(ex.Message, "error"); }
        }

        /// <summary>
        /// Background purge: a minute after start-up (once the storage has connected) and then every
        /// hour, quarantined versions whose window has passed are deleted from Drive, while
        /// retention is enabled.
        /// </summary>
        private void StartRetentionPurgeTimer()
        {
            // Cancelling the previous token stops an earlier loop, so repeated calls leave one
            // loop running and restart the one-minute first wait.
            _retentionPurgeCts?.Cancel();
            _retentionPurgeCts = new CancellationTokenSource();
            CancellationToken token = _retentionPurgeCts.Token;
            _ = Task.Run(async () =>
            {
                // The first pass waits one minute, every later pass one hour; the loop has no end
                // condition of its own.
                for (TimeSpan wait = TimeSpan.FromMinutes(1); ; wait = TimeSpan.FromHours(1))
                {
                    // Cancellation makes Task.Delay throw TaskCanceledException, which is the
                    // loop's only exit.
                    try { await Task.Delay(wait, token); }
                    catch (TaskCanceledException) { return; }
                    try
                    {
                        // The manager and the enabled flag are re-read on each pass, so turning
                        // retention off or on takes effect at the next tick without restarting the
                        // loop.
                        RetentionService svc = _backupManager?.GetRetentionService();
                        if (svc != null && _backupManager.Config.Retention?.IsEnabled == true)
                        {
                            int n = await svc.PurgeQuarantineAsync(true);
                            // Only passes that purged something are logged, keeping the log quiet
                            // on idle hours.
                            if (n > 0) AppendLog($"[Retention] purged {n} expired versions", "INFO");
                        }
                    }
                    catch (Exception ex) { AppendLog("[Retention] purge failed: " + ex.Message, "ERROR"); }
                }
            });
        }

        // A missing property, or one of another JSON kind (a string where a number is expected,
        // null, ...), gives the default. Like TryGetProperty, they throw when the payload itself
        // is not an object.
        private static string GetStr(JsonElement p, string name, string def = "")
            => p.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : def;

        /// <summary>
        /// Numbers that do not fit an Int32, such as 2.5 or 3000000000, give the default, as do
        /// strings like "5".
        /// </summary>
        private static int GetInt(JsonElement p, string name, int def)
            => p.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : def;

        /// <summary>
        /// Only JSON true or false are accepted; the string "true" yields the default.
        /// </summary>
        private static bool GetBool(JsonElement p, string name, bool def)
            => p.TryGetProperty(name, out JsonElement v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : def;

        /// <summary>
        /// Unlike GetInt there is no default: absent, null and non-integer values all map to null,
        /// which the retention save treats as no limit.
        /// </summary>
        private static int? GetNullableInt(JsonElement p, string name)
        {
            if (!p.TryGetProperty(name, out JsonElement v)) return null;
            if (v.ValueKind == JsonValueKind.Null) return null;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i)) return i;
            return null;
        }

        /// <summary>
        /// Same mapping as GetNullableInt but over the Int64 range, used for maxTotalSizeMB.
        /// </summary>
        private static long? GetNullableLong(JsonElement p, string name)
        {
            if (!p.TryGetProperty(name, out JsonElement v)) return null;
            if (v.ValueKind == JsonValueKind.Null) return null;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long l)) return l;
            return null;
        }

        #endregion

        #region SMS (web bridge)

        private void PushSmsStateToWeb()
        {
            // As with retention, a missing manager still sends an empty object to the page.
            if (_backupManager == null) { InvokeJs("DrivSync.setSmsState({})"); return; }
            SmsConfig cfg = _backupManager.Config.Sms ?? new SmsConfig();

            // The "None" key is left out, so the page lists only real providers.
            var providers = _smsProviderKeys.Where(k => k != "None").Select(k =>
            {
                // A provider without stored credentials leaves c null; both IsProviderConfigured
                // and MaskCreds accept null.
                cfg.Providers.TryGetValue(k, out SmsProviderCredentials c);
                bool configured = IsProviderConfigured(k, c);
                return new
                {
                    key = k,
                    active = cfg.ActiveProvider.ToString() == k,
                    configured,
                    // masked preview only — never the full secret
                    creds = MaskCreds(k, c)
                };
            }).ToArray();

            var state = new
            {
                activeProvider = cfg.ActiveProvider.ToString(),
                notificationsEnabled = cfg.SendBackupNotifications,
                recipients = cfg.Recipients ?? new List<string>(),
                providers
            };
            InvokeJs("DrivSync.setSmsState(" + J(state) + ")");
        }

        /// <summary>
        /// Each provider counts as configured only when all of its required fields are non-blank;
        /// whitespace-only values count as missing, and an unknown key is never configured.
        /// </summary>
        private static bool IsProviderConfigured(string key, SmsProviderCredentials c)
        {
            if (c == null) return false;
            switch (key)
            {
                case "Unifonic": return !string.IsNullOrWhiteSpace(c.ApiKey) && !string.IsNullOrWhiteSpace(c.SenderId);
                case "Msegat": return !string.IsNullOrWhiteSpace(c.Username) && !string.IsNullOrWhiteSpace(c.ApiKey) && !string.IsNullOrWhiteSpace(c.SenderId);
                case "FourJawaly": return !string.IsNullOrWhiteSpace(c.ApiKey) && !string.IsNullOrWhiteSpace(c.ApiSecret) && !string.IsNullOrWhiteSpace(c.SenderId);
                case "MobilyWebSMS": return !string.IsNullOrWhiteSpace(c.Username) && !string.IsNullOrWhiteSpace(c.Password) && !string.IsNullOrWhiteSpace(c.SenderId);
                case "Twilio": return !string.IsNullOrWhiteSpace(c.AccountSid) && !string.IsNullOrWhiteSpace(c.AuthToken) && !string.IsNullOrWhiteSpace(c.FromNumber);
                // GenericHttp needs only a URL; sender and body are optional.
                case "GenericHttp": return !string.IsNullOrWhiteSpace(c.CustomUrl);
                default: return false;
            }
        }

        /// <summary>
        /// Keys, secrets, passwords and Twilio identifiers go through Mask; usernames, sender ids,
        /// the from number and all GenericHttp fields are sent as stored.
        /// </summary>
        private static object MaskCreds(string key, SmsProviderCredentials c)
        {
            // A null entry is swapped for an empty one so Mask and the field reads always have an
            // object.
            if (c == null) c = new SmsProviderCredentials();
            switch (key)
            {
                case "Unifonic": return new { apiKey = Mask(c.ApiKey), senderId = c.SenderId };
                case "Msegat": return new { username = c.Username, apiKey = Mask(c.ApiKey), senderId = c.SenderId };
                case "FourJawaly": return new { apiKey = Mask(c.ApiKey), apiSecret = Mask(c.ApiSecret), senderId = c.SenderId };
                case "MobilyWebSMS": return new { username = c.Username, password = Mask(c.Password), senderId = c.SenderId };
                case "Twilio": return new { accountSid = Mask(c.AccountSid), authToken = Mask(c.AuthToken), fromNumber = c.FromNumber };
                case "GenericHttp": return new { customUrl = c.CustomUrl, customMethod = c.CustomMethod, customBody = c.CustomBody, senderId = c.SenderId };
                default: return new { };
            }
        }

        private void SaveSmsProviderFromWeb(JsonElement p)
        {
            if (_backupManager == null) return;
            try
            {
                string key = GetStr(p, "key", "");
                // The key must be one of _smsProviderKeys; anything else is rejected before the
                // config is touched.
                if (string.IsNullOrEmpty(key) || !_smsProviderKeys.Contains(key)) { WebToast(_uiLang == "ar" ? "مزوّد غير معروف" : "Unknown provider", "error"); return; }

                SmsConfig cfg = _backupManager.Config.Sms;
                // A missing or null entry is created and registered in the dictionary, so the
                // field updates below are saved.
                if (!cfg.Providers.TryGetValue(key, out SmsProviderCredentials c) || c == null)
                {
                    c = new SmsProviderCredentials();
                    cfg.Providers[key] = c;
                }

                // Credentials are applied only when creds is a JSON object; each field keeps its
                // stored value when absent or not a string, while an empty string clears it.
                if (p.TryGetProperty("creds", out JsonElement cr) && cr.ValueKind == JsonValueKind.Object)
                {
                    c.ApiKey = GetStr(cr, "apiKey", c.ApiKey);
                    c.ApiSecret = GetStr(cr, "apiSecret", c.ApiSecret);
                    c.Username = GetStr(cr, "username", c.Username);
                    c.Password = GetStr(cr, "password", c.Password);
                    c.SenderId = GetStr(cr, "senderId", c.SenderId);
                    c.FromNumber = GetStr(cr, "fromNumber", c.FromNumber);
                    c.AccountSid = GetStr(cr, "accountSid", c.AccountSid);
                    c.AuthToken = GetStr(cr, "authToken", c.AuthToken);
                    c.CustomUrl = GetStr(cr, "customUrl", c.CustomUrl);
                    c.CustomMethod = GetStr(cr, "customMethod", c.CustomMethod);
                    c.CustomBody = GetStr(cr, "customBody", c.CustomBody);
                }

                // optionally make it the active provider right away
                bool activate = GetBool(p, "activate", true);
                // The provider becomes active only once its required fields are present, so a
                // partial save never switches sending to an incomplete provider; Enum.Parse throws
                // for a key that is not an SmsProvider name, which the catch reports.
                if (activate && IsProviderConfigured(key, c)) cfg.ActiveProvider = (SmsProvider)Enum.Parse(typeof(SmsProvider), key);

                _backupManager.SaveConfig();
                // The service is rebuilt after the save so later sends use the new credentials and
                // active provider.
                RefreshSmsService();
                WebToast(_uiLang == "ar" ? "تم حفظ بيانات المزوّد ✅" : "Provider saved ✅", "success");
                PushSmsStateToWeb();
            }
            catch (Exception ex) { WebToast(ex.Message, "error"); }
        }

        /// <summary>
        /// Unlike the save handler, this switches the active provider without checking
        /// IsProviderConfigured.
        /// </summary>
        private void SetActiveSmsProvider(JsonElement p)
        {
            if (_backupManager == null) return;
            try
            {
                string key = GetStr(p, "key", "");
                // Unknown keys are ignored without a toast.
                if (!_smsProviderKeys.Contains(key)) return;
                _backupManager.Config.Sms.ActiveProvider = (SmsProvider)Enum.Parse(typeof(SmsProvider), key);
                _backupManager.SaveConfig();
                RefreshSmsService();
                PushSmsStateToWeb();
                WebToast(_uiLang == "ar" ? "تم تفعيل المزوّد: " + key : "Active provider: " + key, "success");
            }
            catch (Exception ex) { WebToast(ex.Message, "error"); }
        }

        private void ClearSmsProvider(JsonElement p)
        {
            if (_backupManager == null) return;
            try
            {
                string key = GetStr(p, "key", "");
                if (!_smsProviderKeys.Contains(key)) return;
                SmsConfig cfg = _backupManager.Config.Sms;
                // Credentials are removed entirely, and the active provider falls back to None if
                // it was the one cleared, so sending does not point at a provider with no
                // credentials.
                cfg.Providers.Remove(key);
                if (cfg.ActiveProvider.ToString() == key) cfg.ActiveProvider = SmsProvider.None;
                _backupManager.SaveConfig();
                RefreshSmsService();
                PushSmsStateToWeb();
                WebToast(_uiLang == "ar" ? "تم قطع الاتصال" : "Disconnected", "info");
            }
            catch (Exception ex) { WebToast(ex.Message, "error"); }
        }

        private void AddSmsRecipient(JsonElement p)
        {
            if (_backupManager == null) return;
            // Numbers are stored in normalized form, so "+966 50 123 4567" and "+966501234567" are
            // the same recipient and the Contains check below skips the duplicate.
            string phone = NormalizePhone(GetStr(p, "phone", ""));
            if (string.IsNullOrWhiteSpace(phone)) { WebToast(_uiLang == "ar" ? "رقم غير صالح" : "Invalid phone", "warning"); return; }
            SmsConfig cfg = _backupManager.Config.Sms;
            cfg.Recipients ??= new List<string>();
            if (!cfg.Recipients.Contains(phone)) cfg.Recipients.Add(phone);
            _backupManager.SaveConfig();
            PushSmsStateToWeb();
        }

        private void RemoveSmsRecipient(JsonElement p)
        {
            if (_backupManager == null) return;
            string phone = NormalizePhone(GetStr(p, "phone", ""));
            // The phone is normalized the same way as on add so differently formatted input still
            // matches; invalid input becomes "" and removes nothing, yet the config is still saved
            // and pushed.
            _backupManager.Config.Sms.Recipients?.RemoveAll(x => x == phone);
            _backupManager.SaveConfig();
            PushSmsStateToWeb();
        }

        private void ToggleSmsNotifications(JsonElement p)
        {
            if (_backupManager == null) return;
            // A missing or non-boolean enabled turns notifications on.
            _backupManager.Config.Sms.SendBackupNotifications = GetBool(p, "enabled", true);
            _backupManager.SaveConfig();
            PushSmsStateToWeb();
        }

        private async Task SmsSendTestAsync(JsonElement p)
        {
            if (_backupManager == null) return;
            SmsService svc = _backupManager.GetSmsService();
            // The service must exist and report itself configured before any number is checked.
            if (svc == null || !svc.IsConfigured) { WebToast(_uiLang == "ar" ? "اربط مزوّداً أولاً" : "Connect a provider first", "warning"); return; }

            string phone = NormalizePhone(GetStr(p, "phone", ""));
            if (string.IsNullOrWhiteSpace(phone)) { WebToast(_uiLang == "ar" ? "أدخل رقم الاختبار" : "Enter a test phone", "warning"); return; }

            string msg = _uiLang == "ar" ? "رسالة اختبار من DrivSync ✅" : "DrivSync test message ✅";
            // The provider's own success flag and message are shown to the user as returned.
            SmsService.SmsResult res = await svc.SendAsync(phone, msg);
            WebToast((res.Success ? "✅ " : "❌ ") + res.Message, res.Success ? "success" : "error");
        }

        /// <summary>Rebuild and bind a fresh SMS service from the current config.</summary>
        private void RefreshSmsService()
        {
            if (_backupManager == null) return;
            // A new service is built from the live Sms config each time, and its log callback
            // writes through AppendLog with an [SMS] prefix.
            _backupManager.SetSmsService(new SmsService(_backupManager.Config.Sms, m => { AppendLog("[SMS] " + m, "INFO"); return Task.CompletedTask; }));
        }

        private static string NormalizePhone(string raw)
        {
            // Blank input returns "", which every caller treats as invalid.
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string s = raw.Trim();
            // A plus sign is kept only when it leads the trimmed text; every other non-digit,
            // including spaces, dashes and brackets, is dropped.
            bool plus = s.StartsWith("+");
            string digits = new string(s.Where(char.IsDigit).ToArray());
            // Between 8 and 15 digits are required: "12345" returns "", while "00966-50-1234567"
            // gives 14 digits and returns "00966501234567" without a plus.
            if (digits.Length < 8 || digits.Length > 15) return "";
            return (plus ? "+" : "") + digits;
        }

        #endregion

        #region Storage provider (web bridge) — Google Drive vs Backblaze B2

        /// <summary>
        /// Build and bind the currently-selected active storage provider.
        /// • Google Drive → uses the existing Drive path.
        /// • Backblaze B2 / Dropbox → constructs the provider, binds it to the manager and tests the connection.
        /// </summary>
        private async Task BuildActiveStorageProviderAsync()
        {
            // Each call builds a new provider object from the saved config; the previously bound
            // one is replaced.
            if (_backupManager == null) return;
            bool ar = _uiLang == "ar";

            // B2 and Dropbox follow the same steps: bind, test only if the provider reports itself
            // connected, then refresh the UI.
            if (_backupManager.Config.ActiveStorage == StorageProviderKind.BackblazeB2)
            {
                try
                {
                    var b2 = new BackblazeB2StorageProvider(_backupManager.Config.Backblaze);
                    // The provider is bound before testing, so the manager holds it even when the
                    // later test fails.
                    _backupManager.SetStorageProvider(b2);

                    // An incomplete configuration shows a status and skips the connection test.
                    if (!b2.IsConnected)
                    {
                        WebSetStatus(ar ? "⚪ Backblaze B2 غير مُهيّأ — أكمل الإعدادات" : "⚪ Backblaze B2 not configured");
                    }
                    else
                    {
                        var (ok, msg) = await b2.TestConnectionAsync();
                        if (ok)
                        {
                            // The scheduler is started only after a successful test and only when
                            // its own config is enabled.
                            if (_backupScheduler?.GetConfig().IsEnabled == true) _backupScheduler.Start();
                            WebSetStatus(ar ? "🟢 متصل بـ Backblaze B2" : "🟢 Connected to Backblaze B2");
                        }
                        else
                        {
                            WebSetStatus((ar ? "❌ فشل الاتصال بـ Backblaze B2: " : "❌ Backblaze B2 failed: ") + msg);
                            WebToast((ar ? "❌ فشل الاتصال بـ Backblaze B2: " : "❌ Backblaze B2: ") + msg, "error");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while building or testing unbinds the provider, so the manager
                    // is not left holding a half-built one.
                    _backupManager.SetStorageProvider(null);
                    WebSetStatus((ar ? "❌ خطأ B2: " : "❌ B2 error: ") + ex.Message);
                }

                // Refreshing is skipped once the form is disposed, since the awaits above may
                // finish after it closes.
                if (!IsDisposed)
                {
                    await UpdateDashboardStats();
                    await UpdateBackupHistoryList();
                    PushDriveStateToWeb();
                    PushStorageStateToWeb();
                }
            }
            else if (_backupManager.Config.ActiveStorage == StorageProviderKind.Dropbox)
            {
                try
                {
                    // The OAuth service and the provider share the same Dropbox config object.
                    var dbx = new DropboxStorageProvider(new DropboxOAuthService(_backupManager.Config.Dropbox), _backupManager.Config.Dropbox);
                    _backupManager.SetStorageProvider(dbx);

                    // Not linked means no test is attempted and the scheduler is left as it is.
                    if (!dbx.IsConnected)
                    {
                        WebSetStatus(ar ? "⚪ Dropbox غير مربوط — أدخل App key واربط الحساب" : "⚪ Dropbox not linked");
                    }
                    else
                    {
                        var (ok, msg) = await dbx.TestConnectionAsync();
                        if (ok)
                        {
                            _backupManager.SaveConfig(); // persist refreshed tokens
                            if (_backupScheduler?.GetConfig().IsEnabled == true) _backupScheduler.Start();
                            WebSetStatus(ar ? "🟢 متصل بـ Dropbox" : "🟢 Connected to Dropbox");
                        }
                        else
                        {
                            WebSetStatus((ar ? "❌ فشل الاتصال بـ Dropbox: " : "❌ Dropbox failed: ") + msg);
                            WebToast("❌ Dropbox: " + msg, "error");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _backupManager.SetStorageProvider(null);
                    WebSetStatus((ar ? "❌ خطأ Dropbox: " : "❌ Dropbox error: ") + ex.Message);
                }

                if (!IsDisposed)
                {
                    await UpdateDashboardStats();
                    await UpdateBackupHistoryList();
                    PushDriveStateToWeb();
                    PushStorageStateToWeb();
                }
            }
            else
            {
                // Any other kind, including values that match no named provider, takes the Google
                // Drive path.
                await InitializeGoogleDriveAsync(interactive: false);
                PushStorageStateToWeb();
            }
        }

        /// <summary>UI-friendly state for the web "Backup Destination" settings page.</summary>
        private void PushStorageStateToWeb()
        {
            if (_backupManager == null) return;
            AppConfig cfg = _backupManager.Config;
            BackblazeB2Config b2 = cfg.Backblaze;
            // B2 counts as configured only when endpoint, bucket, key id and app key are all
            // non-blank; the prefix is optional.
            bool b2Configured = !string.IsNullOrWhiteSpace(b2.Endpoint) &&
                                !string.IsNullOrWhiteSpace(b2.BucketName) &&
                                !string.IsNullOrWhiteSpace(b2.KeyId) &&
                                !string.IsNullOrWhiteSpace(b2.AppKey);
            DropboxConfig dbx = cfg.Dropbox;
            // Linked needs an app key plus either a refresh or an access token, while
            // dropboxConfigured below needs only the app key.
            bool dropboxLinked = !string.IsNullOrWhiteSpace(dbx.AppKey) &&
                                 (!string.IsNullOrWhiteSpace(dbx.RefreshToken) || !string.IsNullOrWhiteSpace(dbx.AccessToken));

            var state = new
            {
                activeStorage = (int)cfg.ActiveStorage,
                googleConnected = _driveService != null,
                b2Configured,
                dropboxConfigured = !string.IsNullOrWhiteSpace(dbx.AppKey),
                dropboxConnected = dropboxLinked,
                dropboxAccount = dbx.AccountName ?? "",
                dropboxRoot = dbx.RootPath ?? "",
                dropboxRedirectUri = DropboxOAuthService.RedirectUri,
                isConnected = _backupManager.IsConnected,
                activeName = _backupManager.ActiveStorageProvider?.Name ?? ""
            };
            InvokeJs("DrivSync.setStorageState(" + J(state) + ")");
        }

        private void SaveDropboxFromWeb(JsonElement p)
        {
            if (_backupManager == null) return;
            bool ar = _uiLang == "ar";
            DropboxConfig d = _backupManager.Config.Dropbox;
            // Values are trimmed before storage; a missing key keeps the current value.
            d.AppKey = GetStr(p, "appKey", d.AppKey).Trim();
            // Backslashes become slashes and a leading slash is added: " backups\daily\ " becomes
            // "/backups/daily" after the trailing slash is stripped.
            string root = GetStr(p, "rootPath", d.RootPath).Trim().Replace('\\', '/');
            // A blank root falls back to "/DrivSync"; a root of only "/" ends up as an empty
            // string after the trailing-slash trim.
            if (string.IsNullOrWhiteSpace(root)) root = "/DrivSync";
            if (!root.StartsWith("/")) root = "/" + root;
            d.RootPath = root.TrimEnd('/');
            // Settings are only stored here; the bound provider is not rebuilt.
            _backupManager.SaveConfig();
            PushStorageStateToWeb();
            WebToast(ar ? "✅ تم حفظ إعدادات Dropbox" : "✅ Dropbox settings saved", "success");
        }

        private async Task ConnectDropboxFromWeb()
        {
            if (_backupManager == null) return;
            bool ar = _uiLang == "ar";
            DropboxConfig d = _backupManager.Config.Dropbox;
            // Sign-in cannot start without an app key, so the user is warned first.
            if (string.IsNullOrWhiteSpace(d.AppKey))
            {
                WebToast(ar ? "❌ أدخل App key لتطبيق Dropbox أولاً" : "❌ Enter the Dropbox App key first", "warning");
                return;
            }
            WebSetStatus(ar ? "🔄 جاري ربط Dropbox..." : "🔄 Linking Dropbox...");
            try
            {
                var oauth = new DropboxOAuthService(d);
                // The form is passed to the sign-in call, which fills the shared config d with
                // whatever it obtains.
                var (ok, msg) = await oauth.SignInAsync(this);
                // The config is saved whether or not sign-in succeeded, so anything the OAuth
                // service wrote to d is persisted either way.
                _backupManager.SaveConfig();
                if (ok)
                {
                    WebToast("✅ " + msg, "success");
                    // The provider is rebuilt only when Dropbox is the active destination;
                    // otherwise the new tokens just wait in the config.
                    if (_backupManager.Config.ActiveStorage == StorageProviderKind.Dropbox)
                        await BuildActiveStorageProviderAsync();
                }
                else WebToast("❌ " + msg, "error");
            }
            catch (Exception ex) { WebToast("❌ " + ex.Message, "error"); }
            // The state push runs after success, failure or an exception alike, so the page always
            // reflects the current link state.
            PushStorageStateToWeb();
        }

        private void DisconnectDropboxFromWeb()
        {
            if (_backupManager == null) return;
            bool ar = _uiLang == "ar";
            // Sign-out acts on the shared config, and the save that follows persists the cleared
            // values.
            new DropboxOAuthService(_backupManager.Config.Dropbox).SignOut();
            _backupManager.SaveConfig();
            PushStorageStateToWeb();
            WebToast(ar ? "تم فصل حساب Dropbox" : "Dropbox account unlinked", "info");
        }

        /// <summary>Handle webview message: saveStorageProvider.</summary>
        private async Task SaveStorageProviderFromWeb(JsonElement p)
        {
            if (_backupManager == null) return;
            bool ar = _uiLang == "ar";

            // A missing or non-integer activeStorage keeps the current kind; the integer is cast
            // without a range check.
            int kind = GetInt(p, "activeStorage", (int)_backupManager.Config.ActiveStorage);
            _backupManager.Config.ActiveStorage = (StorageProviderKind)kind;
            // The kind is saved before the rebuild so BuildActiveStorageProviderAsync reads the
            // new selection.
            _backupManager.SaveConfig();

            await BuildActiveStorageProviderAsync();
            PushFullConfigToWeb();     // re-sync storage select + byte/quota labels
            PushStorageStateToWeb();

            // Any kind other than B2 or Dropbox is reported as Google Drive, matching the branch
            // the build took.
            WebToast((ar ? "✅ مزوّد التخزين الآن: "
                         : "✅ Storage provider: ")
                     + (_backupManager.Config.ActiveStorage == StorageProviderKind.BackblazeB2 ? "Backblaze B2"
                        : _backupManager.Config.ActiveStorage == StorageProviderKind.Dropbox ? "Dropbox"
                        : "Google Drive"), "success");
        }

        /// <summary>Handle webview message: saveBackblaze.</summary>
        private async Task SaveBackblazeFromWeb(JsonElement p)
        {
            if (_backupManager == null) return;
            bool ar = _uiLang == "ar";

            BackblazeB2Config b2 = _backupManager.Config.Backblaze;
            // The endpoint passes through BackblazeB2StorageProvider.NormalizeEndpoint; the other
            // fields are trimmed, and missing keys keep their stored values.
            b2.Endpoint = BackblazeB2StorageProvider.NormalizeEndpoint(GetStr(p, "endpoint", b2.Endpoint));
            b2.BucketName = GetStr(p, "bucketName", b2.BucketName).Trim();
            b2.KeyId = GetStr(p, "keyId", b2.KeyId).Trim();
            b2.AppKey = GetStr(p, "appKey", b2.AppKey).Trim();
            b2.Prefix = GetStr(p, "prefix", b2.Prefix).Trim();

            _backupManager.SaveConfig();

            // The provider is rebuilt and retested only when B2 is the active destination;
            // otherwise the settings are just stored.
            if (_backupManager.Config.ActiveStorage == StorageProviderKind.BackblazeB2)
                await BuildActiveStorageProviderAsync();

            PushFullConfigToWeb();
            PushStorageStateToWeb();

            WebToast(ar ? "✅ تم حفظ إعدادات Backblaze B2" : "✅ Backblaze B2 settings saved", "success");
        }

        #endregion
    }
}

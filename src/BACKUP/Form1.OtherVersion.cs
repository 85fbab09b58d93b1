// Another version's web-page dispatcher, moved here unchanged from Form1.WebView.cs. Its handlers
// (Supabase, GitHub, reminders, bq_* and more) exist nowhere in this version, so the build leaves
// this file out; this version's dispatcher is WebView_WebMessageReceived in Form1.WebMessages.cs.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace BACKUP
{
    public partial class Form1 : Form
    {
        // ══════════ رسائل اللوحة (JS → C#) ══════════
        private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // The message must be a JSON object. A missing "action" becomes "", which matches
                // no case and does nothing. A missing "payload" leaves p as a default JsonElement,
                // and TryGetProperty or GetProperty on it throws into the catch below.
                var doc = JsonDocument.Parse(e.WebMessageAsJson);
                var root = doc.RootElement;
                string action = root.TryGetProperty("action", out var a) ? a.GetString() ?? "" : "";
                var p = root.TryGetProperty("payload", out var pl) ? pl : default;

                switch (action)
                {
                    // ── أوامر الرئيسية ──
                    case "runBackupNow":
                        await RunBackupUnified(false, null);
                        break;
                    case "browseFolder":
                        BrowseForFolder();
                        break;
                    case "openDrivSync":
                        InvokeJs("DrivSync.setView('webguide')");
                        break;
                    case "openWebGuide":
                        ShowWebGuide();
                        break;
                    case "openFailedUploads":
                        ShowFailedUploadsDialog();
                        break;

                    // ── أعمال النسخ ──
                    case "addBJob":      BottomBackupAddSource(); break;
                    case "removeBJob":   BottomBackupRemoveSource(); break;
                    case "toggleBJob":   BottomBackupToggleSelected(); break;
                    case "editBJob":     BottomBackupEditName(); break;
                    case "runSelectedBJob": BottomBackupRunSelected(); break;
                    case "runSource":
                        await RunBackupForSource(GetStr(p, "path"));
                        break;
                    case "jobSettings":
                        SelectSourceByPath(GetStr(p, "path"));
                        await SaveTabSettingsAsync();
                        await RunBackupForSource(GetStr(p, "path"));
                        break;
                    case "setJobSchedule":
                        ApplyJobScheduleFromWeb(p);
                        break;
                    case "clearJobHistory":
                        BottomBackupClearSourceHistory();
                        break;

                    // ── الإعدادات ──
                    case "saveSettings":
                        BB_ApplyFromWeb(p);
                        await SaveSettingsAsync();
                        WebToast(_uiLang == "ar" ? "✅ تم حفظ الإعدادات" : "✅ Settings saved", "success");
                        break;
                    case "saveLang":
                        // A missing "lang" falls back to Arabic.
                        _uiLang = GetStr(p, "lang", "ar");
                        await SaveSettingsAsync();
                        break;

                    // ── سلة المحذوفات ──
                    case "refreshCleanupSweep": await RunCleanupSweepAsync(); break;
                    case "restoreQuarantine": await RestoreQuarantineItemAsync(GetLong(p, "id")); break;
                    case "deleteQuarantine": DeleteQuarantineItemPermanently(GetLong(p, "id")); break;

                    // ── المنصات (Supabase / GitHub) ──
                    case "testSupabase": { var c = TestSupabaseConnection(); WebSupabaseStatus(c.Item1, c.Item2); WebToast(c.Item2, c.Item1 ? "success" : "error"); break; }
                    case "syncSupabase": await SupabaseManualSyncMigrationAsync(); break;
                    case "downloadSupabase": await SupabaseManualDownloadMigrationAsync(); break;
                    case "testGithub": { var c = TestGithubConnection(); WebGithubStatus(c.Item1, c.Item2); WebToast(c.Item2, c.Item1 ? "success" : "error"); break; }
                    case "downloadGithub": await GithubDownloadMigrationAsync(); break;
                    case "githubAuthHelp": ShowGithubAuthHelp(); break;
                    case "serviceDesk": await SendServiceDeskReportAsync(); break;
                    case "testBackblaze": await TestBackblazeFromWeb(p); break;

                    // ── التحليلات ──
                    case "refreshAnalytics": await RefreshStorageInsightsAsync(); break;
                    case "removeEmptyFolders": RemoveAllEmptyFolders(); break;

                    // ── واتساب ──
                    case "connectWhatsapp": _ = WhatsAppAutoConnectAsync(); break;
                    case "refreshWaQr": _ = WhatsAppRefreshQrAsync(); break;
                    case "openWhatsapp": ShowWhatsAppView(); break;
                    case "disconnectWhatsapp":
                        // Disconnect errors are ignored. The page gets the real state pushed back
                        // either way.
                        try { _whatsAppForm?.DisconnectDevice(); } catch { }
                        _ = PushWhatsAppStateToWebAsync();
                        break;
                    case "testWhatsapp":
                        {
                            bool ar = _uiLang == "ar";
                            var (ok, resp) = await PostWhatsAppNumberOnlyAsync(GetStr(p, "message", ""));
                            // A recipient name, when present, chooses the text. The toast type
                            // still follows ok.
                            string rn = resp?.recipientName ?? "";
                            string msgOut = rn.Length > 0
                                ? (ar ? "✅ تم الإرسال إلى: " : "✅ Sent to: ") + rn
                                : (ok
                                    ? (ar ? "✅ تم الإرسال" : "✅ Sent")
                                    : (ar ? "❌ فشل الإرسال — تأكد من أن الرقم مسجَّل في منصة Calvera" : "❌ Send failed — ensure this device is registered in the Calvera Platform"));
                            WebToast(msgOut, ok ? "success" : "error");
                            break;
                        }
                    // ═══ التحويل التلقائي (Drag & Drop) ═══
                    case "makeSyncRoot":   bq_MakeSyncRoot(GetStr(p, "path")); break;
                    case "cancelSyncRoot": bq_CancelSyncRoot(GetStr(p, "path")); break;
                    case "setSourceMode":  bq_SetSourceMode(GetStr(p, "path"), GetStr(p, "mode") == "sync"); break;
                    case "renameSource":   bq_RenameSource(GetStr(p, "path"), GetStr(p, "name")); break;
                    // ═══ ترحيل السحب الحر ═══
                    case "migrateCheck":   await bq_MigrateCheck(GetStr(p, "path"), p.TryGetProperty("renameTo", out var rt) ? rt.GetString() : null); break;
                    case "migrateStart":   await bq_MigrateStart(GetStr(p, "path"), p.TryGetProperty("renameTo", out var rt2) ? rt2.GetString() : null); break;
                    case "migrateCancel":  bq_MigrateCancel(GetStr(p, "path")); break;
                    case "renumberSource": bq_RenumberSource(GetStr(p, "path")); break;
                    case "sigRefresh":     bq_SigRefresh(); break;
                    case "sigShow":        bq_SigShow(GetStr(p, "path"), GetStr(p, "name")); break;
                    case "sigApply":       bq_SigApply(GetStr(p, "path"), GetStr(p, "name")); break;
                    case "sigTrim":        bq_SigTrim(GetStr(p, "path"), GetStr(p, "name")); break;
                    case "getDuplicates":  bq_GetDuplicates(); break;

                    // ── التحويل ──
                    case "convert":        bq_Convert(p); break;

                    // ── التذكيرات ──
                    case "deleteReminder":
                        {
                            // The id is read as a 64-bit integer and narrowed to int to match
                            // Reminder.Id. A missing id throws and is logged by the outer catch.
                            int remId = (int)p.GetProperty("id").GetInt64();
                            _reminders.RemoveAll(r => r.Id == remId);
                            SaveReminders();
                            WebUpdateReminders();
                            WebToast(_uiLang == "ar" ? "تم حذف التذكير" : "Reminder deleted", "success");
                            break;
                        }

                    // ── الإعدادات المتقدمة ──
                    case "openFolder":
                        {
                            var folder = GetStr(p, "folder");
                            if (folder == "data")    { if (Directory.Exists(DataPath)) Process.Start("explorer.exe", DataPath); }
                            else if (folder == "backup") { if (Directory.Exists(DefaultBackupPath)) Process.Start("explorer.exe", DefaultBackupPath); }
                            else if (folder == "apk")   { if (Directory.Exists(ApkPath)) Process.Start("explorer.exe", ApkPath); }
                            break;
                        }
                    case "resetApp":
                        {
                            bool ar = _uiLang == "ar";
                            var r = MessageBox.Show(
                                ar ? "سيعيد التطبيق إلى حالته الأصلية ويحذف الملفات المؤقتة.\nلن تُحذف النسخ الاحتياطية. هل تريد المتابعة؟"
                                   : "This will factory-reset the app and delete temp files.\nBackups will NOT be deleted. Continue?",
                                ar ? "إعادة ضبط" : "Reset",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                            // The app exits only after ResetApp returns, and only after the user
                            // confirms.
                            if (r == DialogResult.Yes) { ResetApp(); Application.Exit(); }
                            break;
                        }

                    // ── تصدير التقرير ──
                    case "exportReport":
                        {
                            bool ar = _uiLang == "ar";
                            string content = p.TryGetProperty("content", out var co) ? co.GetString() ?? "" : "";
                            // Empty or whitespace content ends the command without showing a
                            // dialog.
                            if (string.IsNullOrWhiteSpace(content)) break;
                            // Any format other than "html", including a missing one, is saved as
                            // .txt.
                            string format = p.TryGetProperty("format", out var fmt) ? fmt.GetString() ?? "txt" : "txt";
                            string ext = format == "html" ? "html" : "txt";
                            string filter = format == "html" ? "HTML|*.html" : "Text|*.txt";
                            var dlg = new SaveFileDialog
                            {
                                Filter = filter,
                                FileName = $"DrivSync_Report_{DateTime.Now:yyyyMMdd_HHmm}.{ext}",
                                Title = ar ? "حفظ تقرير التشغيل" : "Save Operation Report"
                            };
                            if (dlg.ShowDialog() != DialogResult.OK) break;
                            try
                            {
                                // The BOM lets editors that check for it detect UTF-8, so Arabic
                                // text opens correctly.
                                File.WriteAllText(dlg.FileName, content, new UTF8Encoding(true));
                                WebToast(ar ? "✅ تم تصدير التقرير بنجاح" : "✅ Report exported successfully", "success");
                                // UseShellExecute is required on .NET to open a file with its
                                // associated program.
                                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
                            }
                            catch (Exception ex) { WebToast((ar ? "فشل التصدير: " : "Export failed: ") + ex.Message, "error"); }
                            break;
                        }

                    // ── أحداث واجهة عامة ──
                    case "webReady":
                        // Set before pushing state, because InvokeJs drops everything while this
                        // flag is false.
                        _webReady = true;
                        await PushFullStateToWeb();
                        break;
                    case "__jslog":
                        try
                        {
                            var payload = root.TryGetProperty("payload", out var plg) ? plg : default;
                            string level = GetStr(payload, "level", "error");
                            string msg = GetStr(payload, "msg", "");
                            AppendLog("JS: " + msg, level == "warning" ? "WARNING" : "ERROR");
                        }
                        catch { }
                        break;
                    case "householdReport":
                        {
                            string scope = GetStr(p, "scope", "all");
                            string bc = _householdBottomChecked ? "1" : "0";
                            // The account scope carries the checkbox state as a suffix. With the
                            // box checked it becomes "account1". Any other scope is sent as "all".
                            _ = MaybeSendHouseholdReport(true, scope == "account" ? "account" + bc : "all");
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                AppendLog($"WebMessage error: {ex.Message}", "ERROR");
            }
        }
    }
}

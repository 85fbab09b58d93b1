/*
 * Plans and carries out pruning of old backup copies kept on Google Drive and tracked in the
 * SQLite table BackupVersions. EvaluateAsync reads the active rows, groups them by LogicalPath and
 * builds a RetentionPlan without touching Drive or the database. ApplyAsync then moves each
 * planned file into a quarantine folder, or deletes it, and records the new status and an audit
 * row. PurgeQuarantineAsync later deletes files whose quarantine expiry has passed, and
 * RestoreAsync moves one back to its recorded parents. Each data method opens its own connection
 * to BackupManager.DatabasePath, and each operation asks the provider for a DriveService when it
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Drive.v3;
using Microsoft.Data.Sqlite;

namespace BACKUP
{
    /// <summary>
    /// RetentionService — تنظيف آمن لنسخ Drive (أنواع مختلفة).
    /// تعتمد العمود Status الجديد في BackupVersions:
    ///   active         — نسخة حالية
    ///   quarantined    — بانتظار الحذف الفعلي (محمية)
    ///   deleted        — تم الحذف نهائياً من Drive
    /// قواعد صارمة:
    ///   * لا حذف بدون enabled=true
    ///   * لا نمسّ نسخة بدون "بديل آمن" بعدها
    ///   * الحجر بدل الحذف المباشر من المجلد الأصلي
    ///   * التنظيف الفعلي يحدث بعد QuarantineGraceHours
    /// </summary>
    public class RetentionService
    {
        private readonly BackupManager _backupManager;
        /// <summary>
        /// Called once per operation rather than cached, and may return null; callers treat null as
        /// "not connected".
        /// </summary>
        private readonly Func<DriveService> _driveProvider;
        private readonly Func<string, Task> _log;

        /// <summary>
        /// Name of the Drive folder that quarantined files are moved into, looked up or created
        /// under the backup root folder.
        /// </summary>
        private const string QuarantineFolderName = "_DrivSync_PendingDelete";

        public RetentionService(BackupManager backupManager, Func<DriveService> driveProvider, Func<string, Task> log)
        {
            _backupManager = backupManager;
            _driveProvider = driveProvider;
            // A null logger becomes a no-op, so every later await _log call is valid.
            _log = log ?? (_ => Task.CompletedTask);
        }

        // ===================================================================
        // 1) تقييم الخطة
        // ===================================================================
        public async Task<RetentionPlan> EvaluateAsync()
        {
            // Only builds a plan; nothing is changed on Drive or in the database. A missing or
            // disabled Retention config yields an empty plan.
            var plan = new RetentionPlan();
            var cfg = _backupManager.Config.Retention;
            if (cfg == null || !cfg.IsEnabled) return plan; // Off

            var criticalRoots = BuildCriticalRoots();
            var versions = await LoadActiveVersionsAsync();
            if (versions.Count == 0) return plan;

            // ToList materialises the groups before the plan is built up inside the loop.
            foreach (var group in versions.GroupBy(v => v.LogicalPath).ToList())
            {
                // Newest first, so Skip(ProtectedRecentVersions) below always leaves the newest N
                // copies out of the candidates.
                var ordered = group.OrderByDescending(v => v.UploadedAt).ToList();
                var totalActive = ordered.Count;

                // قاعدة RP-01: لا تلمس النسخة الأخيرة
                if (totalActive <= cfg.ProtectedRecentVersions) {
                    // With at most ProtectedRecentVersions active copies, every copy is protected,
                    // so the whole path is recorded as skipped.
                    plan.Skipped.Add($"{group.Key}: {totalActive} ≤ آخر {cfg.ProtectedRecentVersions} محصّنة");
                    continue;
                }
                // مسار حرج: لا تلمس أبداً إن طلب المستخدم
                if (criticalRoots.Any(r => group.Key.StartsWith(r, StringComparison.OrdinalIgnoreCase))) {
                    // Prefix match, ignoring case, against the lowercased roots from
                    // BuildCriticalRoots; a matching path gets no per-path deletions.
                    plan.Skipped.Add($"{group.Key}: مصدر حرج (Critical) — لا حذف تلقائي");
                    continue;
                }

                // قاعدة RP-01: استبقِ أحدث N
                var candidatesOld = ordered.Skip(cfg.ProtectedRecentVersions).OrderBy(v => v.UploadedAt).ToList();

                // Candidates are walked oldest first, so the oldest unprotected copies go first.
                // Example: 5 copies with ProtectedRecentVersions=2 gives the 3 oldest.
                foreach (var v in candidatesOld) {
                    var reasons = new List<string>();
                    var hasAge = cfg.MaxAgeDays.HasValue;
                    var hasCount = cfg.MaxVersionsPerFile.HasValue;
                    // قواعد تطابق الشروط في الإعدادات (AND تلقائي)
                    var ageMatched = hasAge && (DateTime.UtcNow - v.UploadedAt).TotalDays > cfg.MaxAgeDays!.Value;
                    // Uses totalActive, which drops by one for each item planned, so count-based
                    // removals stop once the path is down to MaxVersionsPerFile copies.
                    var countMatched = hasCount && totalActive > cfg.MaxVersionsPerFile!.Value;
                    // ElseIf لا AND: لو الشرطان يطبّقان لازم يطابقا الاثنين
                    if (hasAge && hasCount && !(ageMatched && countMatched)) continue;
                    // With both limits set, a candidate must match both; with one set, only that
                    // one counts. A failed candidate moves on to the next, newer one.
                    if (!hasAge && hasCount && !countMatched) continue;
                    if (hasAge && !hasCount && !ageMatched) continue;
                    // With neither limit set, no candidate can qualify, so the rest of the group
                    // is left alone.
                    if (!hasAge && !hasCount) break;

                    if (ageMatched) reasons.Add($"أقدم من {cfg.MaxAgeDays} يوم");
                    if (countMatched) reasons.Add($"عدد النسخ {totalActive} > {cfg.MaxVersionsPerFile}");

                    // Copies of this path that would still be active after this one is removed.
                    var remaining = totalActive - 1;
                    // Later candidates would leave even fewer copies, so the whole group stops
                    // here instead of moving to the next candidate.
                    if (remaining < cfg.MinSafeCopiesBeforeDelete) {
                        plan.Skipped.Add($"{v.LogicalPath}: تخطي — تبقى {remaining} < حد الأمان {cfg.MinSafeCopiesBeforeDelete}");
                        break;
                    }

                    plan.Items.Add(new PlanItem {
                        VersionId = v.Id, LogicalPath = v.LogicalPath, FileName = v.FileName,
                        DriveFileId = v.DriveFileId, FileSize = v.FileSize, UploadedAt = v.UploadedAt,
                        SourceName = v.SourceName,
                        Reasons = reasons, RemainingAfter = remaining
                    });
                    // Trace: 5 copies, protect 2, MaxVersionsPerFile=3, no age limit. The first
                    // candidate is planned at 5>3 and the count drops to 4; the second at 4>3
                    // drops it to 3; the third fails 3>3. So 2 items are planned, if
                    // MinSafeCopiesBeforeDelete ≤ 3.
                    totalActive--;
                }
            }

            // قاعدة السعة الكلية
            if (cfg.MaxTotalSizeMB is long maxMb && maxMb > 0) {
                // Size of every active copy not already planned by the per-path rules.
                var totalActiveBytes = versions.Where(v => plan.Items.All(p => p.VersionId != v.Id)).Sum(v => v.FileSize);
                // MB to bytes: for example, 100 becomes 104,857,600.
                var maxBytes = maxMb * 1024L * 1024L;
                if (totalActiveBytes > maxBytes) {
                    // Works across all paths, oldest first, leaving out copies already planned and
                    // copies under critical roots.
                    var extras = versions.Where(v => plan.Items.All(p => p.VersionId != v.Id))
                                         .Where(v => !criticalRoots.Any(r => v.LogicalPath.StartsWith(r, StringComparison.OrdinalIgnoreCase)))
                                         .OrderBy(v => v.UploadedAt)
                                         .ToList();
                    // Active copies left per path after the per-path rules, the starting count for
                    // the floor checks below.
                    var byLogical = versions.GroupBy(v => v.LogicalPath).ToDictionary(g => g.Key, g => g.Count() - plan.Items.Count(p => p.LogicalPath == g.Key));
                    foreach (var v in extras) {
                        // Stops as soon as the remaining size fits, so only as many old copies as
                        // needed are added.
                        if (totalActiveBytes <= maxBytes) break;
                        // A path missing from the map counts as 1 copy, which makes rem 0.
                        var rem = (byLogical.TryGetValue(v.LogicalPath, out int left) ? left : 1) - 1;
                        // Never takes a path below MinSafeCopiesBeforeDelete or
                        // ProtectedRecentVersions; such a copy is passed over and newer ones are
                        // still tried.
                        if (rem < cfg.MinSafeCopiesBeforeDelete || rem < cfg.ProtectedRecentVersions) continue;
                        plan.Items.Add(new PlanItem {
                            VersionId = v.Id, LogicalPath = v.LogicalPath, FileName = v.FileName,
                            DriveFileId = v.DriveFileId, FileSize = v.FileSize, UploadedAt = v.UploadedAt,
                            SourceName = v.SourceName,
                            Reasons = new List<string>{ $"تجاوز السعة {maxMb} MB" },
                            RemainingAfter = rem
                        });
                        // Keeps the per-path count current, so later copies of the same path see
                        // the lower figure.
                        byLogical[v.LogicalPath] = rem;
                        totalActiveBytes -= v.FileSize;
                    }
                }
            }
            return plan;
        }

        // ===================================================================
        // 2) تطبيق الخطة (موقّع بـ DryRun)
        // ===================================================================
        public async Task<int> ApplyAsync(RetentionPlan plan, bool bySchedule)
        {
            var cfg = _backupManager.Config.Retention;
            // Re-reads the config at apply time, so a plan built while retention was on does
            // nothing if it has since been turned off.
            if (cfg == null || !cfg.IsEnabled || plan.Items.Count == 0) return 0;

            var drive = _driveProvider();
            // Without a Drive connection, nothing is done and 0 is returned.
            if (drive == null) return 0;

            // Null when the backup folder is not found; the quarantine folder then goes under
            // Drive's "root".
            var rootBackupFolder = await TryGetRootBackupFolderId(drive);
            // Only looked up or created when quarantine is on; errors from this call are not
            // caught here and end ApplyAsync before any item is handled.
            var qFolderId = cfg.UseQuarantine ? await EnsureQuarantineFolder(drive, rootBackupFolder) : null;
            var dryRun = cfg.DryRun;
            var executed = 0;
            // Computed once, so every item quarantined in this run shares the same expiry.
            var quarantineExpiresFor = DateTime.UtcNow.AddHours(cfg.QuarantineGraceHours);

            foreach (var item in plan.Items) {
                try
                {
                    // Dry run logs and writes a "dryrun" audit row but skips executed++, so the
                    // return value is 0.
                    if (dryRun) {
                        await _log($"🧪 [DryRun] {(cfg.UseQuarantine ? "حجر" : "حذف")} {item.FileName} (سبب: {string.Join(",", item.Reasons)})");
                        await WriteAuditAsync("dryrun", item, string.Join(",", item.Reasons), bySchedule);
                        continue;
                    }
                    // نقل إلى الحجر أولاً
                    if (cfg.UseQuarantine && qFolderId != null) {
                        // Read first because RemoveParents needs the current parents; the same
                        // comma-separated list is stored as OriginalFolderId for RestoreAsync.
                        var oldParents = await GetParentsCsv(drive, item.DriveFileId);
                        // Empty metadata: only the parent lists change, which moves the file
                        // without copying it.
                        var upd = drive.Files.Update(new Google.Apis.Drive.v3.Data.File(), item.DriveFileId);
                        upd.AddParents = qFolderId;
                        upd.RemoveParents = oldParents;
                        upd.Fields = "id, parents";
                        await upd.ExecuteAsync();
                        // The row is updated only after Drive accepted the move; if the move
                        // throws, the row stays active.
                        await UpdateVersionStatusAsync(item.VersionId, "quarantined", oldParents, qFolderId, quarantineExpiresFor);
                        await WriteAuditAsync("quarantined", item, string.Join(",", item.Reasons), bySchedule);
                        await _log($"📂 نُقلت إلى الحجر: {item.FileName}");
                    } else {
                        // Used when quarantine is off, or no quarantine folder id came back: a
                        // permanent delete with no grace period.
                        await drive.Files.Delete(item.DriveFileId).ExecuteAsync();
                        await UpdateVersionStatusAsync(item.VersionId, "deleted", null, null, null, deletedNow: true);
                        await WriteAuditAsync("deleted", item, string.Join(",", item.Reasons), bySchedule);
                        await _log($"🗑️ حُذف: {item.FileName}");
                    }
                    // Counts only items whose Drive and database steps all finished; a failing
                    // item is logged by the catch below and the loop continues.
                    executed++;
                }
                catch (Exception ex) { await _log($"⚠️ Retention فشل {item.FileName}: {ex.Message}"); }
            }
            return executed;
        }

        // ===================================================================
        // 3) تنظيف الحجر المنتهي
        // ===================================================================
        public async Task<int> PurgeQuarantineAsync(bool bySchedule)
        {
            var drive = _driveProvider();
            if (drive == null) return 0;
            // Only rows whose quarantine expiry has passed are read; rows that are not yet due
            // stay quarantined.
            var q = await LoadExpiredQuarantineAsync();
            if (q.Count == 0) return 0;

            var executed = 0;
            foreach (var v in q) {
                try {
                    try {
                        // A file already gone from Drive (404) is handled as deleted, so the row
                        // can still leave quarantine.
                        await drive.Files.Delete(v.DriveFileId).ExecuteAsync();
                    } catch (Google.GoogleApiException g) when (g.HttpStatusCode == System.Net.HttpStatusCode.NotFound) {
                        // الملف اختفى بالفعل — نكمل
                    } catch (Exception ex) {
                        // On any other error the row stays quarantined, so the next purge tries it
                        // again.
                        await _log($"⚠️ Purge skip {v.FileName}: {ex.Message}");
                        continue;
                    }
                    // Reached after a successful delete or a 404.
                    await UpdateVersionStatusAsync(v.Id, "deleted", null, null, null, deletedNow: true);
                    // Built from the row; RemainingAfter is left at its default 0 in the audit
                    // row.
                    await WriteAuditAsync("purge", new PlanItem { VersionId = v.Id, LogicalPath = v.LogicalPath, FileName = v.FileName, DriveFileId= v.DriveFileId, FileSize=v.FileSize }, "انتهت نافذة الحجر", bySchedule);
                    await _log($"🧹 Purge: {v.FileName}");
                    executed++;
                }
                catch (Exception ex) { await _log($"⚠️ Purge فشل {v.FileName}: {ex.Message}"); }
            }
            return executed;
        }

        // ===================================================================
        // 4) استرجاع من الحجر
        // ===================================================================
        public async Task RestoreAsync(long versionId)
        {
            // Unlike the other operations, restore throws instead of returning quietly when
            // something is missing.
            var drive = _driveProvider() ?? throw new InvalidOperationException("Drive غير متّصل");
            var v = await LoadVersionAsync(versionId) ?? throw new InvalidOperationException("النسخة غير موجودة");
            // Only quarantined rows can be restored; active or deleted ones are rejected.
            if (v.Status != "quarantined") throw new InvalidOperationException("النسخة ليست في الحجر");
            var oldParents = await GetParentsCsv(drive, v.DriveFileId);
            var upd = drive.Files.Update(new Google.Apis.Drive.v3.Data.File(), v.DriveFileId);
            // OriginalFolderId holds the comma-separated parent list saved at quarantine time, so
            // every former parent is added back.
            upd.AddParents = v.OriginalFolderId;
            upd.RemoveParents = oldParents;
            upd.Fields = "id, parents";
            await upd.ExecuteAsync();
            // Drive is moved first; the row returns to active only after the move succeeds.
            await UpdateVersionStatusAsync(versionId, "active", v.OriginalFolderId, null, null);
            await WriteAuditAsync("restore", new PlanItem { VersionId = versionId, LogicalPath = v.LogicalPath, FileName = v.FileName, DriveFileId= v.DriveFileId, FileSize=v.FileSize }, "استعاده يدوية", false);
        }

        // ===================================================================
        // DATA LAYER
        // ===================================================================
        private async Task<List<VersionRow>> LoadActiveVersionsAsync()
        {
            var list = new List<VersionRow>();
            // Each data method opens its own connection and disposes it on return.
            using var conn = new SqliteConnection($"Filename={_backupManager.DatabasePath}");
            await conn.OpenAsync();
            using var cmd = new SqliteCommand(@"SELECT Id, LogicalPath, DriveFileId, FileName, FileSize,
                UploadedAt, SourceName, Status, OriginalFolderId FROM BackupVersions
                WHERE Status='active' ORDER BY LogicalPath, UploadedAt", conn);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) {
                // A stored time with an offset parses to local time and goes back to UTC; one
                // without is read as local. A missing time becomes DateTime.MinValue, which makes
                // the row look very old to the age rule.
                list.Add(new VersionRow {
                    Id = r.GetInt64(0), LogicalPath = r.IsDBNull(1) ? "" : r.GetString(1),
                    DriveFileId = r.IsDBNull(2) ? "" : r.GetString(2), FileName = r.IsDBNull(3) ? "" : r.GetString(3),
                    FileSize = r.IsDBNull(4) ? 0L : r.GetInt64(4),
                    UploadedAt = r.IsDBNull(5) ? DateTime.MinValue : DateTime.Parse(r.GetString(5)).ToUniversalTime(),
                    SourceName = r.IsDBNull(6) ? "" : r.GetString(6),
                    Status = r.IsDBNull(7) ? "" : r.GetString(7),
                    OriginalFolderId = r.IsDBNull(8) ? null : r.GetString(8)
                });
            }
            return list;
        }

        /// <summary>
        /// Returns null when no row has this Id; RestoreAsync turns that into an exception.
        /// </summary>
        private async Task<VersionRow?> LoadVersionAsync(long id)
        {
            using var conn = new SqliteConnection($"Filename={_backupManager.DatabasePath}");
            await conn.OpenAsync();
            using var cmd = new SqliteCommand(@"SELECT Id, LogicalPath, DriveFileId, FileName, FileSize,
                UploadedAt, SourceName, Status, OriginalFolderId FROM BackupVersions WHERE Id=@I", conn);
            cmd.Parameters.AddWithValue("@I", id);
            using var r = await cmd.ExecuteReaderAsync();
            // No matching row means null rather than an exception.
            if (!await r.ReadAsync()) return null;
            return new VersionRow {
                Id = r.GetInt64(0), LogicalPath = r.IsDBNull(1) ? "" : r.GetString(1),
                DriveFileId = r.IsDBNull(2) ? "" : r.GetString(2), FileName = r.IsDBNull(3) ? "" : r.GetString(3),
                FileSize = r.IsDBNull(4) ? 0L : r.GetInt64(4),
                UploadedAt = r.IsDBNull(5) ? DateTime.MinValue : DateTime.Parse(r.GetString(5)).ToUniversalTime(),
                SourceName = r.IsDBNull(6) ? "" : r.GetString(6),
                Status = r.IsDBNull(7) ? "" : r.GetString(7),
                OriginalFolderId = r.IsDBNull(8) ? null : r.GetString(8)
            };
        }

        private async Task<List<VersionRow>> LoadExpiredQuarantineAsync()
        {
            var list = new List<VersionRow>();
            using var conn = new SqliteConnection($"Filename={_backupManager.DatabasePath}");
            await conn.OpenAsync();
            using var cmd = new SqliteCommand(@"SELECT Id, LogicalPath, DriveFileId, FileName, FileSize,
                UploadedAt, SourceName, Status, OriginalFolderId FROM BackupVersions
                WHERE Status='quarantined' AND QuarantineExpiresAt <= @N", conn);
            // Compared as text; expiries written by this class are UTC "o" strings of the same
            // shape, so text order matches time order.
            cmd.Parameters.AddWithValue("@N", DateTime.UtcNow.ToString("o"));
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) {
                // Only the fields the purge needs are filled; UploadedAt, SourceName, Status and
                // OriginalFolderId keep their defaults.
                list.Add(new VersionRow {
                    Id = r.GetInt64(0), LogicalPath = r.IsDBNull(1) ? "" : r.GetString(1),
                    DriveFileId = r.IsDBNull(2) ? "" : r.GetString(2), FileName = r.IsDBNull(3) ? "" : r.GetString(3),
                    FileSize = r.IsDBNull(4) ? 0L : r.GetInt64(4)
                });
            }
            return list;
        }

        /// <summary>
        /// Any status other than "quarantined" or "deleted" takes the restore branch, which writes
        /// "active".
        /// </summary>
        private async Task UpdateVersionStatusAsync(long id, string status, string? originalFolderId, string? quarantineFolderId, DateTime? expires, bool deletedNow = false)
        {
            using var conn = new SqliteConnection($"Filename={_backupManager.DatabasePath}");
            await conn.OpenAsync();
            string sql;
            // Quarantine keeps the former parents and writes the quarantine folder into
            // DriveFolderId; restore copies the former parents back into DriveFolderId and clears
            // the quarantine times.
            if (status == "quarantined")
                sql = @"UPDATE BackupVersions SET Status='quarantined',
                        OriginalFolderId=@OFI, DriveFolderId=@QFI,
                        QuarantinedAt=@QA, QuarantineExpiresAt=@QE WHERE Id=@I";
            else if (status == "deleted")
                sql = @"UPDATE BackupVersions SET Status='deleted',
                        DeletedAt=@DA WHERE Id=@I";
            else // active (استرجاع)
                sql = @"UPDATE BackupVersions SET Status='active',
                        DriveFolderId=@OFI, QuarantinedAt=NULL,
                        QuarantineExpiresAt=NULL WHERE Id=@I";
            using var cmd = new SqliteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@I", id);
            if (status == "quarantined") {
                cmd.Parameters.AddWithValue("@OFI", (object?)originalFolderId ?? System.DBNull.Value);
                cmd.Parameters.AddWithValue("@QFI",        (object?)quarantineFolderId ?? System.DBNull.Value);
                cmd.Parameters.AddWithValue("@QA", DateTime.UtcNow.ToString("o"));
                // With no expiry passed in, quarantine lasts 7 days from now.
                cmd.Parameters.AddWithValue("@QE", (expires ?? DateTime.UtcNow.AddDays(7)).ToString("o"));
            } else if (status == "deleted") {
                cmd.Parameters.AddWithValue("@DA", DateTime.UtcNow.ToString("o"));
            } else {
                cmd.Parameters.AddWithValue("@OFI", (object?)originalFolderId ?? System.DBNull.Value);
            }
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Appends one row to RetentionAuditLog per action (dryrun, quarantined, deleted, purge,
        /// restore).
        /// </summary>
        private async Task WriteAuditAsync(string action, PlanItem item, string reason, bool bySchedule)
        {
            using var conn = new SqliteConnection($"Filename={_backupManager.DatabasePath}");
            await conn.OpenAsync();
            using var cmd = new SqliteCommand(@"INSERT INTO RetentionAuditLog
                (ActionAt, Action, VersionId, LogicalPath, DriveFileId, Reason, RemainingActiveCopies, BySchedule)
                VALUES (@AT, @AC, @VI, @LP, @FID, @RS, @RC, @BS)", conn);
            cmd.Parameters.AddWithValue("@AT", DateTime.UtcNow.ToString("o"));
            cmd.Parameters.AddWithValue("@AC", action);
            cmd.Parameters.AddWithValue("@VI", item.VersionId);
            cmd.Parameters.AddWithValue("@LP", item.LogicalPath ?? "");
            cmd.Parameters.AddWithValue("@FID", item.DriveFileId ?? "");
            cmd.Parameters.AddWithValue("@RS", reason ?? "");
            // Copies of the path left after the action, as worked out by EvaluateAsync; 0 for
            // purge and restore.
            cmd.Parameters.AddWithValue("@RC", item.RemainingAfter);
            cmd.Parameters.AddWithValue("@BS", bySchedule ? 1 : 0);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Paths of sources marked IsCritical, used to keep EvaluateAsync away from them.
        /// </summary>
        private List<string> BuildCriticalRoots()
        {
            var sources = _backupManager.Config?.Sources;
            if (sources == null) return new List<string>();
            // Lowercased with trailing slashes and backslashes trimmed, so "C:\Data\" and
            // "c:\data" give the same root.
            return sources.Where(s => s.IsCritical && !string.IsNullOrWhiteSpace(s.Path))
                          .Select(s => (s.Path ?? "").ToLowerInvariant().TrimEnd('\\','/'))
                          .ToList();
        }

        /// <summary>
        /// Reuses the first matching non-trashed folder under the parent, or creates one; "root" is
        /// Drive's alias for the top of My Drive.
        /// </summary>
        private async Task<string> EnsureQuarantineFolder(DriveService drive, string? rootBackupFolder)
        {
            var parent = rootBackupFolder ?? "root";
            var q = drive.Files.List();
            q.Q = $"name='{QuarantineFolderName}' and '{parent}' in parents and mimeType='application/vnd.google-apps.folder' and trashed=false";
            q.Fields = "files(id,name)";
            var r = await q.ExecuteAsync();
            if (r.Files.Count > 0) return r.Files[0].Id;
            var meta = new Google.Apis.Drive.v3.Data.File { Name = QuarantineFolderName, Parents = new List<string>{ parent }, MimeType = "application/vnd.google-apps.folder" };
            var created = await drive.Files.Create(meta).ExecuteAsync();
            return created.Id;
        }

        /// <summary>
        /// Returns the id of the first non-trashed folder with the configured name, or null.
        /// </summary>
        private async Task<string?> TryGetRootBackupFolderId(DriveService drive)
        {
            // فحص سريع: لو فيه مجلد باسم "DriveBackupSystem_Backups" في Drive
            var name = _backupManager.Config?.GoogleDrive?.BackupFolderName ?? "DriveBackupSystem_Backups";
            try {
                var q = drive.Files.List();
                // Escapes backslashes and single quotes so the name stays inside the quoted Drive
                // query value.
                var safeName = name.Replace("\\", "\\\\").Replace("'", "\\'");
                // No parent restriction: a folder with this name anywhere in the Drive matches.
                q.Q = $"name='{safeName}' and mimeType='application/vnd.google-apps.folder' and trashed=false";
                q.Fields = "files(id)";
                var r = await q.ExecuteAsync();
                return r.Files.Count > 0 ? r.Files[0].Id : null;
            } catch { return null; }
        }

        /// <summary>
        /// Returns the current parent ids joined with commas, or an empty string when the file has
        /// none.
        /// </summary>
        private async Task<string> GetParentsCsv(DriveService drive, string fileId)
        {
            var g = drive.Files.Get(fileId);
            g.Fields = "parents";
            var f = await g.ExecuteAsync();
            return f.Parents != null ? string.Join(",", f.Parents) : "";
        }

        // ===================================================================
        // تقارير/قوائم للعرض
        // ===================================================================
        public async Task<List<QuarantineItem>> ListQuarantineAsync()
        {
            // For display: times are converted to local time, newest quarantine first.
            var list = new List<QuarantineItem>();
            using var conn = new SqliteConnection($"Filename={_backupManager.DatabasePath}");
            await conn.OpenAsync();
            using var cmd = new SqliteCommand(@"SELECT Id, LogicalPath, FileName, DriveFileId, FileSize,
                QuarantinedAt, QuarantineExpiresAt FROM BackupVersions
                WHERE Status='quarantined' ORDER BY QuarantinedAt DESC", conn);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) {
                // A missing expiry shows as DateTime.MaxValue, meaning no known expiry.
                list.Add(new QuarantineItem {
                    VersionId = r.GetInt64(0), LogicalPath = r.IsDBNull(1) ? "" : r.GetString(1),
                    FileName = r.IsDBNull(2) ? "" : r.GetString(2),
                    DriveFileId = r.IsDBNull(3) ? "" : r.GetString(3),
                    FileSize = r.IsDBNull(4) ? 0L : r.GetInt64(4),
                    QuarantinedAt = r.IsDBNull(5) ? DateTime.MinValue : DateTime.Parse(r.GetString(5)).ToLocalTime(),
                    QuarantineExpiresAt = r.IsDBNull(6) ? DateTime.MaxValue : DateTime.Parse(r.GetString(6)).ToLocalTime()
                });
            }
            return list;
        }

        /// <summary>
        /// Latest audit rows first, up to limit rows.
        /// </summary>
        public async Task<List<AuditEntry>> ListAuditAsync(int limit = 100)
        {
            var list = new List<AuditEntry>();
            using var conn = new SqliteConnection($"Filename={_backupManager.DatabasePath}");
            await conn.OpenAsync();
            using var cmd = new SqliteCommand(@"SELECT ActionAt, Action, LogicalPath, DriveFileId,
                Reason, RemainingActiveCopies, BySchedule FROM RetentionAuditLog
                ORDER BY ActionAt DESC LIMIT @L", conn);
            cmd.Parameters.AddWithValue("@L", limit);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) {
                // ActionAt is read without a null check; every row written by WriteAuditAsync sets
                // it.
                list.Add(new AuditEntry {
                    ActionAt = DateTime.Parse(r.GetString(0)).ToLocalTime(),
                    Action = r.IsDBNull(1) ? "" : r.GetString(1),
                    LogicalPath = r.IsDBNull(2) ? "" : r.GetString(2),
                    DriveFileId = r.IsDBNull(3) ? "" : r.GetString(3),
                    Reason = r.IsDBNull(4) ? "" : r.GetString(4),
                    RemainingActiveCopies = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                    BySchedule = !r.IsDBNull(6) && r.GetInt32(6) == 1
                });
            }
            return list;
        }

        // ===================================================================
        // نماذج البيانات
        // ===================================================================
        public class PlanItem
        {
            public long VersionId { get; set; }
            public string LogicalPath { get; set; } = "";
            public string FileName { get; set; } = "";
            public string DriveFileId { get; set; } = "";
            public long FileSize { get; set; }
            public DateTime UploadedAt { get; set; }
            public string SourceName { get; set; } = "";
            public List<string> Reasons { get; set; } = new();
            /// <summary>
            /// Active copies of LogicalPath left once this item and the earlier planned items of
            /// that path are removed.
            /// </summary>
            public int RemainingAfter { get; set; }
        }

        public class RetentionPlan
        {
            /// <summary>
            /// Set in UTC when the plan object is created.
            /// </summary>
            public DateTime EvaluatedAt { get; set; } = DateTime.UtcNow;
            public List<PlanItem> Items { get; set; } = new();
            public List<string> Skipped { get; set; } = new();
            /// <summary>
            /// Recomputed on every read from the current Items.
            /// </summary>
            public long TotalBytesFreed => Items.Sum(i => i.FileSize);
        }

        public class QuarantineItem
        {
            public long VersionId { get; set; }
            public string LogicalPath { get; set; } = "";
            public string FileName { get; set; } = "";
            public string DriveFileId { get; set; } = "";
            public long FileSize { get; set; }
            public DateTime QuarantinedAt { get; set; }
            /// <summary>
            /// Local time as filled by ListQuarantineAsync; MaxValue when the row has no expiry.
            /// </summary>
            public DateTime QuarantineExpiresAt { get; set; }
        }

        public class AuditEntry
        {
            public DateTime ActionAt { get; set; }
            public string Action { get; set; } = "";
            public string LogicalPath { get; set; } = "";
            public string DriveFileId { get; set; } = "";
            public string Reason { get; set; } = "";
            public int RemainingActiveCopies { get; set; }
            public bool BySchedule { get; set; }
        }

        /// <summary>
        /// One BackupVersions row as read by the data methods; fields a query does not select keep
        /// their defaults.
        /// </summary>
        private class VersionRow
        {
            public long Id { get; set; }
            public string LogicalPath { get; set; } = "";
            public string DriveFileId { get; set; } = "";
            public string FileName { get; set; } = "";
            public long FileSize { get; set; }
            public DateTime UploadedAt { get; set; }
            public string SourceName { get; set; } = "";
            public string Status { get; set; } = "";
            /// <summary>
            /// Comma-separated Drive parent ids saved at quarantine time; null when unset.
            /// </summary>
            public string? OriginalFolderId { get; set; }
        }
    }
}

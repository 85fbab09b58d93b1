/*
 * Stores backup files in a Backblaze B2 bucket through the S3-compatible client of the AWS SDK.
 * The constructor normalizes the settings and builds one client. If a required setting is blank or
 * the client cannot be built, the client stays null and the reason is kept for TestConnectionAsync
 * and UploadAsync to report. EnsureTargetAsync turns a file's location into a slash-joined key
 * prefix, which callers pass back as targetHandle to UploadAsync or UpdateAsync. The object key is
 * that prefix plus the remote name. Nothing changes after construction, so calls need no
 * particular order.
 */
using System.IO;

namespace BACKUP
{
    /// <summary>
    /// الباك أب على Backblaze B2 عبر واجهة S3 المتوافقة.
    /// المسار داخل B2:  <Prefix?>/<Archive Root>/<Source>/<path-under-source>/<file>
    ///   - "Archive Root" = الفولدر المشترك (Backup_...).
    ///   - "Source"       = اسم المصدر (مثلاً MainDB.db).
    /// </summary>
    public class BackblazeB2StorageProvider : IStorageProvider
    {
        /// <summary>
        /// Null whenever construction stopped early or failed; IsConnected and every remote call
        /// depend on this.
        /// </summary>
        private readonly Amazon.S3.AmazonS3Client? _s3;
        private readonly string _bucket;
        private readonly string _prefix;
        /// <summary>
        /// Empty once the client is built; otherwise this is the text returned by
        /// TestConnectionAsync and thrown by UploadAsync.
        /// </summary>
        private readonly string _configError;

        public string Name => "Backblaze B2";
        public bool IsConnected => _s3 != null;

        public BackblazeB2StorageProvider(BackblazeB2Config cfg)
        {
            _bucket = (cfg.BucketName ?? "").Trim();
            // Backslashes become slashes and outer slashes are dropped so the prefix joins
            // cleanly, e.g. " /a\b/ " becomes "a/b".
            _prefix = (cfg.Prefix ?? "").Trim().Replace('\\', '/').Trim('/');
            string ep = NormalizeEndpoint(cfg.Endpoint);
            string kid = (cfg.KeyId ?? "").Trim();
            string key = (cfg.AppKey ?? "").Trim();

            // All four values are required; a blank one leaves _s3 null and returns without
            // throwing.
            if (ep.Length == 0 || _bucket.Length == 0 || kid.Length == 0 || key.Length == 0)
            {
                _configError = "إعدادات Backblaze B2 غير مكتملة (المنطقة/الدلو/المفاتيح).";
                return;
            }
            try
            {
                var s3cfg = new Amazon.S3.AmazonS3Config
                {
                    ServiceURL = ep,
                    ForcePathStyle = true,                       // B2 يتطلب نمط المسار
                    AuthenticationRegion = ParseRegion(ep),      // us-east-005 ...
                    Timeout = TimeSpan.FromMinutes(15),
                    MaxErrorRetry = 2,
                };
                _s3 = new Amazon.S3.AmazonS3Client(kid, key, s3cfg);
                _configError = "";
            }
            catch (Exception ex)
            {
                // Errors while building the client are kept as the config error instead of
                // propagating, so the provider object still exists and reports the reason later.
                _configError = ex.Message;
            }
        }

        /// <summary>
        /// There is nothing to prepare per job for this provider; the member exists for
        /// IStorageProvider.
        /// </summary>
        public void BeginJob() { }

        public async Task<(bool ok, string message)> TestConnectionAsync(CancellationToken token = default)
        {
            if (_s3 == null) return (false, _configError);
            try
            {
                // Listing at most one key checks the endpoint, the credentials and bucket access
                // in one cheap call; the result itself is discarded.
                var req = new Amazon.S3.Model.ListObjectsV2Request
                {
                    BucketName = _bucket,
                    MaxKeys = 1
                };
                await _s3.ListObjectsV2Async(req, token);
                return (true, "تم الاتصال بـ Backblaze B2 بنجاح");
            }
            catch (Amazon.S3.AmazonS3Exception ex)
            {
                return (false, $"فشل ({ex.ErrorCode}): {ex.Message}");
            }
            catch (Exception ex)
            {
                return (false, "فشل: " + ex.Message);
            }
        }

        /// <summary>
        /// هنا "targetHandle" = بادئة المفتاح (Prefix status string).
        /// </summary>
        public Task<string> EnsureTargetAsync(string rootFolderName, string sourceFolderName,
                                              string sourceRootPath, string filePath, CancellationToken token)
        {
            // The directory of filePath is taken relative to sourceRootPath by a case-insensitive
            // prefix match; outside that root, rel stays empty and the file goes directly under
            // the source folder. Example: root C:\Data, file C:\Data\sub\a.db, prefix backups,
            // root folder Backup_X and source MainDB.db give backups/Backup_X/MainDB.db/sub.
            string rel = "";
            string dir = Path.GetDirectoryName(filePath) ?? "";
            if (!string.IsNullOrEmpty(sourceRootPath) &&
                dir.StartsWith(sourceRootPath, StringComparison.OrdinalIgnoreCase))
            {
                rel = dir.Substring(sourceRootPath.Length);
            }
            rel = rel.Replace('\\', '/').Trim('/');

            // Empty parts are skipped so no doubled slashes appear; when every part is empty the
            // handle is "".
            var parts = new List<string>();
            if (_prefix.Length > 0) parts.Add(_prefix);
            if (!string.IsNullOrEmpty(rootFolderName)) parts.Add(rootFolderName.Trim('/'));
            if (!string.IsNullOrEmpty(sourceFolderName)) parts.Add(sourceFolderName.Trim('/'));
            if (rel.Length > 0) parts.Add(rel);

            return Task.FromResult(string.Join("/", parts));
        }

        public async Task<UploadedFileInfo> UploadAsync(string localPath, string remoteName, string targetHandle,
                                                        CancellationToken token,
                                                        Action<long, long>? progress)
        {
            if (_s3 == null) throw new InvalidOperationException(_configError);
            // An empty handle puts the object at the bucket root under remoteName alone.
            string key = string.IsNullOrEmpty(targetHandle) ? remoteName : targetHandle + "/" + remoteName;

            var transfer = new Amazon.S3.Transfer.TransferUtility(_s3);
            var req = new Amazon.S3.Transfer.TransferUtilityUploadRequest
            {
                BucketName = _bucket,
                Key = key,
                FilePath = localPath,
                ContentType = "application/octet-stream"
            };
            if (progress != null)
            {
                req.UploadProgressEvent += (s, e) => progress(e.TransferredBytes, e.TotalBytes);
            }

            await transfer.UploadAsync(req, token);

            // Size is read from the local file after the upload; an unreadable file yields 0
            // rather than failing an upload that already succeeded.
            long size = 0;
            try { size = new FileInfo(localPath).Length; } catch { }

            string publicUrl = "";
            try
            {
                // Builds a signed GET link valid for seven days; any failure here leaves
                // DownloadUrl empty.
                var pre = new Amazon.S3.Model.GetPreSignedUrlRequest
                {
                    BucketName = _bucket,
                    Key = key,
                    Verb = Amazon.S3.HttpVerb.GET,
                    Expires = DateTime.UtcNow.AddDays(7)
                };
                publicUrl = _s3.GetPreSignedURL(pre);
            }
            catch { }

            return new UploadedFileInfo
            {
                FileId = key,
                FileName = remoteName,
                FileSize = size,
                FolderId = targetHandle,
                MimeType = "application/octet-stream",
                DownloadUrl = publicUrl
            };
        }

        /// <summary>
        /// existingId is not used: the key depends only on targetHandle and remoteName, so
        /// re-uploading with the same values replaces the stored object.
        /// </summary>
        public Task<UploadedFileInfo?> UpdateAsync(string existingId, string localPath,
                                                   string remoteName, string targetHandle,
                                                   CancellationToken token,
                                                   Action<long, long>? progress)
        {
            // B2 عبر S3: نستبدل المفتاح مباشرة
            return UploadAsync(localPath, remoteName, targetHandle, token, progress);
        }

        // ============================================================
        // أدوات عامة (مُتاحة لـ PhoneService)
        // ============================================================

        public static string NormalizeEndpoint(string ep)
        {
            ep = (ep ?? "").Trim();
            if (ep.Length == 0) return "";
            if (ep.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                ep = "https://" + ep.Substring("http://".Length);
            else if (!ep.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                ep = "https://" + ep;
            return ep.TrimEnd('/');
        }

        private static string ParseRegion(string endpoint)
        {
            try
            {
                // Returns the host label that follows an "s3" label, e.g.
                // s3.us-east-005.backblazeb2.com gives us-east-005; an "s3" in the last position
                // is never matched.
                var host = new Uri(endpoint).Host;
                var parts = host.Split('.');
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    if (parts[i].Equals("s3", StringComparison.OrdinalIgnoreCase))
                        return parts[i + 1];
                }
            }
            catch { }
            // Used when the endpoint does not parse as a URI or has no such label.
            return "us-east-005";
        }
    }
}

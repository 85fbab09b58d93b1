using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BACKUP
{
    /// <summary>
    /// Backup on Dropbox. The path is <RootPath>/<Archive Root>/<Source>/<path-under-source>/<file>;
    /// Dropbox makes the folders on upload, so the target handle is the folder path. Each call
    /// takes a valid access token from DropboxOAuthService, which refreshes it when needed.
    /// </summary>
    public class DropboxStorageProvider : IStorageProvider
    {
        private const string UploadEndpoint = "https://content.dropboxapi.com/2/files/upload";

        private readonly DropboxOAuthService _oauth;
        private readonly DropboxConfig _cfg;
        /// <summary>
        /// One client serves all instances. The 15-minute timeout must cover a whole file, since
        /// each file goes up in a single request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };

        public DropboxStorageProvider(DropboxOAuthService oauth, DropboxConfig cfg)
        {
            _oauth = oauth;
            _cfg = cfg;
        }

        public string Name => "Dropbox";
        public bool IsConnected => _oauth.IsConfigured && _oauth.HasTokens;

        /// <summary>
        /// There is nothing to prepare per job.
        /// </summary>
        public void BeginJob() { }

        public async Task<(bool ok, string message)> TestConnectionAsync(CancellationToken token = default)
        {
            string access = await _oauth.EnsureValidAccessTokenAsync();
            if (access == null) return (false, "Dropbox غير مربوط");
            string account = await _oauth.GetAccountNameAsync(access);
            return account == null ? (false, "تعذّر الوصول إلى حساب Dropbox") : (true, "تم الاتصال بـ Dropbox: " + account);
        }

        public Task<string> EnsureTargetAsync(string rootFolderName, string sourceFolderName, string sourceRootPath, string filePath, CancellationToken token)
        {
            var parts = new List<string> { _cfg.RootPath, rootFolderName, sourceFolderName };
            string dir = Path.GetDirectoryName(filePath) ?? "";
            // Worked case: root "/DrivSync", archive "A", source "Docs", source root "C:\Docs" and
            // file "C:\Docs\x\y\f.txt" give "/DrivSync/A/Docs/x/y". A file outside the source root
            // goes straight under the source folder.
            if (!string.IsNullOrEmpty(sourceRootPath) && dir.StartsWith(sourceRootPath, StringComparison.OrdinalIgnoreCase))
                parts.Add(dir.Substring(sourceRootPath.Length).Replace('\\', '/'));
            // Trimming slashes and dropping empty parts keeps "//" out of the path. If every part
            // is empty, the result is "/".
            var clean = parts.ConvertAll(p => (p ?? "").Trim('/')).FindAll(p => p.Length > 0);
            return Task.FromResult("/" + string.Join("/", clean));
        }

        /// <summary>
        /// In add mode Dropbox may rename the file on a conflict, so the stored name is taken from
        /// the response, not from remoteName.
        /// </summary>
        public Task<UploadedFileInfo> UploadAsync(string localPath, string remoteName, string targetHandle, CancellationToken token, Action<long, long> progress)
            => SendAsync(localPath, targetHandle.TrimEnd('/') + "/" + remoteName, "add", targetHandle, token, progress);

        public Task<UploadedFileInfo> UpdateAsync(string existingId, string localPath, string remoteName, string targetHandle, CancellationToken token, Action<long, long> progress)
            => SendAsync(localPath, targetHandle.TrimEnd('/') + "/" + remoteName, "overwrite", targetHandle, token, progress);

        private async Task<UploadedFileInfo> SendAsync(string localPath, string path, string mode, string folder, CancellationToken token, Action<long, long> progress)
        {
            string access = await _oauth.EnsureValidAccessTokenAsync() ?? throw new InvalidOperationException("Dropbox غير مربوط");
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using var stream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var req = new HttpRequestMessage(HttpMethod.Post, UploadEndpoint) { Content = new StreamContent(stream) };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
            // The argument header must be ASCII; the default encoder escapes every other character.
            req.Headers.Add("Dropbox-API-Arg", JsonSerializer.Serialize(new { path, mode, autorename = mode == "add", mute = true }));
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var resp = await Http.SendAsync(req, token);
            // The body is read before the status check so that a failure can carry it in the
            // exception.
            string body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) throw new IOException($"Dropbox ({(int)resp.StatusCode}): {body}");
            // Progress is reported once, as complete, after the server answers. There are no
            // partial updates.
            progress?.Invoke(stream.Length, stream.Length);

            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            // "id" is required, and GetProperty throws if it is missing. Name and size fall back
            // to local values.
            return new UploadedFileInfo
            {
                FileId = r.GetProperty("id").GetString(),
                FileName = r.TryGetProperty("name", out var n) ? n.GetString() : Path.GetFileName(path),
                FileSize = r.TryGetProperty("size", out var s) ? s.GetInt64() : stream.Length,
                FolderId = folder,
                MimeType = "application/octet-stream"
            };
        }
    }
}

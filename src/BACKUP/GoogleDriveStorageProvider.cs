using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Drive.v3;
using Google.Apis.Upload;
using DriveFile = Google.Apis.Drive.v3.Data.File;

namespace BACKUP
{
    /// <summary>
    /// Backup on Google Drive. The path inside Drive is
    /// <Archive Root>/<Source>/<path-under-source>/<file>, as folders under My Drive; the target
    /// handle is the id of the file's folder.
    /// </summary>
    public class GoogleDriveStorageProvider : IStorageProvider
    {
        private const string FolderMime = "application/vnd.google-apps.folder";
        private const string FileFields = "id, name, size, mimeType, md5Checksum, webContentLink, webViewLink";

        private readonly DriveService _drive;
        // parent id + "/" + folder name → folder id, for the current job.
        private readonly Dictionary<string, string> _folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public GoogleDriveStorageProvider(DriveService drive) { _drive = drive; }

        public string Name => "Google Drive";
        public bool IsConnected => _drive != null;

        public void BeginJob() => _folders.Clear();

        public async Task<(bool ok, string message)> TestConnectionAsync(CancellationToken token = default)
        {
            try
            {
                var req = _drive.About.Get();
                req.Fields = "user(displayName,emailAddress)";
                var about = await req.ExecuteAsync(token);
                return (true, "تم الاتصال بـ Google Drive: " + (about.User?.DisplayName ?? about.User?.EmailAddress));
            }
            catch (Exception ex) { return (false, "فشل: " + ex.Message); }
        }

        public async Task<string> EnsureTargetAsync(string rootFolderName, string sourceFolderName, string sourceRootPath, string filePath, CancellationToken token)
        {
            var names = new List<string> { rootFolderName, sourceFolderName };
            string dir = Path.GetDirectoryName(filePath) ?? "";
            if (!string.IsNullOrEmpty(sourceRootPath) && dir.StartsWith(sourceRootPath, StringComparison.OrdinalIgnoreCase))
                names.AddRange(dir.Substring(sourceRootPath.Length).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries));

            string parent = "root";
            foreach (string name in names)
                if (!string.IsNullOrWhiteSpace(name))
                    parent = await EnsureFolderAsync(parent, name.Trim(), token);
            return parent;
        }

        private async Task<string> EnsureFolderAsync(string parent, string name, CancellationToken token)
        {
            string key = parent + "/" + name;
            if (_folders.TryGetValue(key, out string id)) return id;

            var list = _drive.Files.List();
            list.Q = $"name='{name.Replace("\\", "\\\\").Replace("'", "\\'")}' and '{parent}' in parents and mimeType='{FolderMime}' and trashed=false";
            list.Fields = "files(id)";
            var found = await list.ExecuteAsync(token);
            if (found.Files.Count > 0)
                id = found.Files[0].Id;
            else
            {
                var create = _drive.Files.Create(new DriveFile { Name = name, MimeType = FolderMime, Parents = new List<string> { parent } });
                create.Fields = "id";
                id = (await create.ExecuteAsync(token)).Id;
            }
            _folders[key] = id;
            return id;
        }

        public async Task<UploadedFileInfo> UploadAsync(string localPath, string remoteName, string targetHandle, CancellationToken token, Action<long, long> progress)
        {
            using var stream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var req = _drive.Files.Create(new DriveFile { Name = remoteName, Parents = new List<string> { targetHandle } }, stream, "application/octet-stream");
            req.Fields = FileFields;
            return await SendAsync(req, stream.Length, targetHandle, token, progress);
        }

        public async Task<UploadedFileInfo> UpdateAsync(string existingId, string localPath, string remoteName, string targetHandle, CancellationToken token, Action<long, long> progress)
        {
            using var stream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var req = _drive.Files.Update(new DriveFile { Name = remoteName }, existingId, stream, "application/octet-stream");
            req.Fields = FileFields;
            return await SendAsync(req, stream.Length, targetHandle, token, progress);
        }

        private static async Task<UploadedFileInfo> SendAsync(ResumableUpload<DriveFile, DriveFile> req, long length, string folderId, CancellationToken token, Action<long, long> progress)
        {
            if (progress != null) req.ProgressChanged += p => progress(p.BytesSent, length);
            var result = await req.UploadAsync(token);
            if (result.Status != UploadStatus.Completed)
                throw result.Exception ?? new IOException("Drive upload did not complete");
            var f = req.ResponseBody;
            return new UploadedFileInfo
            {
                FileId = f.Id,
                FileName = f.Name,
                FileSize = f.Size ?? length,
                FolderId = folderId,
                MimeType = f.MimeType,
                DownloadUrl = f.WebContentLink ?? f.WebViewLink ?? "",
                Md5Checksum = f.Md5Checksum ?? ""
            };
        }
    }
}

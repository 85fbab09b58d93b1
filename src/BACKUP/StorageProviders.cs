using System;
using System.Threading;
using System.Threading.Tasks;

namespace BACKUP
{
    /// <summary>
    /// Explicit values keep stored numbers stable if members are added or reordered.
    /// </summary>
    public enum StorageProviderKind
    {
        GoogleDrive = 0,
        BackblazeB2 = 1,
        Dropbox = 2
    }

    // توحيد نتيجة الرفع/التحديث بغض النظر عن المزوّد
    public class UploadedFileInfo
    {
        public string FileId { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public string FolderId { get; set; } = string.Empty;
        public string MimeType { get; set; } = string.Empty;
        public string Md5Checksum { get; set; } = string.Empty;
    }

    // كل مزوّد تخزين (Drive, B2, Dropbox...) يجب أن ينفذ هذه الواجهة
    public interface IStorageProvider
    {
        /// <summary>
        /// Implementations receive progress as (bytes sent, total bytes) through the
        /// Action&lt;long, long&gt; callbacks below.
        /// </summary>
        string Name { get; }
        bool IsConnected { get; }

        // تهيئة قبل بدء مهمة النسخ (مثلاً مسح cache الهياكل)
        void BeginJob();

        // اختبار الاتصال — يُرجع (success, message)
        Task<(bool ok, string message)> TestConnectionAsync(CancellationToken token = default);

        // تأكد من وجود الهيكل (rootFolder / مجلد المصدر / تقسيم مسار) وأرجع المعرف الهدف للملف
        Task<string> EnsureTargetAsync(string rootFolderName, string sourceFolderName, string sourceRootPath, string filePath, CancellationToken token);

        // رفع ملف جديد
        Task<UploadedFileInfo> UploadAsync(string localPath, string remoteName, string targetHandle, CancellationToken token, Action<long, long> progress);

        // تحديث ملف موجود (استبدال محتواه)
        Task<UploadedFileInfo> UpdateAsync(string existingId, string localPath, string remoteName, string targetHandle, CancellationToken token, Action<long, long> progress);
    }
}

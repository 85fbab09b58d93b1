/*
 * Measures connection quality for backups in stages that all report through the log delegate.
 * First a ping, then a timed 10 MB write to a temp file, then an upload of that file to a Google
 * Drive folder, and then a download of it back. The upload reads the written file and the download
 * uses the Drive id the upload returns, so the order matters. Afterwards the Drive copy and the
 * local temp files are deleted, and the network and disk speeds are rated against fixed
 * thresholds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;

namespace BACKUP
{
    public class SpeedTestEngine
    {
        private readonly Func<string, Task> _addLog;

        public SpeedTestEngine(Func<string, Task> addLog)
        {
            _addLog = addLog;
        }

        public async Task RunSpeedTest(string googleFolderId)
        {
            await _addLog("🚀 --- بدء فحص السرعة المتقدم (ترحيل حقيقي) ---");
            
            // 1. Network Ping Test
            long pingMs = 0;
            try
            {
                using var ping = new Ping();
                // Waits up to 3000 ms for a reply. Only a Success status records the round-trip
                // time, and any other result is logged and the test carries on.
                var reply = await ping.SendPingAsync("8.8.8.8", 3000);
                if (reply.Status == IPStatus.Success)
                {
                    pingMs = reply.RoundtripTime;
                    await _addLog($"🌐 استجابة الشبكة (Ping): {pingMs} ms");
                }
                else
                {
                    await _addLog("⚠️ تعذر الوصول للخادم الافتراضي عبر الـ Ping.");
                }
            }
            catch (Exception ex)
            {
                await _addLog($"⚠️ خطأ في الـ Ping: {ex.Message}");
            }

            string tempFile = Path.Combine(Path.GetTempPath(), $"sync_speedtest_{Guid.NewGuid()}.tmp");
            string? driveFileId = null;
            double writeSpeed = 0;
            
            // 2. Write Speed Test (10 MB file)
            try
            {
                int sizeMb = 10;
                // One 1 MB random buffer is written ten times, so the file is 10 × 1,048,576 =
                // 10,485,760 bytes.
                byte[] data = new byte[1024 * 1024]; // 1MB buffer
                new Random().NextBytes(data);

                await _addLog($"💾 جاري إنشاء ملف اختبار ({sizeMb} MB) وحفظه...");
                // The stopwatch stops only after the using block disposes the stream, so the timed
                // span includes closing the file, not just the ten writes.
                var sw = Stopwatch.StartNew();
                using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
                {
                    for (int i = 0; i < sizeMb; i++)
                    {
                        await fs.WriteAsync(data, 0, data.Length);
                    }
                }
                sw.Stop();
                // Megabytes per second from the fixed size: ten writes taking 0.5 s give 10 / 0.5
                // = 20 MB/s.
                writeSpeed = sizeMb / sw.Elapsed.TotalSeconds;
                await _addLog($"📝 سرعة القرص (كتابة)  : {writeSpeed:F2} MB/s");
            }
            catch (Exception ex)
            {
                await _addLog($"⚠️ خطأ في اختبار سرعة الكتابة: {ex.Message}");
                if (File.Exists(tempFile)) File.Delete(tempFile);
                // Without a written file there is nothing to upload, so the test ends here after
                // removing any partial file.
                return;
            }

            try
            {
                // إعداد الاتصال بـ Google Drive
                string jsonPath = Path.Combine(AppContext.BaseDirectory, "service-account.json");
                // The credential file is looked for next to the application binaries. Without it
                // the network stages are skipped, and only the disk result has been logged.
                if (!File.Exists(jsonPath))
                {
                    await _addLog("⚠️ ملف حساب الخدمة (service-account.json) غير موجود.");
                    if (File.Exists(tempFile)) File.Delete(tempFile);
                    return;
                }

                var credential = GoogleCredential.FromFile(jsonPath).CreateScoped(DriveService.ScopeConstants.Drive);
                using var service = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "BACKUP_SPEED_TEST",
                });
                // An infinite timeout replaces HttpClient's default 100-second limit so a slow
                // transfer is not cut off, and ConnectionClose asks the server to close each
                // connection after its request.
                service.HttpClient.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                service.HttpClient.DefaultRequestHeaders.ConnectionClose = true;

                // The actual on-disk length, not the planned 10 MB, is used for both network speed
                // figures.
                long fileSizeBytes = new FileInfo(tempFile).Length;

                // 3. Upload Speed Test (Uploading 10 MB chunks to Drive)
                await _addLog($"📤 بدء رفع الملف إلى الخادم السحابي (Google Drive)...");
                var uploadSw = Stopwatch.StartNew();

                // The test file is created inside googleFolderId, which the service account must
                // be able to write to.
                var fileMetadata = new Google.Apis.Drive.v3.Data.File()
                {
                    Name = $"speedtest_{Guid.NewGuid()}.tmp",
                    Parents = new List<string> { googleFolderId }
                };

                using (var stream = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true))
                {
                    var request = service.Files.Create(fileMetadata, stream, "application/octet-stream");
                    request.Fields = "id";

                    // The progress callback settles this task on Completed or Failed. TrySet calls
                    // ignore any later report, and the lock serializes callbacks that may arrive
                    // on another thread.
                    var progressTcs = new TaskCompletionSource<bool>();
                    var progressLock = new object();

                    request.ProgressChanged += (progress) =>
                    {
                        if (progress.Status == Google.Apis.Upload.UploadStatus.Completed)
                        {
                            lock (progressLock)
                            {
                                progressTcs.TrySetResult(true);
                            }
                        }
                        else if (progress.Status == Google.Apis.Upload.UploadStatus.Failed)
                        {
                            lock (progressLock)
                            {
                                progressTcs.TrySetException(progress.Exception ?? new Exception("فشل الرفع"));
                            }
                        }
                    };

                    var uploadTask = request.UploadAsync();
                    // Resumes as soon as either the upload task ends or the progress callback
                    // reports an end state.
                    await Task.WhenAny(uploadTask, progressTcs.Task);

                    // A failure reported through the progress event is rethrown. Because
                    // Task.Exception is an AggregateException, the outer catch logs that wrapper's
                    // message.
                    if (uploadTask.Result.Status != Google.Apis.Upload.UploadStatus.Completed && progressTcs.Task.IsFaulted)
                    {
                        throw progressTcs.Task.Exception ?? new Exception("Upload failed");
                    }

                    await uploadTask;
                    // ResponseBody holds the created file's metadata, here only the requested id,
                    // which is kept for the download and delete steps.
                    driveFileId = request.ResponseBody.Id;
                }

                uploadSw.Stop();
                // Bytes are converted with 1,048,576: a 10,485,760-byte file uploaded in 4 s rates
                // 10 / 4 = 2.5 MB/s, and the time covers the whole request.
                double uploadSpeed = (fileSizeBytes / 1048576.0) / uploadSw.Elapsed.TotalSeconds;
                await _addLog($"📤 سرعة الشبكة (رفع)    : {uploadSpeed:F2} MB/s");
                await _addLog($"✅ تم الرفع في: {uploadSw.Elapsed.TotalSeconds:F2} ثانية");

                // 4. Download Speed Test (Downloading back from Drive)
                await _addLog($"📥 بدء تنزيل الملف للتأكد من السرعة...");
                var downloadSw = Stopwatch.StartNew();

                string downloadFile = Path.Combine(Path.GetTempPath(), $"sync_speedtest_download_{Guid.NewGuid()}.tmp");
                using (var fileStream = new FileStream(downloadFile, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
                {
                    // A failed download comes back as a status, and is thrown so no speed is rated.
                    var download = await service.Files.Get(driveFileId).DownloadAsync(fileStream);
                    if (download.Status == Google.Apis.Download.DownloadStatus.Failed) throw download.Exception;
                }

                downloadSw.Stop();
                double downloadSpeed = (fileSizeBytes / 1048576.0) / downloadSw.Elapsed.TotalSeconds;
                await _addLog($"📥 سرعة الشبكة (تنزيل) : {downloadSpeed:F2} MB/s");
                await _addLog($"✅ تم التنزيل في: {downloadSw.Elapsed.TotalSeconds:F2} ثانية");

                // Cleanup
                await _addLog("🧹 تنظيف السحابة والملفات المؤقتة...");
                try
                {
                    // A failed Drive delete is only logged; the local cleanup and the rating still
                    // run.
                    await service.Files.Delete(driveFileId).ExecuteAsync();
                    await _addLog("☁️ تم حذف ملف الاختبار من Google Drive.");
                }
                catch (Exception delEx)
                {
                    await _addLog($"⚠️ تعذر حذف الملف من Drive: {delEx.Message}");
                }

                if (File.Exists(downloadFile)) File.Delete(downloadFile);
                if (File.Exists(tempFile)) File.Delete(tempFile);

                // Rating Summary
                await _addLog("🏆 --- تقييم السرعة ---");
                // Both conditions must hold for a grade. Upload 2.5 and download 5 MB/s average
                // 3.75, which gives Good with a 30 MB/s disk but Weak with a 15 MB/s disk.
                double avgNetworkSpeed = (uploadSpeed + downloadSpeed) / 2.0;
                if (avgNetworkSpeed > 10 && writeSpeed > 50)
                {
                    await _addLog("✅ جودة الاتصال: ممتاز (سرعة عالية جداً للرفع والتنزيل)");
                }
                else if (avgNetworkSpeed > 3 && writeSpeed > 20)
                {
                    await _addLog("✅ جودة الاتصال: جيد (مناسب جداً للنسخ الاحتياطي الحقيقي)");
                }
                else
                {
                    await _addLog("⚠️ جودة الاتصال: ضعيفة (قد يستغرق النسخ وقتاً طويلاً)");
                }

                await _addLog("------------------------------------------");
            }
            catch (Exception ex)
            {
                // Any failure in the Drive stages is logged with its message, and this path
                // removes only the written temp file.
                await _addLog($"⚠️ خطأ برمجي أثناء فحص السرعة: {ex.Message}");
                if (File.Exists(tempFile)) File.Delete(tempFile);
            }
        }
    }
}

/*
 * Talks to the license backend over HTTP JSON and keeps the user's session between runs. The DTO
 * classes mirror the request and response bodies; snake_case JSON names are mapped with attributes
 * and the others by case-insensitive matching. LicenseApiClient picks a base URL, loads StoredAuth
 * from a per-user file and turns its token into a Bearer header. Successful login or registration
 * replaces and saves that state, and ClearAuth wipes it. Status checks refresh a cached license
 * that later serves as an offline fallback. Most calls catch their own exceptions and report
 * failure through return values or Last*Error properties instead of throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace BACKUP
{
    // ─────────────────────────────────────────────────────────────────────
    //  DTOs (match the license API responses)
    // ─────────────────────────────────────────────────────────────────────
    public class ApiUser
    {
        /// <summary>
        /// Properties without JsonPropertyName bind to JSON keys such as id or email because Opts
        /// matches names case-insensitively.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
        public string? Phone { get; set; }
    }

    public class ApiPlanInfo
    {
        public string? Slug { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Case-insensitive matching does not bridge underscores, so snake_case keys like
        /// max_devices need an explicit name.
        /// </summary>
        [JsonPropertyName("max_devices")]
        public int MaxDevices { get; set; }
        public string[]? Features { get; set; }
    }

    public class ApiLicense
    {
        /// <summary>
        /// Keeps "none" when the response omits status.
        /// </summary>
        public string Status { get; set; } = "none";

        [JsonPropertyName("days_remaining")]
        public int DaysRemaining { get; set; }

        [JsonPropertyName("expires_at")]
        public string? ExpiresAt { get; set; }

        [JsonPropertyName("trial_ends_at")]
        public string? TrialEndsAt { get; set; }

        public ApiPlanInfo? Plan { get; set; }
    }

    public class ApiAuthResult
    {
        /// <summary>
        /// PostAuthAsync persists the session only when this is true and Token is non-blank.
        /// </summary>
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? Token { get; set; }
        public ApiUser? User { get; set; }
        public ApiLicense? License { get; set; }
    }

    public class ApiPlanFull
    {
        public string Slug { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Used when the plan JSON has no currency field; with AllowReadingFromString, Price also
        /// accepts quoted numbers such as "49.00".
        /// </summary>
        public string Currency { get; set; } = "SAR";
        [JsonPropertyName("duration_days")] public int DurationDays { get; set; }
        [JsonPropertyName("max_devices")] public int MaxDevices { get; set; }
        public string[]? Features { get; set; }
        [JsonPropertyName("is_featured")] public bool IsFeatured { get; set; }
    }

    public class ApiPlansResponse
    {
        public bool Success { get; set; }
        public System.Collections.Generic.List<ApiPlanFull> Plans { get; set; } = new();
    }

    public class ApiStatusResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Carries no trial end date, so a license rebuilt from this response by CheckStatusAsync
        /// always has a null TrialEndsAt.
        /// </summary>
        public string Status { get; set; } = "none";
        [JsonPropertyName("days_remaining")]
        public int DaysRemaining { get; set; }
        [JsonPropertyName("expires_at")]
        public string? ExpiresAt { get; set; }
        public ApiPlanInfo? Plan { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// One row appended to a user's backup-log timeline after each
    /// upload attempt.
    /// </summary>
    public class BackupLogPayload
    {
        /// <summary>
        /// Serialized with Opts, which sets no ignore condition, so unset nullable fields are sent
        /// as explicit JSON nulls.
        /// </summary>
        [JsonPropertyName("hardware_id")]
        public string? HardwareId { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; } = "success";

        [JsonPropertyName("source_path")]
        public string? SourcePath { get; set; }

        [JsonPropertyName("file_name")]
        public string FileName { get; set; } = "";

        [JsonPropertyName("file_size")]
        public long FileSize { get; set; }

        [JsonPropertyName("mime_type")]
        public string? MimeType { get; set; }

        [JsonPropertyName("drive_file_id")]
        public string? DriveFileId { get; set; }

        [JsonPropertyName("drive_url")]
        public string? DriveUrl { get; set; }

        [JsonPropertyName("download_url")]
        public string? DownloadUrl { get; set; }

        [JsonPropertyName("error_message")]
        public string? ErrorMessage { get; set; }

        [JsonPropertyName("duration_ms")]
        public int? DurationMs { get; set; }

        [JsonPropertyName("provider")]
        public string? Provider { get; set; }

        [JsonPropertyName("bucket")]
        public string? Bucket { get; set; }

        [JsonPropertyName("web_notification")]
        public int WebNotification { get; set; }
    }

    public class StoredAuth
    {
        public string? Token { get; set; }
        public string? UserEmail { get; set; }
        public string? UserName { get; set; }
        public ApiLicense? Cached { get; set; }
        /// <summary>
        /// MinValue marks a cache that was never filled.
        /// </summary>
        public DateTime CachedAt { get; set; } = DateTime.MinValue;

        /// <summary>True once the user has accepted the legal disclaimer/disclosure.</summary>
        public bool DisclaimerAcknowledged { get; set; }
    }

    /// <summary>
    /// HTTP client for the license backend.
    /// Manages the session token and exposes register/login/logout/status.
    /// </summary>
    public class LicenseApiClient
    {
        // Default backend host. Override per-install with a server.json ("apiBaseUrl") placed
        // next to the executable.
        public const string DefaultBaseUrl = "https://backup-server.example";

        private readonly HttpClient _http;
        private readonly string _baseUrl;

        /// <summary>
        /// Shared for reading and writing. Relaxed escaping writes non-ASCII text such as Arabic
        /// names unescaped, and AllowReadingFromString accepts quoted numbers like "30" for int
        /// fields.
        /// </summary>
        private static readonly JsonSerializerOptions Opts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };

        /// <summary>
        /// Per-user location that holds the serialized StoredAuth, including the session token,
        /// user details and cached license.
        /// </summary>
        private static readonly string AuthFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DriveBackupSystem", "auth.json");

        private static readonly string ServerConfigFile = Path.Combine(
            AppContext.BaseDirectory, "server.json");

        /// <summary>
        /// Checks only that a token is stored locally; it does not confirm the server still accepts
        /// it.
        /// </summary>
        public bool IsAuthenticated => !string.IsNullOrWhiteSpace(Auth.Token);
        public string BaseUrl => _baseUrl;
        public StoredAuth Auth { get; private set; } = new StoredAuth();
        public string LastBackupLogError { get; private set; } = "";

        public LicenseApiClient(string? baseUrl = null)
        {
            _baseUrl = (baseUrl ?? ResolveBaseUrl()).TrimEnd('/');

            // يمنع HttpClient من إعادة إرسال رسالة POST إلى العنوان الجديد عند 301/302.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
            };
            // When the 20-second limit is hit, the request throws, and each caller's catch turns
            // that into its own failure result.
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Loading comes before ApplyAuthHeader so that a saved token is sent from the very
            // first request.
            LoadAuth();
            ApplyAuthHeader();
        }

        public static string ResolveBaseUrl()
        {
            try
            {
                if (File.Exists(ServerConfigFile))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(ServerConfigFile));
                    if (doc.RootElement.TryGetProperty("apiBaseUrl", out var v))
                    {
                        var url = v.GetString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(url) && (url!.StartsWith("http://") || url.StartsWith("https://")))
                            return url!;
                    }
                }
            }
            catch
            {
            }

            return DefaultBaseUrl;
        }

        private void LoadAuth()
        {
            try
            {
                if (!File.Exists(AuthFile)) return;
                var json = File.ReadAllText(AuthFile);
                // A JSON null literal deserializes to null, which is replaced by an empty
                // StoredAuth.
                Auth = JsonSerializer.Deserialize<StoredAuth>(json, Opts) ?? new StoredAuth();
            }
            catch { Auth = new StoredAuth(); }
        }

        private void SaveAuth()
        {
            try
            {
                // Creates the folder on first save; if writing fails, the in-memory Auth stays
                // updated but will not survive a restart.
                Directory.CreateDirectory(Path.GetDirectoryName(AuthFile)!);
                File.WriteAllText(AuthFile, JsonSerializer.Serialize(Auth, Opts));
            }
            catch { /* ignore */ }
        }

        private void ApplyAuthHeader()
        {
            // Replaces any earlier Authorization header, so a cleared token stops being sent.
            _http.DefaultRequestHeaders.Authorization = string.IsNullOrEmpty(Auth.Token)
                ? null
                : new AuthenticationHeaderValue("Bearer", Auth.Token);
        }

        public void ClearAuth()
        {
            // A fresh StoredAuth also resets DisclaimerAcknowledged, so after logout the
            // disclaimer has to be accepted again.
            Auth = new StoredAuth();
            try { if (File.Exists(AuthFile)) File.Delete(AuthFile); } catch { }
            ApplyAuthHeader();
        }

        // ── Disclaimer / Legal notice ───────────────────────────────
        public bool DisclaimerAcknowledged => Auth.DisclaimerAcknowledged;

        public void AcknowledgeDisclaimer()
        {
            // Saves the whole Auth object, not only the flag.
            Auth.DisclaimerAcknowledged = true;
            SaveAuth();
        }

        // ── Auth endpoints ────────────────────────────────────────────
        public async Task<ApiAuthResult> RegisterAsync(
            string name, string email, string password,
            string? hardwareId, string? phone = null, string? country = null,
            string? deviceName = null, string? os = null, string? appVersion = null)
        {
            // Anonymous-object property names become the JSON keys as written, since Opts has no
            // naming policy; hence hardware_id and app_version.
            var res = await PostAuthAsync("/api/register", new
            {
                name, email, password,
                phone,
                country,
                hardware_id = hardwareId,
                device_name = deviceName,
                os,
                app_version = appVersion
            });
            return res;
        }

        public async Task<ApiAuthResult> LoginAsync(string email, string password, string? hardwareId = null, string? deviceName = null, string? os = null, string? appVersion = null)
        {
            return await PostAuthAsync("/api/login", new
            {
                email,
                password,
                hardware_id = hardwareId,
                device_name = deviceName,
                os,
                app_version = appVersion,
            });
        }

        public async Task LogoutAsync()
        {
            try
            {
                // The response status is ignored. The request goes out before ClearAuth so it
                // still carries the Bearer token.
                await _http.PostAsync(_baseUrl + "/api/logout", null);
            }
            catch { /* offline — just clear local */ }
            ClearAuth();
        }

        /// <summary>Returns the latest license status, or null if not authenticated.</summary>
        public async Task<ApiLicense?> CheckStatusAsync()
        {
            // Returns null for a missing token or a non-success status such as 401; only
            // exceptions fall back to the cached license.
            if (!IsAuthenticated) return null;
            try
            {
                var resp = await _http.GetAsync(_baseUrl + "/api/license/status");
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return null;
                var data = JsonSerializer.Deserialize<ApiStatusResponse>(body, Opts);
                if (data == null) return null;
                var lic = new ApiLicense
                {
                    Status = data.Status,
                    DaysRemaining = data.DaysRemaining,
                    ExpiresAt = data.ExpiresAt,
                    Plan = data.Plan
                };
                // Every successful check overwrites the cache and its timestamp and saves them to
                // disk.
                Auth.Cached = lic;
                Auth.CachedAt = DateTime.UtcNow;
                SaveAuth();
                return lic;
            }
            catch
            {
                return Auth.Cached; // offline fallback
            }
        }

        // ── Devices ────────────────────────────────────────────────
        /// <summary>Re-declare this device on the server.</summary>
        public async Task<bool> RegisterDeviceAsync(string hardwareId, string? name = null, string? os = null, string? appVersion = null)
        {
            // Returns false without calling the server when no token is stored; any exception also
            // yields false.
            if (!IsAuthenticated) return false;
            try
            {
                var resp = await _http.PostAsync(_baseUrl + "/api/devices/register",
                    JsonContent.Create(new { hardware_id = hardwareId, name, os, app_version = appVersion }));
                return resp.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        // ── Backup logs ────────────────────────────────────────────
        /// <summary>
        /// Post one backup-activity row. Diagnostic last error
        /// is accessible via <see cref="LastBackupLogError"/>.
        /// </summary>
        public async Task<bool> LogBackupAsync(BackupLogPayload p)
        {
            // Reset first so the property describes only this call.
            LastBackupLogError = "";
            if (!IsAuthenticated)
            {
                LastBackupLogError = "not authenticated";
                return false;
            }
            try
            {
                var resp = await _http.PostAsync(_baseUrl + "/api/backup-logs",
                    JsonContent.Create(p, options: Opts));
                if (resp.IsSuccessStatusCode) return true;

                var body = await resp.Content.ReadAsStringAsync();
                // For example: "HTTP 422 Unprocessable Entity — " followed by at most 250
                // characters of the body plus "...".
                LastBackupLogError = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase} — {Truncate(body, 250)}";
                return false;
            }
            catch (Exception ex)
            {
                LastBackupLogError = ex.Message;
                return false;
            }
        }

        public string? LastPlansError { get; private set; }

        /// <summary>
        /// Fetch every available plan. Returns an empty list on failure;
        /// the reason is kept in <see cref="LastPlansError"/>.
        /// </summary>
        public async Task<System.Collections.Generic.List<ApiPlanFull>> GetPlansAsync()
        {
            // No authentication check is made here; the Bearer header is attached only if a token
            // is stored.
            LastPlansError = null;
            try
            {
                var resp = await _http.GetAsync(_baseUrl + "/api/plans");
                var body = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode)
                {
                    LastPlansError = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase} — {Truncate(body, 200)}";
                    return new System.Collections.Generic.List<ApiPlanFull>();
                }

                // Accepts a bare array, an object with a plans array or an object with a data
                // array, trying them in that order.
                using var doc = JsonDocument.Parse(body);
                // A default JsonElement has ValueKind Undefined, so the check below fails when no
                // shape matched.
                JsonElement arr = default;
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    arr = doc.RootElement;
                else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (doc.RootElement.TryGetProperty("plans", out var ps) && ps.ValueKind == JsonValueKind.Array)
                        arr = ps;
                    else if (doc.RootElement.TryGetProperty("data", out var ds) && ds.ValueKind == JsonValueKind.Array)
                        arr = ds;
                }
                if (arr.ValueKind != JsonValueKind.Array)
                {
                    LastPlansError = "الاستجابة لا تحتوي على قائمة باقات (plans/data).";
                    return new System.Collections.Generic.List<ApiPlanFull>();
                }

                var list = JsonSerializer.Deserialize<System.Collections.Generic.List<ApiPlanFull>>(arr.GetRawText(), Opts)
                           ?? new System.Collections.Generic.List<ApiPlanFull>();
                // An empty list still counts as success but sets an explanatory message, so
                // LastPlansError is non-null here too.
                if (list.Count == 0) LastPlansError = "لوحة التحكم لم ترجع أي باقة.";
                return list;
            }
            catch (Exception ex)
            {
                LastPlansError = ex.Message;
                return new System.Collections.Generic.List<ApiPlanFull>();
            }
        }

        /// <summary>
        /// For example, with n = 200 a 250-character body becomes its first 200 characters plus
        /// "...".
        /// </summary>
        private static string Truncate(string? s, int n)
            => string.IsNullOrEmpty(s) ? "" : (s!.Length <= n ? s! : s.Substring(0, n) + "...");

        /// <summary>Returns the cached license (offline fallback) without hitting the network.</summary>
        public ApiLicense? CachedLicense => Auth.Cached;

        /// <summary>True if the cache is fresh enough to be trusted offline.</summary>
        public bool CacheIsFresh(TimeSpan grace) => Auth.Cached != null && (DateTime.UtcNow - Auth.CachedAt) < grace;

        // ── helpers ──
        private async Task<ApiAuthResult> PostAuthAsync(string path, object body)
        {
            // Turns all failures into a result with Success false and a message, never an
            // exception.
            try
            {
                var resp = await _http.PostAsync(_baseUrl + path, JsonContent.Create(body, options: Opts));
                var text = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(text);
                        JsonElement err;
                        JsonElement msg;
                        var root = doc.RootElement;
                        // Handles validation-style bodies: the first non-blank string at the head
                        // of any errors array wins; for example, {"errors":{"email":["taken"]}}
                        // gives the message "taken".
                        if (root.TryGetProperty("errors", out err) && err.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var p in err.EnumerateObject())
                            {
                                root = p.Value;
                                if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                                {
                                    root = p.Value[0];
                                    var s = root.GetString();
                                    if (!string.IsNullOrWhiteSpace(s))
                                        return new ApiAuthResult { Success = false, Message = s! };
                                }
                            }
                        }
                        // root was reused as a cursor in the loop above, so it is reset before
                        // looking for message.
                        root = doc.RootElement;
                        if (root.TryGetProperty("message", out msg))
                            return new ApiAuthResult { Success = false, Message = msg.GetString() };
                    }
                    catch { }
                    // Reached when the body is not JSON, has neither usable errors nor message, or
                    // holds a non-string value that made GetString throw.
                    return new ApiAuthResult { Success = false, Message = $"HTTP {(int)resp.StatusCode}" };
                }

                // نحتاج همه الحقول: success/message/token/user/license. الـ Deserialize
                // الافتراضي يتجاهل الحقول الزائدة تلقائياً.
                var data = JsonSerializer.Deserialize<ApiAuthResult>(text, Opts) ?? new ApiAuthResult();
                // A success without a token leaves the previous session untouched; when a token is
                // present, Cached takes whatever license came back, even null.
                if (data.Success && !string.IsNullOrWhiteSpace(data.Token))
                {
                    Auth.Token = data.Token;
                    Auth.UserEmail = data.User?.Email;
                    Auth.UserName = data.User?.Name;
                    Auth.Cached = data.License;
                    Auth.CachedAt = DateTime.UtcNow;
                    SaveAuth();
                    // Re-applied so later requests carry the new token.
                    ApplyAuthHeader();
                }
                return data;
            }
            catch (Exception ex)
            {
                return new ApiAuthResult { Success = false, Message = "خطأ شبكة: " + ex.Message };
            }
        }
    }
}

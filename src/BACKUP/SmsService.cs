/*
 * Sends text-message notifications through one configured gateway at a time. The active provider
 * enum picks both the credentials entry, keyed by the enum's name, and the private send method.
 * SendAsync checks the configuration and dispatches to that method; it logs any exception and
 * turns it into a failed SmsResult. SendToAllAsync loops over the saved recipients one by one and
 * folds the results into one summary. Each provider method builds its own request and success
 * test; ParseJsonResult is shared by those whose reply is JSON with a success-like field.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BACKUP
{
    /// <summary>
    /// خدمة إرسال الرسائل النصية (SMS) عبر بوابات عربية ودولية.
    /// شبيهة بـ PhoneService: لكل مزوّد بياناته ويختار النشط فقط.
    /// جميع طلبات الشبكة بـ async/await بدون تجميد الواجهة.
    /// تُستخدم كإشعار احتياطي جنب تيليجرام والبريد.
    /// </summary>
    public class SmsService
    {
        private readonly SmsConfig _config;
        /// <summary>
        /// Defaults to a no-op, so the error logging in SendAsync needs no null check.
        /// </summary>
        private readonly Func<string, Task> _log;
        /// <summary>
        /// Shared by every send of this instance; a request running past 30 seconds throws and
        /// SendAsync reports it as a failure.
        /// </summary>
        private readonly HttpClient _http;

        public SmsService(SmsConfig config, Func<string, Task> log)
        {
            _config = config ?? new SmsConfig();
            _log = log ?? (_ => Task.CompletedTask);
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>هل تمّ تكوين مزوّد فعّال مع بيانات اعتماد؟</summary>
        public bool IsConfigured =>
            _config.ActiveProvider != SmsProvider.None && GetActiveCreds() != null;

        /// <summary>
        /// Looks up the Providers entry whose key equals the enum name, e.g. "Twilio"; a missing
        /// dictionary or entry gives null, which makes IsConfigured false.
        /// </summary>
        public SmsProviderCredentials? GetActiveCreds()
        {
            string key = _config.ActiveProvider.ToString();
            if (_config.Providers != null &&
                _config.Providers.TryGetValue(key, out var c))
                return c;
            return null;
        }

        // ============================================================
        // الإرسال العام
        // ============================================================

        /// <summary>إرسال لكل المستلمين المحفوظين.</summary>
        public async Task<SmsResult> SendToAllAsync(string message)
        {
            // A null or empty list fails at once without touching the network.
            if (_config.Recipients == null || _config.Recipients.Count == 0)
                return new SmsResult { Success = false, Message = "لا يوجد مستلمون" };

            // Sends run one after another; whitespace-only entries are skipped without being
            // counted, and only the last error text is kept.
            int ok = 0, fail = 0;
            string lastErr = "";
            foreach (var r in _config.Recipients.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                var res = await SendAsync(r, message);
                if (res.Success) ok++; else { fail++; lastErr = res.Message; }
            }
            // Success needs at least one send and no failures: 2 sent and 1 failed gives false
            // with both counts and the last error, while a list holding only blank entries gives
            // ok 0 and fail 0, so false with a count of zero.
            return new SmsResult
            {
                Success = ok > 0 && fail == 0,
                Message = fail == 0 ? $"تم الإرسال إلى {ok}" : $"نجح: {ok} / فشل: {fail} — {lastErr}"
            };
        }

        /// <summary>إرسال لرقم محدد عبر المزوّد النشط.</summary>
        public async Task<SmsResult> SendAsync(string recipient, string message)
        {
            // Checked on every call, so later changes to the same SmsConfig object are seen
            // without recreating the service.
            if (!IsConfigured)
                return new SmsResult { Success = false, Message = "مزوّد SMS غير مُعدّ" };
            if (string.IsNullOrWhiteSpace(recipient))
                return new SmsResult { Success = false, Message = "رقم مستلم فارغ" };

            // Non-null here because IsConfigured has just confirmed the entry.
            var c = GetActiveCreds()!;
            try
            {
                return _config.ActiveProvider switch
                {
                    SmsProvider.Unifonic => await SendUnifonicAsync(c, recipient, message),
                    SmsProvider.Msegat => await SendMsegatAsync(c, recipient, message),
                    SmsProvider.FourJawaly => await Send4jawalyAsync(c, recipient, message),
                    SmsProvider.MobilyWebSMS => await SendMobilyAsync(c, recipient, message),
                    SmsProvider.Twilio => await SendTwilioAsync(c, recipient, message),
                    SmsProvider.GenericHttp => await SendGenericAsync(c, recipient, message),
                    _ => new SmsResult { Success = false, Message = "مزوّد غير مدعوم" },
                };
            }
            catch (Exception ex)
            {
                // Any exception from a provider method, such as a network error or timeout, ends
                // here; the caller gets a failed result rather than an exception.
                await _log($"❌ SMS error: {ex.Message}");
                return new SmsResult { Success = false, Message = ex.Message };
            }
        }

        // ============================================================
        // مساعدات
        // ============================================================

        /// <summary>يحذف كل شيء غير الأرقام.</summary>
        private static string DigitsOnly(string phone) =>
            new string((phone ?? "").Where(char.IsDigit).ToArray());

        /// <summary>يضيف + لتنسيق E.164.</summary>
        private static string EnsurePlus(string phone)
        {
            // Input with no digits yields "" rather than a lone "+".
            var d = DigitsOnly(phone);
            return string.IsNullOrEmpty(d) ? "" : "+" + d;
        }

        // ============================================================
        // مزوّدات منفصلة — كل واحد بسكريبته الخاص
        // ============================================================

        /// <summary>
        /// Unifonic (el.cloud.unifonic.com).
        /// POST form-urlencoded على /rest/SMS/messages.
        /// Response: { "success": true, "message": "..." }
        /// </summary>
        private async Task<SmsResult> SendUnifonicAsync(SmsProviderCredentials c, string to, string msg)
        {
            // The recipient goes out as digits only, without a plus sign; ParseJsonResult decides
            // success from the reply's "success" field.
            var form = new Dictionary<string, string>
            {
                ["AppSid"] = c.ApiKey,
                ["Recipient"] = DigitsOnly(to),
                ["Body"] = msg,
                ["SenderID"] = c.SenderId,
            };
            using var content = new FormUrlEncodedContent(form);
            var resp = await _http.PostAsync("https://el.cloud.unifonic.com/rest/SMS/messages", content);
            string body = await resp.Content.ReadAsStringAsync();
            return ParseJsonResult(resp.IsSuccessStatusCode, body, "success");
        }

        /// <summary>
        /// Msegat (www.msegat.com) — JSON API.
        /// POST /gw/sendsms.php body JSON: { username, apiKey, numbers, userSender, msg }
        /// Response: { "code": "1", "message": "..." }  (1 = نجاح)
        /// </summary>
        private async Task<SmsResult> SendMsegatAsync(SmsProviderCredentials c, string to, string msg)
        {
            // JsonSerializer uses these property names unchanged as the JSON keys, matching the
            // field names listed above.
            var payload = new
            {
                username = c.Username,
                apiKey = c.ApiKey,
                numbers = DigitsOnly(to),
                userSender = c.SenderId,
                msg = msg,
            };
            string json = JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var resp = await _http.PostAsync("https://www.msegat.com/gw/sendsms.php", content);
            string body = await resp.Content.ReadAsStringAsync();
            try
            {
                using var doc = JsonDocument.Parse(body);
                // The code is compared as text, so both 1 and "1" count as success and a missing
                // code means failure; the message falls back to the raw body.
                string code = doc.RootElement.TryGetProperty("code", out var cd) ? cd.ToString() : "";
                string m = doc.RootElement.TryGetProperty("message", out var mg) ? mg.GetString() ?? "" : body;
                return new SmsResult { Success = code == "1", Message = m };
            }
            catch
            {
                // A non-JSON reply, or a non-string message field that makes GetString throw,
                // falls back to the HTTP status.
                return new SmsResult { Success = resp.IsSuccessStatusCode, Message = body };
            }
        }

        /// <summary>
        /// 4Jawaly (4jawaly.com) — Basic Auth + JSON.
        /// POST /api/v1/account/area/sms/send
        /// {"messages":[{"text":"...","numbers":["..."],"sender":"..."}]}
        /// Response: { "status": 200, ... } أو { "code": 200 }
        /// </summary>
        private async Task<SmsResult> Send4jawalyAsync(SmsProviderCredentials c, string to, string msg)
        {
            // ملاحظة مهمة: لا يقبل + في الـ JSON، يقبل فقط الأرقام
            var digits = DigitsOnly(to);
            var payload = new
            {
                messages = new[]
                {
                    new { text = msg, numbers = new[] { digits }, sender = c.SenderId }
                }
            };
            string json = JsonSerializer.Serialize(payload);
            var req = new HttpRequestMessage(HttpMethod.Post,
                "https://api-sms.4jawaly.com/api/v1/account/area/sms/send")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            // The Basic credentials are ApiKey and ApiSecret joined by a colon, UTF-8 encoded,
            // then Base64.
            string auth = Convert.ToBase64String(
                Encoding.UTF8.GetBytes($"{c.ApiKey}:{c.ApiSecret}"));
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", auth);
            var resp = await _http.SendAsync(req);
            string body = await resp.Content.ReadAsStringAsync();
            // Only the "code" field can override the HTTP status here; per ParseJsonResult, the
            // number 200 or 1 passes.
            return ParseJsonResult(resp.IsSuccessStatusCode, body, "code");
        }

        /// <summary>
        /// Mobily.ws Web-SMS (API قديم بسيط).
        /// GET https://mobily.ws/api/msgSend.php?mobile=...&password=...&numbers=...&sender=...&msg=...&applicationType=68&domainName=mobily.ws
        /// Response: رقم واحد في النص (1 = نجاح، أكثر = رصيد غير كاف)
        /// </summary>
        private async Task<SmsResult> SendMobilyAsync(SmsProviderCredentials c, string to, string msg)
        {
            var qs = new Dictionary<string, string>
            {
                ["mobile"] = c.Username,
                ["password"] = c.Password,
                ["numbers"] = DigitsOnly(to),
                ["sender"] = c.SenderId,
                ["msg"] = msg,
                ["applicationType"] = "68",
                ["domainName"] = "mobily.ws",
            };
            // Each key and value is percent-encoded, so spaces, '&' and non-ASCII text in the
            // message stay inside one query value.
            string url = "https://mobily.ws/api/msgSend.php?" +
                string.Join("&", qs.Select(kv => $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value)}"));
            var resp = await _http.GetAsync(url);
            // Trimmed so that surrounding whitespace or a trailing newline does not spoil the
            // exact match below.
            string body = (await resp.Content.ReadAsStringAsync()).Trim();
            // Success only when the whole reply is exactly 1; any other reply, including an empty
            // one, is passed back as the code.
            return new SmsResult
            {
                Success = body == "1",
                Message = body == "1" ? "تم الإرسال" : $"Mobily code: {body}"
            };
        }

        /// <summary>
        /// Twilio (International). POST form-urlencoded مع Basic Auth.
        /// Response: { "sid": "...", "status": "accepted" }
        /// </summary>
        private async Task<SmsResult> SendTwilioAsync(SmsProviderCredentials c, string to, string msg)
        {
            // AccountSid is escaped because it sits in a path segment; it is also the Basic auth
            // user name below.
            string url = $"https://api.twilio.com/2010-04-01/Accounts/{Uri.EscapeDataString(c.AccountSid)}/Messages.json";
            // To is the digits with a leading +, so an input with no digits sends an empty To.
            var form = new Dictionary<string, string>
            {
                ["To"] = EnsurePlus(to),
                ["From"] = c.FromNumber,
                ["Body"] = msg,
            };
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new FormUrlEncodedContent(form)
            };
            string auth = Convert.ToBase64String(
                Encoding.UTF8.GetBytes($"{c.AccountSid}:{c.AuthToken}"));
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", auth);
            var resp = await _http.SendAsync(req);
            string body = await resp.Content.ReadAsStringAsync();
            // Success rests on the HTTP status alone; the reply body is kept only on failure.
            return new SmsResult
            {
                Success = resp.IsSuccessStatusCode,
                Message = resp.IsSuccessStatusCode ? "تم الإرسال (Twilio)" : body
            };
        }

        /// <summary>
        /// مزوّد مخصص: URL + method + body/headers بنفسك.
        /// استخدم لأي بوابة جديدة مش موجودة في الأعلى.
        /// </summary>
        private async Task<SmsResult> SendGenericAsync(SmsProviderCredentials c, string to, string msg)
        {
            // A blank URL fails before any request is made.
            if (string.IsNullOrWhiteSpace(c.CustomUrl))
                return new SmsResult { Success = false, Message = "URL غير محدّد" };

            // Placeholders in the URL are percent-encoded because they land in a query string; the
            // body placeholders below are escaped for the body's kind.
            string url = Replace(c.CustomUrl, to, msg, c);
            HttpResponseMessage resp;
            // Only "GET", in any case and with surrounding spaces ignored, sends a GET; a null or
            // any other method posts the filled body.
            if ((c.CustomMethod ?? "POST").Trim().ToUpperInvariant() == "GET")
            {
                // CustomBody is not used for GET, so placeholders only take effect in the URL.
                resp = await _http.GetAsync(url);
            }
            else
            {
                // Fill substitutes the three placeholders through the given escape function; the
                // recipient is always digits only, and a null sender becomes empty.
                string Fill(Func<string, string> escape) => (c.CustomBody ?? "")
                    .Replace("{recipient}", escape(DigitsOnly(to)))
                    .Replace("{message}", escape(msg))
                    .Replace("{sender}", escape(c.SenderId ?? ""));
                // The content type is guessed from the first non-space character of the filled
                // body: '{' or '[' means JSON, anything else is sent as form-urlencoded. Values
                // are then escaped for that kind, so quotes or '&' in them keep the body whole.
                string raw = Fill(v => v).TrimStart();
                // When the body begins with a placeholder, the kind follows the filled value: a
                // body of just {message} is sent as JSON if the message starts with '{'.
                bool json = raw.StartsWith("{") || raw.StartsWith("[");
                // Example: the body {"text":"{message}"} with the message say "hi" becomes
                // {"text":"say \"hi\""}, and a form body m={message} with a&b becomes m=a%26b. The
                // relaxed encoder leaves non-ASCII text such as Arabic unescaped.
                string body = Fill(json ? v => JsonEncodedText.Encode(v, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString() : Uri.EscapeDataString);
                using var content = new StringContent(body, Encoding.UTF8,
                    json ? "application/json" : "application/x-www-form-urlencoded");
                resp = await _http.PostAsync(url, content);
            }
            string respBody = await resp.Content.ReadAsStringAsync();
            // No reply parsing is attempted for this provider; the HTTP status alone decides.
            return new SmsResult
            {
                Success = resp.IsSuccessStatusCode,
                Message = resp.IsSuccessStatusCode ? "تم الإرسال" : respBody
            };
        }

        /// <summary>
        /// Starts from the HTTP status and lets successKey override it when present. true, "true"
        /// in any case, "200", "1", and the numbers 200 and 1 count as success; false and any other
        /// string or number count as failure; null, objects and arrays keep the HTTP status.
        /// </summary>
        private static SmsResult ParseJsonResult(bool httpOk, string body, string successKey)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                bool ok = httpOk;
                if (doc.RootElement.TryGetProperty(successKey, out var s))
                {
                    ok = s.ValueKind switch
                    {
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.String => string.Equals(s.GetString(), "true", StringComparison.OrdinalIgnoreCase)
                                                  || s.GetString() == "200" || s.GetString() == "1",
                        JsonValueKind.Number => s.GetInt32() == 200 || s.GetInt32() == 1,
                        _ => httpOk
                    };
                }
                // A null message value falls back to the body; a non-string value throws and is
                // handled by the catch below.
                string m = doc.RootElement.TryGetProperty("message", out var mm) ? (mm.GetString() ?? body) : body;
                return new SmsResult { Success = ok, Message = m };
            }
            catch
            {
                // Non-JSON replies, numbers that do not fit an Int32 (GetInt32 throws), and
                // non-string message values end here, using the HTTP status and the raw body.
                return new SmsResult { Success = httpOk, Message = body };
            }
        }

        /// <summary>
        /// Fills the custom URL with every value percent-encoded, so a message containing spaces or
        /// '&amp;' stays a single query value.
        /// </summary>
        private static string Replace(string s, string to, string msg, SmsProviderCredentials c)
        {
            return (s ?? "")
                .Replace("{recipient}", Uri.EscapeDataString(DigitsOnly(to)))
                .Replace("{message}", Uri.EscapeDataString(msg))
                .Replace("{sender}", Uri.EscapeDataString(c.SenderId ?? ""));
        }

        /// <summary>
        /// Message holds either a status text or the raw gateway reply, and starts as "" rather
        /// than null.
        /// </summary>
        public class SmsResult
        {
            public bool Success { get; set; }
            public string Message { get; set; } = "";
        }
    }
}

/*
 * Wraps a separate HTTP service that manages a WhatsApp session, using one HttpClient and a base
 * address that SetApiBaseUrl can change. The session start and status calls parse a StatusResult
 * and copy its IsConnected into the property of the same name, so the property reflects the last
 * answer received. Disconnecting clears it. Failures are caught and turned into false or failed
 * results, and some are also logged through the delegate.
 */
using System;
using System.Threading.Tasks;

namespace BACKUP
{
    /// <summary>
    /// Filled from the service's JSON with case-insensitive names; a missing field stays false.
    /// </summary>
    public class StatusResult
    {
        public bool Success { get; set; }
        public bool IsConnected { get; set; }
        public bool HasQR { get; set; }
        public bool IsInitializing { get; set; }
    }

    public class SendMessageResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public class WhatsAppService
    {
        /// <summary>
        /// One client is reused for every call, and each call is limited to 30 seconds by the
        /// timeout set in the constructor.
        /// </summary>
        private System.Net.Http.HttpClient _httpClient;
        public bool IsConnected { get; private set; } = false;
        private readonly Func<string, Task> _addLog;
        
        private string _apiBaseUrl = "http://localhost:3000";

        public WhatsAppService(Func<string, Task> addLog)
        {
            _httpClient = new System.Net.Http.HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
            _addLog = addLog;
        }

        /// <summary>
        /// The value is used as given and paths starting with a slash are appended to it, so a
        /// trailing slash yields a double slash.
        /// </summary>
        public void SetApiBaseUrl(string baseUrl)
        {
            _apiBaseUrl = baseUrl;
        }

        /// <summary>
        /// Any 2xx answer from the root path counts as running; an error status or any exception
        /// gives false.
        /// </summary>
        public async Task<bool> CheckServiceRunning()
        {
            try
            {
                var response = await _httpClient.GetAsync($"{_apiBaseUrl}/");
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        public async Task<StatusResult> StartSessionAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync($"{_apiBaseUrl}/api/whatsapp/start-session");
                // A non-success status falls through to a failed result without logging. A JSON
                // null body yields an all-false StatusResult.
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var result = System.Text.Json.JsonSerializer.Deserialize<StatusResult>(content, new System.Text.Json.JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    if (result != null)
                    {
                        IsConnected = result.IsConnected;
                    }
                    return result ?? new StatusResult();
                }
            }
            catch (Exception ex)
            {
                await _addLog($"❌ Error starting session: {ex.Message}");
            }
            return new StatusResult { Success = false };
        }

        public async Task<bool> CheckConnectionStatus()
        {
            try
            {
                var response = await _httpClient.GetAsync($"{_apiBaseUrl}/api/whatsapp/status/default");
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var result = System.Text.Json.JsonSerializer.Deserialize<StatusResult>(content, new System.Text.Json.JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    if (result != null)
                    {
                        IsConnected = result.IsConnected;
                        return result.IsConnected;
                    }
                }
            }
            catch
            {
                // Only an exception resets IsConnected. A non-success status or a null body
                // returns false and leaves the property as it was.
                IsConnected = false;
            }
            return false;
        }

        public async Task DisconnectAsync()
        {
            try
            {
                await _httpClient.GetAsync($"{_apiBaseUrl}/api/whatsapp/delete-session");
                // IsConnected is cleared whatever status the service returns; only a thrown
                // request keeps the old value.
                IsConnected = false;
            }
            catch (Exception ex)
            {
                await _addLog($"❌ Error disconnecting: {ex.Message}");
            }
        }

        public async Task<bool> StopSessionAsync()
        {
            // Reports success without contacting the service.
            return await Task.FromResult(true);
        }

        public async Task<SendMessageResult> SendMessageAsync(string phoneNumber, string message)
        {
            try
            {
                var data = new { number = phoneNumber, message = message };
                var content = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(data), System.Text.Encoding.UTF8, "application/json");
                
                // The body is read and parsed whatever the status code, so an error reply still
                // yields the service's own Success and Message if its JSON carries them.
                var response = await _httpClient.PostAsync($"{_apiBaseUrl}/api/whatsapp/send-message", content);
                var responseContent = await response.Content.ReadAsStringAsync();
                
                var result = System.Text.Json.JsonSerializer.Deserialize<SendMessageResult>(responseContent, new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                
                // A JSON null body deserializes to null and becomes a failure.
                if (result == null)
                {
                    result = new SendMessageResult { Success = false, Message = "Empty response" };
                }
                
                return result;
            }
            catch (Exception ex)
            {
                // An empty or malformed body throws during parsing and ends up here, returned with
                // the exception's message.
                await _addLog($"❌ Error sending message: {ex.Message}");
                return new SendMessageResult { Success = false, Message = ex.Message };
            }
        }
    }
}

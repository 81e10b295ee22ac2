using System.Net.Http.Headers;
using System.Text;
using ZenraTix.Models.Data;

namespace ZenraTix.Models.Api
{
    /// <summary>
    /// 服务端接口调用（JSON，需要时带Token）
    /// </summary>
    internal class RestApi
    {
        private const int MaxAttempts = 2;
        private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// 请求接口，失败返回空字符串（网络异常时重试一次）
        /// </summary>
        public async Task<string> getWebApiResponse(string url, string json, bool withToken = false, string method = "POST")
        {
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                try
                {
                    using var response = await _client.SendAsync(buildRequest(url, json, withToken, method));
                    return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : string.Empty;
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    QiLog.warn($"[RestApi] {url} attempt {attempt} failed: {ex.Message}");
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// 只请求一次，不重试；无法连接时返回空字符串
        /// </summary>
        public async Task<string> getWebApiResponseOnce(string url, string json, CancellationToken cancellationToken)
        {
            try
            {
                using var response = await _client.SendAsync(buildRequest(url, json, false, "POST"), cancellationToken);
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync(cancellationToken) : string.Empty;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                QiLog.warn($"[RestApi] {url} failed: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// 同步请求
        /// </summary>
        public string getWebApiResponseNotAsync(string url, string json, bool withToken = false)
        {
            return Task.Run(() => getWebApiResponse(url, json, withToken)).GetAwaiter().GetResult();
        }

        private static HttpRequestMessage buildRequest(string url, string json, bool withToken, string method)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (request.Method != HttpMethod.Get)
            {
                request.Content = new StringContent(json ?? string.Empty, Encoding.UTF8, "application/json");
            }
            if (withToken)
            {
                string token = new Curruser().getActiveCurrUser()?.curruser_token ?? string.Empty;
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            return request;
        }
    }
}

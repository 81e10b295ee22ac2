/*
 * Resolves the lead service base URL from the QUARETIA_LEAD_SUB_API_URL environment variable,
 * falling back to the configured web API URL, and accepts only HTTPS, or plain HTTP on a loopback
 * host.
 */
using System;

namespace ZenraTix.Models.Lead {
    internal static class LeadEndpoints {
        public static string Resolve() {
            string envUrl = Environment.GetEnvironmentVariable("QUARETIA_LEAD_SUB_API_URL");
            string baseUrl = string.IsNullOrWhiteSpace(envUrl)
                ? new CurrLine().getWebApiUrl()
                : envUrl;

            Uri uri;
            if (!Uri.TryCreate(baseUrl.TrimEnd('/') + "/", UriKind.Absolute, out uri)
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment)) {
                throw new InvalidOperationException("进粉服务地址无效，请配置 QUARETIA_LEAD_SUB_API_URL。");
            }

            bool isLoopback = uri.IsLoopback;
            if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && isLoopback)) {
                throw new InvalidOperationException("进粉服务必须使用 HTTPS，请配置 QUARETIA_LEAD_SUB_API_URL。");
            }

            return uri.AbsoluteUri;
        }
    }
}

using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ProxyHost
{
    /// <summary>
    /// The vendor's API address and the requests Form1 sends to it. Each request answers the
    /// response body whatever the HTTP status, or "" when no answer arrives, which Form1 shows
    /// as a timeout.
    /// </summary>
    public static class NestProxyConfig
    {
        public static string BaseUrl { get; set; } = "https://vendor-home.example/";
        public static string Version { get; } = "v1.0.0";

        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        // Form1 calls this one on worker threads only, so blocking on the task is safe.
        public static string GetSVContent(string url) => GetSVContentAsync(url).Result;

        public static Task<string> GetSVContentAsync(string url) => SendAsync(HttpMethod.Get, url, null, null);

        public static Task<string> PostSVContentAsync(string url, string body) => SendAsync(HttpMethod.Post, url, body, null);

        public static Task<string> GetSVContentWithHeaderAsync(string url, string apiKey) => SendAsync(HttpMethod.Get, url, null, apiKey);

        private static async Task<string> SendAsync(HttpMethod method, string url, string body, string apiKey)
        {
            try
            {
                var request = new HttpRequestMessage(method, url);
                if (body != null) request.Content = new StringContent(body);
                if (apiKey != null) request.Headers.Add("X-API-Key", apiKey);
                using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            // Refused, unknown host, timed out or a malformed address: no answer.
            catch (Exception) { return ""; }
        }
    }
}

/*
 * Fetches text by HTTP GET through one long-lived HttpClient with gzip/deflate decompression, a
 * 15-second timeout and a fixed User-Agent, and decodes the body with an encoding the caller
 * chooses. Callers dispose it to release the client.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace AStockFloatWatch
{
    public sealed class MarketHttpClient : IDisposable
    {
        private readonly HttpClient _client;

        public MarketHttpClient()
        {
            // Adds TLS 1.2 to the process-wide protocol set and keeps whichever protocols were
            // already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            _client = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            });
            _client.Timeout = TimeSpan.FromSeconds(15);
            _client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 AStockFloatWatch/2.0");
        }

        public async Task<string> GetTextAsync(string url, string encodingName, string referer)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // A non-empty referer must be an absolute URI, because the Uri constructor throws
                // on a relative string.
                if (!string.IsNullOrEmpty(referer))
                {
                    request.Headers.Referrer = new Uri(referer);
                }

                using (HttpResponseMessage response = await _client.SendAsync(request).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    // Decodes the raw bytes with the named encoding and ignores any charset the
                    // response declares; an unknown name makes GetEncoding throw.
                    return Encoding.GetEncoding(encodingName).GetString(bytes);
                }
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}

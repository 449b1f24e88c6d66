/*
 * Sends a payload as camel-case JSON by POST to the relay base URL from the settings joined with
 * the given path. The caller gets back whether any HTTP answer came, its status code and its body.
 * One static HttpClient with a 10-second timeout serves every instance and call.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CadDash.Properties;

namespace CadDash.Licensing
{
    /// <summary>
    /// Posts JSON to the licence relay named by Settings.Default.RelayUrl.
    /// </summary>
    public class RelayApiClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Any HTTP answer gives (true, its code, its body); no answer (refused, timed out) gives
        /// (false, 0, null).
        /// </summary>
        public async Task<(bool httpOk, int statusCode, string body)> PostAsync(string path, object payload)
        {
            // Serializing by the runtime type keeps every property of a payload passed as object;
            // a null payload throws here, outside the try.
            string json = JsonSerializer.Serialize(payload, payload.GetType(), JsonOpts);
            try
            {
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await Http.PostAsync(Settings.Default.RelayUrl + path, content).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A 4xx or 5xx answer still gives httpOk true, so callers must check the code.
                    return (true, (int)response.StatusCode, body);
                }
            }
            catch (HttpRequestException)
            {
                return (false, 0, null);
            }
            catch (TaskCanceledException)
            {
                return (false, 0, null);
            }
        }
    }
}

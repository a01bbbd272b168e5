using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Zennedex.CalligraphyMaker
{
    /// <summary>
    /// The requests the panel asks for through Bridge.Fetch, over one shared HttpClient.
    /// </summary>
    public static class Http
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Sends one request and answers {"ok":..,"status":N,"body":"..."}; a request that cannot
        /// be made answers ok false, status 0 and its error. Never throws.
        /// </summary>
        public static async Task<string> Send(string method, string url,
            Dictionary<string, string> headers, string body)
        {
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(method), url);
                if (!string.IsNullOrEmpty(body)) request.Content = new StringContent(body);
                foreach (var h in headers)
                {
                    // Content headers such as Content-Type belong to the body.
                    if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null)
                    {
                        request.Content.Headers.Remove(h.Key);
                        request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                }
                using (var response = await Client.SendAsync(request).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return Json.Obj("ok", response.IsSuccessStatusCode ? "true" : "false",
                        "status", ((int)response.StatusCode).ToString(), "body", Json.Str(text));
                }
            }
            catch (Exception e)
            {
                Log.Error("fetch " + method + " " + url, e);
                return Json.Obj("ok", "false", "status", "0", "error", Json.Str(e.Message));
            }
        }
    }
}

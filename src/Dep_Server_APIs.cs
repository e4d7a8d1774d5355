using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BraraTra
{
    class Dep_Server_APIs
    {
        public const string GenericAPIFailure = "Unable to reach the SELDELOR Renrirex service. Please check your connection and try again.";

        // Setting that points every call at another server, e.g. http://127.0.0.1:5055
        public const string server_setting = "BRARATRA_SERVER";

        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// POSTs the parameters form-encoded and returns the reply body, or "" on any failure
        /// (refused connection, timeout, non-2xx status). A timeout of 0 keeps the client's default.
        /// </summary>
        public static async Task<string> CallAPI(string url, Dictionary<string, string> parameters, int timeout_ms)
        {
            try
            {
                using (CancellationTokenSource cancel = new CancellationTokenSource())
                {
                    if (timeout_ms > 0)
                        cancel.CancelAfter(timeout_ms);

                    HttpResponseMessage reply = await client.PostAsync(ResolveURL(url), new FormUrlEncodedContent(parameters), cancel.Token);

                    if (!reply.IsSuccessStatusCode)
                        return "";

                    return await reply.Content.ReadAsStringAsync();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("API call to " + url + " failed: " + e.Message);
                return "";
            }
        }

        // Replaces the scheme and host of the URL with the server setting, where it is set
        private static string ResolveURL(string url)
        {
            string server = Environment.GetEnvironmentVariable(server_setting);

            if (string.IsNullOrWhiteSpace(server))
                return url;

            return server.TrimEnd('/') + new Uri(url).PathAndQuery;
        }
    }
}

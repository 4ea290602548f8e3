using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// An HttpClient bound to one base address, sending GETs and keeping the last response.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        /// <summary>
        /// When this environment variable is set, it is the base address in place of the given one.
        /// </summary>
        public const string cCloudSetting = "SOLNOTEC_CLOUD_URL";

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly HttpClient client;

        /// <summary>
        /// The last response, null when the last request did not get one.
        /// </summary>
        public HttpResponseMessage Response { get; private set; }

        public SOLNOTECHttp(bool useCookies, bool allowRedirect)
        {
            client = new HttpClient(new HttpClientHandler { UseCookies = useCookies, AllowAutoRedirect = allowRedirect });
        }

        public static Uri cloud(string address)
        {
            string setting = Environment.GetEnvironmentVariable(cCloudSetting);
            return new Uri(string.IsNullOrEmpty(setting) ? address : setting);
        }

        public void Link(string address, int timeoutSeconds, string contentType)
        {
            onConsole?.Invoke("SOLNOTECHttp.Link " + contentType);
            client.BaseAddress = cloud(address);
            client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
        }

        public void AddDefaultHeader(string name, string value)
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation(name, value);
        }

        public void AddAcceptHeader(string mediaType)
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", mediaType);
        }

        public void AddBearerAuthentication(string token)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// The body of a successful GET read as T; null otherwise.
        /// </summary>
        public T getJSON<T>(string request, int tries) where T : class
        {
            string body = getString(request, tries);
            if (body == null || Response?.IsSuccessStatusCode != true)
                return null;
            try
            {
                return JsonConvert.DeserializeObject<T>(body);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHttp.getJSON", e);
            }
            return null;
        }

        /// <summary>
        /// The body of a GET whatever its status; null when no try got a response.
        /// </summary>
        public string getString(string url, int tries)
        {
            for (int attempt = 0; attempt < Math.Max(1, tries); attempt++)
            {
                onConsole?.Invoke("SOLNOTECHttp.getString " + url);
                try
                {
                    Response = client.GetAsync(url).GetAwaiter().GetResult();
                    return Response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    Response = null;
                    onException?.Invoke("SOLNOTECHttp.getString", e);
                }
            }
            return null;
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}

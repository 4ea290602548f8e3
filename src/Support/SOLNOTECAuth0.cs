using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Sign-in through an Auth0 tenant: the authorization code flow with PKCE through the hosted
    /// login page, then the token endpoint (with a DPoP proof when useDPoP), and refresh.
    /// </summary>
    public class SOLNOTECAuth0 : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidLogin;
        /// <summary>
        /// Each new token response, whole, so it can be saved and handed to Link later.
        /// </summary>
        public Action<string> onToken;

        public bool useDPoP = false;
        public string pageAgent = string.Empty;
        public string tokenAgent = string.Empty;
        /// <summary>
        /// Seconds each request may take.
        /// </summary>
        public int timeout = 30;
        public Dictionary<string, string> authorizeExtra = new Dictionary<string, string>();

        private readonly Uri domain;
        private readonly string clientId;
        private readonly string redirect;
        private readonly string audience;
        private readonly string scope;
        private readonly ECDsa proofKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        private readonly object tokenLock = new object();
        private string refreshToken = string.Empty;
        private DateTime expires = DateTime.MinValue;

        public string token { get; private set; } = string.Empty;

        public SOLNOTECAuth0(string domain, string clientId, string redirect, string audience, string scope)
        {
            this.domain = SOLNOTECHttp.cloud(domain.TrimEnd('/') + "/");
            this.clientId = clientId;
            this.redirect = redirect;
            this.audience = audience;
            this.scope = scope;
        }

        /// <summary>
        /// Signs in with the refresh token of a saved token response when there is one, else
        /// through the login page with the credentials.
        /// </summary>
        public bool Link(string username, string password, string saved = "")
        {
            onConsole?.Invoke("SOLNOTECAuth0.Link");
            try
            {
                if (!string.IsNullOrEmpty(saved))
                {
                    lock (tokenLock)
                    {
                        refreshToken = (string)JObject.Parse(saved)["refresh_token"] ?? string.Empty;
                        if (refreshToken.Length > 0 && refresh())
                            return true;
                    }
                }
                string verifier = base64Url(RandomNumberGenerator.GetBytes(32));
                string state = base64Url(RandomNumberGenerator.GetBytes(16));
                Dictionary<string, string> query = new Dictionary<string, string>(authorizeExtra)
                {
                    ["response_type"] = "code",
                    ["client_id"] = clientId,
                    ["redirect_uri"] = redirect,
                    ["audience"] = audience,
                    ["scope"] = scope,
                    ["state"] = state,
                    ["code_challenge"] = base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))),
                    ["code_challenge_method"] = "S256"
                };
                string code;
                using (HttpClient page = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
                {
                    page.Timeout = TimeSpan.FromSeconds(timeout);
                    page.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", pageAgent);
                    Uri at = new Uri(domain, "authorize?" + string.Join("&", query.Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value ?? string.Empty))));
                    HttpResponseMessage response = follow(page, page.GetAsync(at).Result, ref at);
                    if (!response.IsSuccessStatusCode)
                    {
                        onError?.Invoke("authorize " + (int)response.StatusCode);
                        return false;
                    }
                    // The login page takes the credentials with the transaction state it was given.
                    FormUrlEncodedContent form = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["state"] = queryValue(at.Query, "state"),
                        ["username"] = username,
                        ["password"] = password
                    });
                    response = follow(page, page.PostAsync(at, form).Result, ref at);
                    int status = (int)response.StatusCode;
                    if (status >= 400 && status < 500)
                    {
                        onInvalidLogin?.Invoke();
                        return false;
                    }
                    code = at.OriginalString.StartsWith(redirect, StringComparison.Ordinal) && queryValue(at.OriginalString, "state") == state ? queryValue(at.OriginalString, "code") : string.Empty;
                    if (code.Length == 0)
                    {
                        onError?.Invoke("login " + status);
                        return false;
                    }
                }
                lock (tokenLock)
                {
                    return exchange(new Dictionary<string, string>
                    {
                        ["grant_type"] = "authorization_code",
                        ["client_id"] = clientId,
                        ["code"] = code,
                        ["code_verifier"] = verifier,
                        ["redirect_uri"] = redirect
                    });
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECAuth0.Link", e);
                onError?.Invoke(e.Message);
            }
            return false;
        }

        /// <summary>
        /// The access token, refreshed when it has expired or was invalidated; "" when there is none.
        /// </summary>
        public string access()
        {
            lock (tokenLock)
            {
                if (token.Length > 0 && DateTime.UtcNow < expires)
                    return token;
                onConsole?.Invoke("SOLNOTECAuth0.access refresh");
                if (refreshToken.Length == 0 || !refresh())
                    token = string.Empty;
                return token;
            }
        }

        public void invalidate()
        {
            lock (tokenLock)
                expires = DateTime.MinValue;
        }

        private bool refresh()
        {
            return exchange(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["client_id"] = clientId,
                ["refresh_token"] = refreshToken
            });
        }

        /// <summary>
        /// Posts a grant to the token endpoint and keeps the tokens it answers with.
        /// </summary>
        private bool exchange(Dictionary<string, string> grant)
        {
            try
            {
                Uri endpoint = new Uri(domain, "oauth/token");
                using (HttpClient client = new HttpClient())
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = new FormUrlEncodedContent(grant) })
                {
                    client.Timeout = TimeSpan.FromSeconds(timeout);
                    request.Headers.TryAddWithoutValidation("User-Agent", tokenAgent);
                    if (useDPoP)
                        request.Headers.TryAddWithoutValidation("DPoP", proof("POST", endpoint.AbsoluteUri));
                    HttpResponseMessage response = client.SendAsync(request).Result;
                    string body = response.Content.ReadAsStringAsync().Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        onError?.Invoke(grant["grant_type"] + " " + (int)response.StatusCode);
                        return false;
                    }
                    JObject answer = JObject.Parse(body);
                    token = (string)answer["access_token"] ?? string.Empty;
                    refreshToken = (string)answer["refresh_token"] ?? refreshToken;
                    expires = DateTime.UtcNow.AddSeconds(((int?)answer["expires_in"] ?? 0) - 30);
                    onToken?.Invoke(body);
                    return token.Length > 0;
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECAuth0.exchange", e);
                onError?.Invoke(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Follows the hosted pages' redirects; the redirect address itself is not fetched, only
        /// kept in at.
        /// </summary>
        private static HttpResponseMessage follow(HttpClient page, HttpResponseMessage response, ref Uri at)
        {
            for (int hop = 0; hop < 10 && (int)response.StatusCode / 100 == 3 && response.Headers.Location != null; hop++)
            {
                string location = response.Headers.Location.OriginalString;
                at = response.Headers.Location.IsAbsoluteUri || location.StartsWith("/") ? new Uri(at, location) : new Uri(location, UriKind.Relative);
                if (!at.IsAbsoluteUri || at.Scheme != Uri.UriSchemeHttp && at.Scheme != Uri.UriSchemeHttps)
                    break;
                response = page.GetAsync(at).Result;
            }
            return response;
        }

        private static string queryValue(string url, string name)
        {
            string query = url.Contains('?') ? url.Substring(url.IndexOf('?') + 1) : url.TrimStart('?');
            foreach (string pair in query.Split('&'))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                if (kv.Length == 2 && Uri.UnescapeDataString(kv[0]) == name)
                    return Uri.UnescapeDataString(kv[1].Replace('+', ' '));
            }
            return string.Empty;
        }

        /// <summary>
        /// A DPoP proof: a JWT signed with ES256 by this sign-in's own key, which it carries.
        /// </summary>
        private string proof(string method, string url)
        {
            ECParameters key = proofKey.ExportParameters(false);
            JObject header = new JObject
            {
                ["typ"] = "dpop+jwt",
                ["alg"] = "ES256",
                ["jwk"] = new JObject { ["kty"] = "EC", ["crv"] = "P-256", ["x"] = base64Url(key.Q.X), ["y"] = base64Url(key.Q.Y) }
            };
            JObject claims = new JObject
            {
                ["jti"] = Guid.NewGuid().ToString(),
                ["htm"] = method,
                ["htu"] = url,
                ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            string signed = base64Url(Encoding.UTF8.GetBytes(header.ToString(Formatting.None))) + "." + base64Url(Encoding.UTF8.GetBytes(claims.ToString(Formatting.None)));
            return signed + "." + base64Url(proofKey.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256));
        }

        private static string base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public void Dispose()
        {
            proofKey.Dispose();
        }
    }
}

// Stand-in for the host's HTTP helpers (Dazzle.BaseClassLibrary.Net): the page's fetch proxy, a plain
// GET, the TLS certificate a server presents, and URLs trimmed for logs; real requests with HttpClient.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Dazzle.Logger;

namespace Dazzle.BaseClassLibrary.Net
{
    /// <summary>
    /// A request the page asks the host to send: JSON { "url", "method", "headers": { name: value }, "body" }.
    /// The method defaults to GET; the body is sent as text when present.
    /// </summary>
    public class FetchParams
    {
        public string url { get; set; }

        public string method { get; set; }

        public Dictionary<string, string> headers { get; set; }

        public string body { get; set; }
    }

    public static class HTTPFetch
    {
        /// <summary>The request could not be built (no or bad URL, bad method or header).</summary>
        private const int ErrorInvalidRequest = 1;

        /// <summary>No answer: connection, TLS or DNS failure.</summary>
        private const int ErrorRequestFailed = 2;

        /// <summary>No answer within the timeout.</summary>
        private const int ErrorTimeout = 3;

        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>
        /// Answers { "status": int, "statusText", "headers": { name: value }, "body": text } for any
        /// answer of the server, or { "errorCode": int, "errorDescription" } when there was none.
        /// </summary>
        public static async Task<Dictionary<string, object>> Fetch(FetchParams fetchParams)
        {
            HttpRequestMessage request;
            try
            {
                request = CreateRequest(fetchParams);
            }
            catch (Exception ex)
            {
                Tracer.Web.Error($"Fetch: invalid request: {ex.Message}");
                return Failure(ErrorInvalidRequest, ex.Message);
            }

            using (request)
            {
                try
                {
                    using (HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var header in response.Headers.Concat(response.Content.Headers))
                        {
                            headers[header.Key] = string.Join(", ", header.Value);
                        }

                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        Tracer.Web.Trace($"Fetch: {request.Method} {UrlHandler.GetUrlForLogs(fetchParams.url)} answered {(int)response.StatusCode}.");
                        return new Dictionary<string, object>
                        {
                            { "status", (int)response.StatusCode },
                            { "statusText", response.ReasonPhrase },
                            { "headers", headers },
                            { "body", body }
                        };
                    }
                }
                catch (TaskCanceledException ex)
                {
                    Tracer.Web.Error($"Fetch: {UrlHandler.GetUrlForLogs(fetchParams.url)} timed out.");
                    return Failure(ErrorTimeout, ex.Message);
                }
                catch (Exception ex)
                {
                    Tracer.Web.Error($"Fetch: {UrlHandler.GetUrlForLogs(fetchParams.url)} failed: {ex.Message}");
                    return Failure(ErrorRequestFailed, ex.Message);
                }
            }
        }

        /// <summary>
        /// A plain GET: the body of a 2xx answer, or an empty string on any failure.
        /// </summary>
        public static string SendSimpleRequest(string url)
        {
            try
            {
                return Task.Run(async () =>
                {
                    using (HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            Tracer.Web.Error($"SendSimpleRequest: {UrlHandler.GetUrlForLogs(url)} answered {(int)response.StatusCode}.");
                            return string.Empty;
                        }

                        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Tracer.Web.Error($"SendSimpleRequest: {UrlHandler.GetUrlForLogs(url)} failed: {ex.Message}");
                return string.Empty;
            }
        }

        private static HttpRequestMessage CreateRequest(FetchParams fetchParams)
        {
            if (fetchParams == null || string.IsNullOrWhiteSpace(fetchParams.url))
            {
                throw new ArgumentException("No URL to fetch.");
            }

            string method = string.IsNullOrWhiteSpace(fetchParams.method) ? "GET" : fetchParams.method.Trim().ToUpperInvariant();
            var request = new HttpRequestMessage(new HttpMethod(method), new Uri(fetchParams.url, UriKind.Absolute));
            try
            {
                if (fetchParams.body != null)
                {
                    request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(fetchParams.body));
                }

                if (fetchParams.headers != null)
                {
                    foreach (var header in fetchParams.headers)
                    {
                        // Content headers (Content-Type, ...) are refused by the request headers and go with the body.
                        if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value)
                            && (request.Content == null || !request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value)))
                        {
                            throw new ArgumentException($"Header {header.Key} cannot be sent with this request.");
                        }
                    }
                }

                return request;
            }
            catch
            {
                request.Dispose();
                throw;
            }
        }

        private static Dictionary<string, object> Failure(int errorCode, string errorDescription)
        {
            return new Dictionary<string, object>
            {
                { "errorCode", errorCode },
                { "errorDescription", errorDescription }
            };
        }
    }

    public static class HttpCertFetch
    {
        /// <summary>
        /// Connects to the URL (through the proxy when one is given) and answers a copy of the
        /// certificate the server presents in the TLS handshake, or null when there is none.
        /// </summary>
        public static async Task<X509Certificate2> GetCertificate(string url, IWebProxy proxy)
        {
            X509Certificate2 serverCertificate = null;
            try
            {
                using (var handler = new HttpClientHandler())
                {
                    if (proxy != null)
                    {
                        handler.Proxy = proxy;
                        handler.UseProxy = true;
                    }

                    // Accepted only to capture it: the response itself is not used.
                    handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                    {
                        if (certificate != null && serverCertificate == null)
                        {
                            serverCertificate = X509CertificateLoader.LoadCertificate(certificate.RawData);
                        }

                        return true;
                    };

                    using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) })
                    using (var request = new HttpRequestMessage(HttpMethod.Head, new Uri(url, UriKind.Absolute)))
                    using (await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // A handshake that completed still gave its certificate.
                Tracer.Web.Trace($"GetCertificate: {UrlHandler.GetUrlForLogs(url)}: {ex.Message}");
            }

            return serverCertificate;
        }
    }

    public static class UrlHandler
    {
        /// <summary>
        /// The URL without user info, query and fragment; an empty string when it is not an absolute URL.
        /// </summary>
        public static string GetUrlForLogs(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                return string.Empty;
            }

            return uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);
        }
    }
}

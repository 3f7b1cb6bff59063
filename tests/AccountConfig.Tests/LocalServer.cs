/*
 * The constructor gets a free port by starting a TcpListener on port 0, reading the port and
 * stopping it, then serves that prefix with HttpListener. A background loop runs until the
 * listener is closed. The loop and the test thread share the request list and the answer map, so
 * every access to either is locked. Answers may be registered or replaced while the server runs.
 * Each one takes effect from the next request to its path.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace AccountConfig.Tests
{
    /// <summary>
    /// The test's own HTTP server on a free 127.0.0.1 port: it records each request and answers the
    /// status and body set for its path, or given for the request (404 for any other path).
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Answers are keyed by the exact AbsolutePath, with no query string. Registering the same
        /// path again replaces its answer.
        /// </summary>
        private readonly Dictionary<string, Func<Request, (int Status, string Body)>> answers = new Dictionary<string, Func<Request, (int, string)>>();
        private readonly List<Request> requests = new List<Request>();
        private bool isGacsService;
        private string savedGacsServiceUrl;

        public LocalServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // The prefix ends in "/", which HttpListener requires; AsGacsService relies on it when
            // it appends "gacs".
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // Serve is not awaited. It runs until Dispose closes the listener.
            Task.Run(Serve);
        }

        public string Url { get; }

        public Request[] Requests
        {
            // A copy is taken under the lock, so callers can enumerate it while Serve keeps
            // adding.
            get { lock (requests) { return requests.ToArray(); } }
        }

        public void Answer(string path, int status, string body)
        {
            // A fixed answer is wrapped as a function that ignores the request.
            Answer(path, request => (status, body));
        }

        public void Answer(string path, Func<Request, (int Status, string Body)> answer)
        {
            lock (answers)
            {
                answers[path] = answer;
            }
        }

        /// <summary>
        /// Turns base64 back into UTF-8 text; input that is not valid base64 throws
        /// FormatException.
        /// </summary>
        public static string Decode(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// Path matching is exact and ignores the query, as in the answer lookup.
        /// </summary>
        public Request[] RequestsTo(string path)
        {
            return Requests.Where(r => r.Path == path).ToArray();
        }

        /// <summary>
        /// Makes this server the GACS service (GACS_SERVICE_URL is {Url}gacs) until disposed.
        /// </summary>
        public LocalServer AsGacsService()
        {
            // The saved value may be null; restoring null removes the variable again.
            savedGacsServiceUrl = Environment.GetEnvironmentVariable("GACS_SERVICE_URL");
            Environment.SetEnvironmentVariable("GACS_SERVICE_URL", Url + "gacs");
            isGacsService = true;
            return this;
        }

        public void Dispose()
        {
            // Only an instance that took over GACS_SERVICE_URL puts the variable back.
            if (isGacsService)
            {
                Environment.SetEnvironmentVariable("GACS_SERVICE_URL", savedGacsServiceUrl);
            }

            // Closing the listener makes the pending GetContextAsync throw, which ends Serve.
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                HttpListenerRequest received = context.Request;
                // The body is read before recording, so Requests holds each request complete.
                var request = new Request { Method = received.HttpMethod, Path = received.Url.AbsolutePath, Query = received.QueryString, Headers = received.Headers };
                using (var reader = new StreamReader(received.InputStream, Encoding.UTF8))
                {
                    request.Body = await reader.ReadToEndAsync();
                }

                (int Status, string Body) answer;
                // The request is recorded before the answer lookup, so a request that gets a 404
                // is still listed.
                lock (requests)
                {
                    requests.Add(request);
                }

                lock (answers)
                {
                    answer = answers.TryGetValue(request.Path, out var found) ? found(request) : (404, string.Empty);
                }

                byte[] body = Encoding.UTF8.GetBytes(answer.Body);
                context.Response.StatusCode = answer.Status;
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                // Closing the response sends it; the loop then waits for the next request, so
                // requests are handled one at a time.
                context.Response.Close();
            }
        }

        public class Request
        {
            public string Method { get; set; }

            public string Path { get; set; }

            public NameValueCollection Query { get; set; }

            public NameValueCollection Headers { get; set; }

            public string Body { get; set; }
        }
    }
}

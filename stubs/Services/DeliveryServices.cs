// Stand-in for the delivery-services web services (Dazzle.DeliveryServicesClient.DeliveryServices): no
// sign-in happens here, so nothing is added to a request; each request really goes out with HttpClient
// (method, headers, content). The "secondary token" is the server's answer to the request that obtained
// it; the set keeps it and hands it back with its later requests.
using System;
using System.Net;
using System.Text;
using AuthmanLite;
using Dazzle.BaseClassLibrary.Net;
using Dazzle.DeliveryServicesClient.DeliveryServices.Requests;
using Dazzle.DeliveryServicesClient.DeliveryServices.Responses;
using Dazzle.Logger;
using Dazzle.Model.Authentication;

namespace Dazzle.DeliveryServicesClient.DeliveryServices
{
    /// <summary>
    /// A web service that sends a request on behalf of a signed-in store and answers the token the server gave.
    /// </summary>
    public interface IAuthenticatingDeliveryWebService
    {
        DSWebResponse SendAndReceiveWithToken(DSWebRequest request, bool forceAuthentication, out string token);
    }

    public class DeliveryServicesSet
    {
        private readonly IAuthenticatingDeliveryWebService webService;

        private string secondaryToken;

        public DeliveryServicesSet(IAuthenticatingDeliveryWebService webService)
        {
            this.webService = webService ?? throw new ArgumentNullException(nameof(webService));
        }

        public DSWebResponse GetSecondaryToken(DSWebRequest request, bool forceAuthentication, out string token)
        {
            Tracer.Web.Trace("GetSecondaryToken: asking the server for a secondary token.");
            DSWebResponse response = webService.SendAndReceiveWithToken(request, forceAuthentication, out token);
            secondaryToken = token;
            return response;
        }

        /// <summary>
        /// Hands back the token the set holds; a first request on a set that holds none obtains it.
        /// </summary>
        public DSWebResponse SendReceiveWithToken(DSWebRequest request, bool forceAuthentication, out string token)
        {
            if (string.IsNullOrEmpty(secondaryToken))
            {
                return GetSecondaryToken(request, forceAuthentication, out token);
            }

            token = secondaryToken;
            return webService.SendAndReceiveWithToken(request, forceAuthentication, out _);
        }
    }

    /// <summary>
    /// Sends requests for stores signed in through the in-app sign-in window.
    /// </summary>
    public class BasicAMLDeliveryWebService
    {
        private readonly AuthmanLiteController controller;

        public BasicAMLDeliveryWebService(AuthmanLiteController controller)
        {
            this.controller = controller;
        }

        internal DSWebResponse Send(DSWebRequest request, out string token)
        {
            return DSWebSender.Send(request, out token);
        }
    }

    public class AuthenticatingAMLDeliveryWebService : IAuthenticatingDeliveryWebService
    {
        private readonly BasicAMLDeliveryWebService basicService;

        public AuthenticatingAMLDeliveryWebService(BasicAMLDeliveryWebService basicService)
        {
            this.basicService = basicService ?? throw new ArgumentNullException(nameof(basicService));
        }

        public DSWebResponse SendAndReceiveWithToken(DSWebRequest request, bool forceAuthentication, out string token)
        {
            Tracer.Web.Trace($"AML: no sign-in session for {request.ReferenceUri} (forceAuthentication {forceAuthentication}); sending without one.");
            return basicService.Send(request, out token);
        }
    }

    /// <summary>
    /// Sends requests for stores signed in through the legacy authentication manager.
    /// </summary>
    public class BasicAuthManDeliveryWebService
    {
        internal DSWebResponse Send(DSWebRequest request, out string token)
        {
            return DSWebSender.Send(request, out token);
        }
    }

    public class AuthenticatingAuthManDeliveryWebService : IAuthenticatingDeliveryWebService
    {
        private readonly AuthManConnection connection;

        private readonly BasicAuthManDeliveryWebService basicService;

        public AuthenticatingAuthManDeliveryWebService(AuthManConnection connection, BasicAuthManDeliveryWebService basicService)
        {
            this.connection = connection;
            this.basicService = basicService ?? throw new ArgumentNullException(nameof(basicService));
        }

        public DSWebResponse SendAndReceiveWithToken(DSWebRequest request, bool forceAuthentication, out string token)
        {
            Tracer.Web.Trace($"AuthMan: no sign-in session for {request.ReferenceUri} (forceAuthentication {forceAuthentication}); sending without one.");
            return basicService.Send(request, out token);
        }
    }

    /// <summary>
    /// Sends a DSWebRequest with HttpClient. A failed request (no answer) throws; the token is then null.
    /// </summary>
    internal static class DSWebSender
    {
        private static readonly System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        internal static DSWebResponse Send(DSWebRequest request, out string token)
        {
            token = null;
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var method = request.Method == HttpMethod.POST ? System.Net.Http.HttpMethod.Post : System.Net.Http.HttpMethod.Get;
            using (var message = new System.Net.Http.HttpRequestMessage(method, request.Uri))
            {
                if (request.Content != null)
                {
                    message.Content = new System.Net.Http.ByteArrayContent(Encoding.UTF8.GetBytes(request.Content));
                    if (request.ContentType == ContentType.Json)
                    {
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", "application/json");
                    }
                }

                foreach (string name in request.Headers.AllKeys)
                {
                    string value = request.Headers[name];
                    if (message.Headers.TryAddWithoutValidation(name, value))
                    {
                        continue;
                    }

                    // A content header (Content-Type, ...): it replaces the one the content type gave.
                    if (message.Content != null)
                    {
                        message.Content.Headers.Remove(name);
                        message.Content.Headers.TryAddWithoutValidation(name, value);
                    }
                    else
                    {
                        Tracer.Web.Trace($"DSWebRequest: header {name} is dropped: the request has no content.");
                    }
                }

                Tracer.Web.Trace($"DSWebRequest: {method} {UrlHandler.GetUrlForLogs(request.Uri.AbsoluteUri)}");
                using (var response = httpClient.SendAsync(message).GetAwaiter().GetResult())
                {
                    byte[] content = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    if (response.IsSuccessStatusCode)
                    {
                        token = Encoding.UTF8.GetString(content).Trim();
                    }

                    Tracer.Web.Trace($"DSWebRequest: {UrlHandler.GetUrlForLogs(request.Uri.AbsoluteUri)} answered {(int)response.StatusCode}.");
                    return new DSWebResponse(response.StatusCode, content, token);
                }
            }
        }
    }
}

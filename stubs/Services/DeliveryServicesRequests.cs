// Stand-in for the delivery-services client's request type (Dazzle.DeliveryServicesClient.DeliveryServices.Requests):
// what one HTTP request carries; the web services in DeliveryServices.cs send it with HttpClient.
using System;
using System.Net;

namespace Dazzle.DeliveryServicesClient.DeliveryServices.Requests
{
    public enum HttpMethod
    {
        GET,
        POST
    }

    /// <summary>
    /// The type of the request's content; None sends it without one (unless a Content-Type header is set).
    /// </summary>
    public enum ContentType
    {
        None,
        Json
    }

    public class DSWebRequest
    {
        public DSWebRequest(Uri uri)
        {
            Uri = uri ?? throw new ArgumentNullException(nameof(uri));
        }

        /// <summary>
        /// A copy of another request: its URI, method, reference URI, content and headers.
        /// </summary>
        public DSWebRequest(DSWebRequest other)
        {
            Uri = other.Uri;
            Method = other.Method;
            ReferenceUri = other.ReferenceUri;
            ContentType = other.ContentType;
            Content = other.Content;
            Headers.Add(other.Headers);
        }

        internal Uri Uri { get; }

        public HttpMethod Method { get; set; }

        /// <summary>
        /// The store the request is made for (whose sign-in would authenticate it).
        /// </summary>
        public Uri ReferenceUri { get; set; }

        public ContentType ContentType { get; set; }

        public string Content { get; set; }

        public WebHeaderCollection Headers { get; } = new WebHeaderCollection();
    }
}

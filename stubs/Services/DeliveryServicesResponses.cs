// Stand-in for the delivery-services client's response type (Dazzle.DeliveryServicesClient.DeliveryServices.Responses):
// the status, body and token of one answer.
using System.Net;
using System.Text;

namespace Dazzle.DeliveryServicesClient.DeliveryServices.Responses
{
    public class DSWebResponse
    {
        internal DSWebResponse(HttpStatusCode status, byte[] content, string token)
        {
            Status = status;
            Content = content;
            Token = token;
        }

        public HttpStatusCode Status { get; }

        public byte[] Content { get; }

        /// <summary>
        /// The secondary token: the answer's body text, trimmed, for a 2xx answer; null otherwise.
        /// </summary>
        public string Token { get; }

        /// <summary>
        /// The body as UTF-8 text.
        /// </summary>
        public override string ToString()
        {
            return Content == null ? string.Empty : Encoding.UTF8.GetString(Content);
        }
    }
}

// Stand-in for the native networking library's URL type (CtxNetworking.CLI): an absolute URL parsed
// once; the GACS client replacement reads it back through ToString().
using System;

namespace CtxNetworking.CLI
{
    public class UrlComponentsCLI
    {
        private readonly Uri uri;

        /// <summary>
        /// Throws (ArgumentNullException, UriFormatException) when the text is not an absolute URL.
        /// </summary>
        public UrlComponentsCLI(string url)
        {
            uri = new Uri(url, UriKind.Absolute);
        }

        public override string ToString()
        {
            return uri.OriginalString;
        }
    }
}

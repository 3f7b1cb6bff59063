/*
 * Holds the parts of one HTTP-style request as settable, nullable properties: URL, method, headers
 * and raw body bytes.
 */
using System.Collections.Generic;
using System.IO.Pipes;

namespace UpdaterServiceUtility.Models
{
    public class GacsIpcMessage
    {
        public string? Url {  get; set; }
        public string? Method { get; set; }
        public Dictionary<string, string>? Headers { get; set; }
        public byte[]? Body { get; set; }
    }
}

using Newtonsoft.Json;

namespace AccountConfig.SessionRecording
{
    /// <summary>
    /// Generic header for all the messages sent from CWA to SR agent.
    /// </summary>
    public class CwaToSraBaseMsg
    {
        /// <summary>
        /// MessageId.
        /// </summary>
        [JsonProperty(PropertyName = "messageId")]
        public CwaToSraMessages MessageId { get; set; }
    }
}

using Newtonsoft.Json;
namespace AccountConfig.SessionRecording
{
    /// <summary>
    /// Indicates messages that are sent from SRA to CWA over session recording sockets.
    /// </summary>
    public class SraToCwaMsg
    {
        /// <summary>
        /// Message id indicating what message is being sent.
        /// This property is required - all messages must have an identifier indicating what type of message it is.
        /// </summary>
        [JsonProperty(PropertyName = "messageId")]
        public SraToCwaMessages MessageId { get; set; }
    }

    /// <summary>
    /// Used to inform CWA of new store URLs with correlation IDs.
    /// </summary>
    public class SraToCwaStoreInfoMsg : SraToCwaMsg
    {
        /// <summary>
        /// Opaque ID that CWA should send back unaltered in AddStoreWeblinkDeviceInfoToCwaMsg.
        /// This property is required.
        /// </summary>
        [JsonProperty(PropertyName = "correlationId")]
        public string CorrelationId { get; set; }
        /// <summary>
        /// URL that that was added to the session recording settings, represents a Store's URL which has self-service session recording enabled.
        /// This property is required.
        /// </summary>
        [JsonProperty(PropertyName = "storeUrl")]
        public string StoreUrl { get; set; }
    }
}

namespace AccountConfig.SessionRecording
{
    /// <summary>
    /// Generic class for the any messages other than G2P heartbeat and G2P exit.
    /// </summary>
    public class CwaToSraMsg<T> : CwaToSraBaseMsg
    {
        /// <summary>
        /// Correlation Id.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "correlationId")]
        public string CorrelationId { get; set; }

        /// <summary> 
        /// Store URLs. 
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "storeUrl")] 
        public string StoreUrl { get; set; }

        /// <summary>
        /// Payload.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "payload")] 
        public T Payload { get; set; }
    }
}

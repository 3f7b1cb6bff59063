using Newtonsoft.Json;

namespace AccountConfig.SessionRecording
{
    /// <summary>
    /// Cwa to SR agent message for SR agent exits.
    /// </summary>
    public class CwaToSraExitMsg
    {
        /// <summary>
        /// Activity type.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public ActivityType ActivityType { get; set; }

        /// <summary>
        /// Reason of the SR agent exit.
        /// </summary>
        [JsonProperty(PropertyName = "reason")]
        public string Reason { get; set; }
    }
}

/*
 * Binds JSON of the form company.sites, keeping each site as a loose string-to-object dictionary.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AccountConfig
{
    public class GacsUrlMapping
    {
        [JsonProperty("company")]
        public Company Company { get; set; }
    }

    public class Company
    {
        [JsonProperty("sites")]
        public List<Dictionary<string, object>> Sites { get; set; }
    }
}

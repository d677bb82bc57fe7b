/*
 * Speaker data from JSON. presentation_id has no attribute, so Json.NET matches it by name.
 */
using Newtonsoft.Json;

namespace pelroVo.Models
{
    public class Speaker
    {
        [JsonProperty("_id")]
        public string _id { get; set; }

        [JsonProperty("name")]
        public string name { get; set; }

        [JsonProperty("picture")]
        public string picture { get; set; }
        public string presentation_id { get; set; }
    }
}

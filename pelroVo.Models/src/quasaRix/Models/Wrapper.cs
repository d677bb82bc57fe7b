/*
 * JSON envelope with a numeric statusCode, a message, and a data field held as a plain string.
 */
using Newtonsoft.Json;

namespace quasaRix.Models
{
    internal class Wrapper
    {
        [JsonProperty("statusCode")]
        public int statusCode { get; set; }

        [JsonProperty("message")]
        public string message { get; set; }

        [JsonProperty("data")]
        public string data { get; set; }
    }
}

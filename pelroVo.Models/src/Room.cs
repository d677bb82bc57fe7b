/*
 * Room data read from JSON, with each property matched to its JsonProperty name.
 */
using Newtonsoft.Json;

namespace pelroVo.Models
{
    public class Room
    {
        [JsonProperty("_id")]
        public string _id { get; set; }

        [JsonProperty("name")]
        public string name { get; set; }

        [JsonProperty("login")]
        public string login { get; set; }

        [JsonProperty("user_id")]
        public string user_id { get; set; }
    }
}

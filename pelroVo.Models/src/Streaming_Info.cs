/*
 * Streaming settings read from the nested "room_streaming" JSON object. Each property maps to its
 * camel-case JsonProperty name.
 */
using Newtonsoft.Json;

namespace pelroVo.Models
{
    public class Streaming_Info
    {
        [JsonProperty("streamingUrl")]
        public string streamingUrl { get; set; }

        [JsonProperty("streamingLogin")]
        public string streamingLogin { get; set; }

        [JsonProperty("streamingPassword")]
        public string streamingPassword { get; set; }

        [JsonProperty("streamingPlaybackUrl")]
        public string streamingPlaybackUrl { get; set; }
    }
}

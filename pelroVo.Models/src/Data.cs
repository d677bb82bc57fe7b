/*
 * Root object that Newtonsoft.Json fills from a payload holding presentations, speakers and events
 * arrays, each matched by its JsonProperty name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace pelroVo.Models
{
    internal class Data
    {
        [JsonProperty("presentations")]
        public IList<Presentation> presentations { get; set; }

        [JsonProperty("speakers")]
        public IList<Speaker> speakers { get; set; }

        [JsonProperty("events")]
        public IList<Event> events { get; set; }
    }
}

/*
 * Event data read from JSON, plus a comparer that orders events by start time.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace pelroVo.Models
{
    public class Event
    {
        [JsonProperty("agreementMandatory")]
        public bool agreementMandatory { get; set; }

        [JsonProperty("_id")]
        public string _id { get; set; }

        [JsonProperty("name")]
        public string name { get; set; }

        [JsonProperty("slug")]
        public string slug { get; set; }

        [JsonProperty("logo")]
        public string logo { get; set; }

        [JsonProperty("start")]
        public DateTime start { get; set; }

        [JsonProperty("end")]
        public DateTime end { get; set; }

        /// <summary>
        /// With no JsonProperty attribute, Json.NET matches this by its property name, and it stays
        /// null when the payload lacks it.
        /// </summary>
        public string logo_url { get; set; }
    }

    internal class Event_Start_Date_Comparer : IComparer<Event>
    {
        /// <summary>
        /// Orders by start ascending: an event starting earlier gives a negative result, and equal
        /// starts give 0. A null event throws.
        /// </summary>
        public int Compare(Event ev1, Event ev2)
        {
            return ev1.start.CompareTo(ev2.start);
        }
    }
}

/*
 * Presentation data read from JSON. Some properties also carry LINQ to SQL Column attributes that
 * give a column name and database type. Mutable status fields (ppt status, progress, recorded,
 * uploaded, deleted, upload error and progress) raise PropertyChanged with their own names when
 * set. The numeric status fields start at -1, so an unset value is distinct from 0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Linq.Mapping;
using Newtonsoft.Json;

namespace pelroVo.Models
{
    public class Presentation : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [JsonProperty("ppt")]
        public IList<dynamic> ppt { get; set; }

        /// <summary>
        /// Nested object mapped from the "room_streaming" field. It is null when the payload omits
        /// it.
        /// </summary>
        [JsonProperty("room_streaming")]
        public Streaming_Info room_Streaming { get; set; }

        /// <summary>
        /// Column maps this property to a "status" TEXT column for LINQ to SQL. The other Column
        /// attributes do the same for their names.
        /// </summary>
        [JsonProperty("status")]
        [Column(Name = "status", DbType = "TEXT")]
        public string status { get; set; }

        [JsonProperty("_id")]
        [Column(Name = "presentation_id", DbType = "VARCHAR(255)")]
        public string _id { get; set; }

        [JsonProperty("name")]
        [Column(Name = "name", DbType = "VARCHAR(255)")]
        public string name { get; set; }

        /// <summary>
        /// Json.NET parses the JSON date into a DateTime. If the field is missing, it keeps
        /// DateTime's default value.
        /// </summary>
        [JsonProperty("date")]
        public DateTime date { get; set; }

        [JsonProperty("time")]
        public string time { get; set; }

        [JsonProperty("room_id")]
        [Column(Name = "room_id", DbType = "VARCHAR(255)")]
        public string room_id { get; set; }

        [JsonProperty("speaker_id")]
        public string speaker_id { get; set; }

        [JsonProperty("event_id")]
        [Column(Name = "event_id", DbType = "VARCHAR(255)")]
        public string event_id { get; set; }

        [JsonProperty("user_id")]
        public string user_id { get; set; }

        [JsonProperty("room_name")]
        public string room_name { get; set; }

        /// <summary>
        /// url and local_file_path have no JsonProperty, so Json.NET can still fill them only from
        /// fields with the same names.
        /// </summary>
        public string url { get; set; }

        public string local_file_path { get; set; }

        private string mPPT_Status;

        public string ppt_status
        {
            get => mPPT_Status;
            set
            {
                mPPT_Status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ppt_status"));
            }
        }

        /// <summary>
        /// A float starting at -1, so "no progress reported" differs from 0 percent.
        /// </summary>
        private float mProgress = -1;

        public float progress
        {
            get => mProgress;
            set
            {
                mProgress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("progress"));
            }
        }

        /// <summary>
        /// recorded, uploaded and deleted are ints that start at -1 rather than 0, and each setter
        /// notifies on every assignment.
        /// </summary>
        private int mRecorded = -1;

        public int recorded
        {
            get => mRecorded;
            set
            {
                mRecorded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("recorded"));
            }
        }

        private int mUploaded = -1;

        public int uploaded
        {
            get => mUploaded;
            set
            {
                mUploaded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("uploaded"));
            }
        }

        private int mDeleted = -1;

        public int deleted
        {
            get => mDeleted;
            set
            {
                mDeleted = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("deleted"));
            }
        }

        private string mUpload_Error;

        public string upload_error
        {
            get => mUpload_Error;
            set
            {
                mUpload_Error = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("upload_error"));
            }
        }

        /// <summary>
        /// Held as a string here, unlike the int upload progress on Record and List_Presentation.
        /// </summary>
        private string mUpload_Progress;

        public string upload_progress
        {
            get => mUpload_Progress;
            set
            {
                mUpload_Progress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("upload_progress"));
            }
        }
    }
}

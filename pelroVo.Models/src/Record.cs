/*
 * One stored recording of a presentation. It holds ids, the file names it produced, its creation
 * time, video length and folder size, and gives formatted text for those last two.
 * List_Presentation picks a record by id and reads its file fields. Plain auto-properties raise no
 * events. Only the upload state properties notify, through Raise_Event.
 */
using System;
using System.ComponentModel;
using System.Data.Linq.Mapping;

namespace pelroVo.Models
{
    public class Record : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Matched by List_Presentation.selected_Record_Id, which selects the last record with this
        /// id.
        /// </summary>
        public int id { get; set; }
        public string presentation_Id { get; set; }
        public string event_Id { get; set; }
        public string room_Id { get; set; }
        public string local_Path { get; set; }

        public string presentation_File { get; set; }
        public string speaker_Video_File { get; set; }
        public string presentation_Video_File { get; set; }
        public string timings_File { get; set; }
        /// <summary>
        /// Returned by List_Presentation.record_Datetime for the selected record.
        /// </summary>
        public DateTime created_At { get; set; }
        public bool selected { get; set; }
        public long video_length { get; set; }

        /// <summary>
        /// -1 gives an empty string. Above 60 it splits into minutes and seconds, so 125 gives
        /// "2min 5s". A value of 60 or less stays in seconds: 60 gives "60s" and 0 gives "0s".
        /// </summary>
        public string video_length_as_string
        {
            get
            {
                if (video_length == -1)
                    return "";
                else
                {
                    // Integer division drops the remainder. Subtracting whole minutes times 60
                    // leaves the seconds, so for 125 that is 125 - 2*60 = 5.
                    if (video_length > 60)
                        return string.Format("{0}min {1}s", (int)(video_length / 60), video_length - (int)(video_length / 60) * 60); // Lenght in seconds, remove minutes, leave seconds
                    else
                        return string.Format("{0}s", video_length);
                }
            }
        }

        public string tag { get; set; }

        private string mUploaded;

        public string uploaded
        {
            get => mUploaded;
            set
            {
                mUploaded = value;
                Raise_Event("uploaded");
            }
        }

        private int mUpload_Status = 0;

        public int upload_Status
        {
            get => mUpload_Status;
            set
            {
                mUpload_Status = value;
                Raise_Event("upload_Status");
            }
        }

        private string mUpload_Step;

        public string upload_Step
        {
            get => mUpload_Step;
            set
            {
                mUpload_Step = value;
                Raise_Event("upload_Step");
            }
        }

        private int mUpload_Progress;

        public int upload_Progress
        {
            get => mUpload_Progress;
            set
            {
                mUpload_Progress = value;
                Raise_Event("upload_Progress");
            }
        }

        private string mUpload_Error;

        public string upload_Error
        {
            get => mUpload_Error;
            set
            {
                mUpload_Error = value;
                Raise_Event("upload_Error");
            }
        }

        public long directory_size { get; set; }

        /// <summary>
        /// 0 gives an empty string. The thresholds are strictly greater-than, so exactly 1024 shows
        /// as "1024 octets". 1536 gives 1.5 Ko and 5,242,880 gives 5 Mo. Values are rounded to two
        /// decimals, and the decimal separator follows the current culture.
        /// </summary>
        public string directory_size_as_string
        {
            get
            {
                if (directory_size == 0)
                    return "";
                else if (directory_size > 1024 * 1024 * 1024)
                {
                    return string.Format("{0} Go", Math.Round(1.0 * directory_size / 1073741824, 2));
                }
                else if (directory_size > 1024 * 1024)
                {
                    return string.Format("{0} Mo", Math.Round(1.0 * directory_size / 1048576, 2));
                }
                else if (directory_size > 1024)
                {
                    return string.Format("{0} Ko", Math.Round(1.0 * directory_size / 1024, 2));
                }
                else
                {
                    return string.Format("{0} octets", directory_size);
                }
            }
        }

        private void Raise_Event(string fieldName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(fieldName));
        }
    }
}

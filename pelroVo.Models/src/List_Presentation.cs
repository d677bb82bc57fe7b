/*
 * Bindable row model for one presentation. Four ids are fixed by the constructor, display and
 * upload-state strings raise PropertyChanged when set, and it keeps a list of Record objects, one
 * of which may be selected. Setting selected_Record_Id finds that id in the current list and
 * stores its position, and the file, path and date getters then read that record. Records must be
 * added through Add_Record or the records setter before the id is set, because the stored position
 * is not recomputed afterwards. With no valid selection those getters log and throw, except
 * record_Datetime and presentation_File, which fall back when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using pelroVo.Basics;
using pelroVo.Translation;

namespace pelroVo.Models
{
    public class List_Presentation : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set only by the constructor. No property writes it, so it stays fixed for the object's
        /// lifetime, as do event, room and speaker ids.
        /// </summary>
        private string mPresentation_Id;

        private int mImage_Index = 0;

        private string mImage_Name;

        private string mName;

        private string mDate;

        private string mTime;

        private string mSpeaker;

        private string mFile_Status;

        /// <summary>
        /// Starts as an empty string rather than null, so a binding shows nothing until the first
        /// assignment.
        /// </summary>
        private string mRecorded = "";

        private string mUploaded;

        private string mUpload_Step;

        private int mUpload_Progress;

        private string mUpload_Error;

        private string mEvent_Id;

        private string mRoom_Id;

        private string mRoom_Name;

        private string mSpeaker_Id;

        private object mSpeaker_Avatar;

        /// <summary>
        /// Position in mRecords of the selected record. -1 means none, and every record-backed
        /// getter throws on it unless the list is empty and the getter has a fallback. It is only
        /// written by the selected_Record_Id setter.
        /// </summary>
        private int mSelected_Record_Index = -1;
        /// <summary>
        /// Defaults to 0 while the index stays -1, so even a record whose id is 0 is not selected
        /// until the setter runs.
        /// </summary>
        private int mSelected_Record_Id = 0;

        /// <summary>
        /// Read and written directly by uploaded_Record_Id, with no lookup against mRecords.
        /// </summary>
        private int mUploaded_Record_Index = -1;

        private int mUpload_Status = 0;

        /// <summary>
        /// default for a string is null, so this starts null like the other unset strings.
        /// </summary>
        private string mPresentation_File_Datetime_As_String = default;
        private string mPresentation_File_Download_Datetime;
        private string mPresentation_File_Download_Size;

        private bool mPpt_Should_Be_Uploaded = false;

        /// <summary>
        /// Used by presentation_File as the file-name source when there are no records.
        /// </summary>
        private string mPresentation_File_On_Website;

        private string mPresentation_File_AWS_Key;

        /// <summary>
        /// Starts as an empty list so nb_Records and the bound checks work without null tests. The
        /// records setter can replace it.
        /// </summary>
        private List<Record> mRecords = new List<Record>();

        /// <summary>
        /// Stores the four ids as given, without checking them. Every other value is filled in
        /// later through the properties.
        /// </summary>
        public List_Presentation(string pRoom_Id, string pEvent_Id, string pPresentation_Id, string pSpeaker_Id)
        {
            mRoom_Id = pRoom_Id;
            mEvent_Id = pEvent_Id;
            mPresentation_Id = pPresentation_Id;
            mSpeaker_Id = pSpeaker_Id;
        }

        public string presentation_Id => mPresentation_Id;

        public string event_Id => mEvent_Id;

        public string room_Id => mRoom_Id;

        /// <summary>
        /// Counts whichever list mRecords currently holds, including one assigned through the
        /// records setter.
        /// </summary>
        public int nb_Records => mRecords.Count;

        /// <summary>
        /// This setter, like those of presentation_File_On_Website and presentation_File_AWS_Key,
        /// raises no PropertyChanged, so bound views do not refresh when it changes.
        /// </summary>
        public string room_Name
        {
            get => mRoom_Name;
            set => mRoom_Name = value;
        }

        public string speaker_Id => mSpeaker_Id;

        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the new value equals the old one.
        /// The same holds for the other notifying setters.
        /// </summary>
        public object speaker_Avatar
        {
            get => mSpeaker_Avatar;
            set
            {
                mSpeaker_Avatar = value;
                Raise_Event("speaker_Avatar");
            }
        }

        public int image_Index
        {
            get => mImage_Index;
            set
            {
                mImage_Index = value;
                Raise_Event("image_Index");
            }
        }

        public string image_Name
        {
            get => mImage_Name;
            set
            {
                mImage_Name = value;
                Raise_Event("image_Name");
            }
        }

        public string name
        {
            get => mName;
            set
            {
                mName = value;
                Raise_Event("name");
            }
        }

        public string date
        {
            get => mDate;
            set
            {
                mDate = value;
                Raise_Event("date");
            }
        }

        public string time
        {
            get => mTime;
            set
            {
                mTime = value;
                Raise_Event("time");
            }
        }

        public string file_Status
        {
            get => mFile_Status;
            set
            {
                mFile_Status = value;
                Raise_Event("file_Status");
            }
        }

        public string presentation_File_On_Website
        {
            get => mPresentation_File_On_Website;
            set => mPresentation_File_On_Website = value;
        }

        public string presentation_File_AWS_Key
        {
            get => mPresentation_File_AWS_Key;
            set => mPresentation_File_AWS_Key = value;
        }

        public string presentation_File_Datetime_As_String
        {
            get => mPresentation_File_Datetime_As_String;
            set
            {
                mPresentation_File_Datetime_As_String = value;
                Raise_Event("presentation_File_Datetime_As_String");
            }

        }

        /// <summary>
        /// Creation time of the selected record. With an empty list it returns DateTime.MinValue.
        /// Otherwise it needs a valid index: with 3 records and index -1 it logs and throws.
        /// </summary>
        public DateTime record_Datetime
        {
            get
            {
                if (mRecords.Count == 0)
                    return DateTime.MinValue;
                else
                {
                    // Both bounds are checked because the index can be -1 after a failed lookup,
                    // or past the end if the list was replaced or shrank after selection.
                    if (mSelected_Record_Index < 0 || mSelected_Record_Index >= mRecords.Count)
                    {
                        // Logs before throwing, so the message reaches the log even when a caller
                        // catches the exception.
                        Log_Helper.Error(string.Format(Strings.INVALID_SELECTED_RECORD, mSelected_Record_Index, mRecords.Count, mSelected_Record_Index));
                        throw new Exception(string.Format(Strings.INVALID_SELECTED_RECORD, mSelected_Record_Index, mRecords.Count, mSelected_Record_Index));
                    }
                    return mRecords[mSelected_Record_Index].created_At;
                }
            }
        }

        public string presentation_File_Download_Datetime
        {
            get => mPresentation_File_Download_Datetime;
            set
            {
                mPresentation_File_Download_Datetime = value;
                Raise_Event("presentation_File_Download_Datetime");
            }
        }

        public string presentation_File_Download_Size
        {
            get => mPresentation_File_Download_Size;
            set
            {
                mPresentation_File_Download_Size = value;
                Raise_Event("presentation_File_Download_Size");
            }
        }

        public string speaker
        {
            get => mSpeaker;
            set
            {
                mSpeaker = value;
                Raise_Event("speaker");
            }
        }

        public string recorded
        {
            get => mRecorded;
            set
            {
                mRecorded = value;
                Raise_Event("recorded");
            }
        }

        public string uploaded
        {
            get => mUploaded;
            set
            {
                mUploaded = value;
                Raise_Event("uploaded");
            }
        }

        public int upload_Status
        {
            get => mUpload_Status;
            set
            {
                mUpload_Status = value;
                Raise_Event("upload_Status");
            }
        }

        public string upload_Step
        {
            get => mUpload_Step;
            set
            {
                mUpload_Step = value;
                Raise_Event("upload_Step");
            }
        }

        public int upload_Progress
        {
            get => mUpload_Progress;
            set
            {
                mUpload_Progress = value;
                Raise_Event("upload_Progress");
            }
        }

        public string upload_Error
        {
            get => mUpload_Error;
            set
            {
                mUpload_Error = value;
                Raise_Event("upload_Error");
            }
        }

        /// <summary>
        /// Stores the id, then searches the list from the end, so with duplicate ids the last match
        /// wins. For ids [4, 7, 7], setting 7 gives index 2, and setting 9 gives -1, after which
        /// the record getters throw. The index is resolved only here.
        /// </summary>
        public int selected_Record_Id
        {
            get => mSelected_Record_Id;
            set
            {
                mSelected_Record_Id = value;
                mSelected_Record_Index = mRecords.FindLastIndex(rec => rec.id == value);
                Raise_Event("selected_Record_Id");
            }
        }

        /// <summary>
        /// Returns and stores mUploaded_Record_Index as it is.
        /// </summary>
        public int uploaded_Record_Id
        {
            get => mUploaded_Record_Index;
            set
            {
                mUploaded_Record_Index = value;
                Raise_Event("uploaded_Record_Id");
            }
        }

        /// <summary>
        /// Unlike record_Datetime, there is no empty-list fallback: with zero records the index can
        /// only be -1, so this always throws. speaker_Video_File, presentation_Video_File and
        /// timings_File behave the same way.
        /// </summary>
        public string local_Path
        {
            get
            {
                if (mSelected_Record_Index < 0 || mSelected_Record_Index >= mRecords.Count)
                {
                    Log_Helper.Error(string.Format(Strings.INVALID_SELECTED_RECORD, mSelected_Record_Index, mRecords.Count, mSelected_Record_Index));
                    throw new Exception(string.Format(Strings.INVALID_SELECTED_RECORD, mSelected_Record_Index, mRecords.Count, mSelected_Record_Index));
                }
                return mRecords[mSelected_Record_Index].local_Path;
            }
        }

        public string speaker_Video_File
        {
            get
            {
                if (mSelected_Record_Index < 0 || mSelected_Record_Index >= mRecords.Count)
                {
                    Log_Helper.Error(string.Format(Strings.INVALID_SELECTED_RECORD, mSelected_Record_Index, mRecords.Count, mSelected_Record_Index));
                    throw new Exception(string.Format(Strings.INVALID_SELECTED_RECORD, mSelected_Record_Index, mRecords.Count, mSelected_Record_Index));
                }
                return mRecords[mSelected_Record_Index].speaker_Video_File;
            }
        }

        public string presentation_Video_File
        {
            get
            {
                if (mSelected_Record_Index < 0 || mSelected_Record_Index >= mRecords.Count)
                {
                    Log_Helper.Error(string.Format(Strings.INVALID_SELECTED_RECORD, mSelected_Record_Index, mRecords.Count, mSelected_Record_Index));
                    throw new Exception(string.Format(Strings.INVALID_SELECTED_RECORD, mSelected_Record_Index, mRecords.Count, mSelected_Record_Index));
                }
                return mRecords[mSelected_Record_Index].presentation_Video_File;
            }
        }

        /// <summary>
        /// With no records it returns only the last path segment of presentation_File_On_Website,
        /// for example "docs/deck.pptx" gives "deck.pptx", and a null value gives null. Otherwise
        /// it reads the selected record and throws on an invalid index.
        /// </summary>
        public string presentation_File
        {
            get
            {
                if (mRecords.Count == 0)
                    return Path.GetFileName(presentation_File_On_Website);
                else
                {
                    if (mSelected_Record_Index < 0 || mSelected_Record_Index >= mRecords.Count)
                    {
                        Log_Helper.Error(string.Format(Strings.INVALID_SELECTED_RECORD, mSelected_Record_Index, mRecords.Count, mSelected_Record_Index));
                        throw new Exception(string.Format(Strings.INVALID_SELECTED_RECORD, mSelected_Record_Index, mRecords.Count, mSelected_Record_Index));
                    }
                    return mRecords[mSelected_Record_Index].presentation_File;
                }
            }
        }

        public string timings_File
        {
            get
            {
                if (mSelected_Record_Index < 0 || mSelected_Record_Index >= mRecords.Count)
                {
                    Log_Helper.Error(string.Format(Strings.INVALID_SELECTED_RECORD, mSelected_Record_Index, mRecords.Count, mSelected_Record_Index));
                    throw new Exception(string.Format(Strings.INVALID_SELECTED_RECORD, mSelected_Record_Index, mRecords.Count, mSelected_Record_Index));
                }
                return mRecords[mSelected_Record_Index].timings_File;
            }
        }

        public bool ppt_Should_Be_Uploaded
        {
            get => mPpt_Should_Be_Uploaded;
            set
            {
                mPpt_Should_Be_Uploaded = value;
                Raise_Event("ppt_sould_be_uploaded");
            }
        }

        /// <summary>
        /// The getter hands out the live list, so callers' changes affect nb_Records and the
        /// selection checks. The setter swaps the list without updating mSelected_Record_Index and
        /// without raising PropertyChanged.
        /// </summary>
        public List<Record> records
        {
            get => mRecords;
            set => mRecords = value;
        }

        /// <summary>
        /// Appends without raising PropertyChanged and without touching the selected index.
        /// Duplicate ids are accepted.
        /// </summary>
        public void Add_Record(Record pRecord)
        {
            mRecords.Add(pRecord);
        }

        /// <summary>
        /// The null-conditional call makes this a no-op when nothing is subscribed.
        /// </summary>
        private void Raise_Event(string fieldName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(fieldName));
        }

    }
}

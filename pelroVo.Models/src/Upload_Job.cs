/*
 * Bundles the values one upload works with: room, event and presentation ids and name, a bearer
 * token, a folder, and the presentation file and both video file names. It also carries
 * thumbnails, an S3_Token, and an id and token for each of the two videos. Every member is a plain
 * get/set pair over a private field, with no validation, defaults or notification, so reference
 * fields stay null until assigned. Nothing here enforces which values must be set before use, so
 * callers have to fill each one they later read.
 */
using System.Collections.Generic;

namespace pelroVo.Models
{
    internal class Upload_Job
    {
        private string mRoom_Id;

        private string mEvent_Id;

        private string mPresentation_Id;

        private string mPresentation_Name;

        /// <summary>
        /// Stored as given, with no prefix added or checked.
        /// </summary>
        private string mBearer_Token;

        private string mFolder;

        private string mPresentation_Filename;

        private string mPresentation_Video_Filename;

        private string mSpeaker_Video_Filename;

        /// <summary>
        /// Never initialised here, so it stays null until a list is assigned through thumbnails.
        /// </summary>
        private List<Thumbnail> mThumbnails;

        /// <summary>
        /// One token object per job, with the fields listed on S3_Token.
        /// </summary>
        private S3_Token mS3_Token;

        /// <summary>
        /// Presentation and speaker videos each have an id and token pair, set independently.
        /// </summary>
        private string mPresentation_Video_Id;

        private string mPresentation_Video_Token;

        private string mSpeaker_Video_Id;

        private string mSpeaker_Video_Token;

        public string room_Id
        {
            get => mRoom_Id;
            set => mRoom_Id = value;
        }

        public string event_Id
        {
            get => mEvent_Id;
            set => mEvent_Id = value;
        }

        public string presentation_Id
        {
            get => mPresentation_Id;
            set => mPresentation_Id = value;
        }

        public string bearer_Token
        {
            get => mBearer_Token;
            set => mBearer_Token = value;
        }

        public string folder
        {
            get => mFolder;
            set => mFolder = value;
        }

        public string presentation_Filename
        {
            get => mPresentation_Filename;
            set => mPresentation_Filename = value;
        }

        public string presentation_Video_Filename
        {
            get => mPresentation_Video_Filename;
            set => mPresentation_Video_Filename = value;
        }

        public string speaker_Video_Filename
        {
            get => mSpeaker_Video_Filename;
            set => mSpeaker_Video_Filename = value;
        }

        public S3_Token s3_Token
        {
            get => mS3_Token;
            set => mS3_Token = value;
        }

        public string presentation_Video_Id
        {
            get => mPresentation_Video_Id;
            set => mPresentation_Video_Id = value;
        }

        public string presentation_Video_Token
        {
            get => mPresentation_Video_Token;
            set => mPresentation_Video_Token = value;
        }

        public string speaker_Video_Id
        {
            get => mSpeaker_Video_Id;
            set => mSpeaker_Video_Id = value;
        }

        public string speaker_Video_Token
        {
            get => mSpeaker_Video_Token;
            set => mSpeaker_Video_Token = value;
        }

        public string presentation_Name
        {
            get => mPresentation_Name;
            set => mPresentation_Name = value;
        }

        internal List<Thumbnail> thumbnails
        {
            get => mThumbnails;
            set => mThumbnails = value;
        }
    }
}

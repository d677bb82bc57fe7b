using pelroVo.Basics;

namespace pelroVo.UI
{
    /// <summary>
    /// Dossiers rendus par Get_File_Path
    /// </summary>
    public enum Path_Type
    {
        Slides,
        Record,
        Presentation,
        Logs
    }

    /// <summary>
    /// Valeurs de UserContext.mSpeakerMode
    /// </summary>
    public enum User_Actor
    {
        Manager = 0,
        Speaker = 1
    }

    /// <summary>
    /// Tailles négatives de presentations.presentation_file_download_size
    /// </summary>
    public enum File_Download_ErrorCode
    {
        Canceled = -1,
        Transmission_Download_Error = -2
    }

    /// <summary>
    /// Valeurs de presentations.upload_status
    /// </summary>
    public enum Upload_Status
    {
        None = 0,
        Uploading = 1,
        Error = 2
    }

    /// <summary>
    /// Textes des périphériques choisis dans l'onglet paramètres, gardés avec AppSettings
    /// </summary>
    public class Recording_Settings
    {
        private const string FILE_NAME = "recording.config";

        public string webcam = "";
        public string video_format = "";
        public string microphone = "";
        public string screen = "";

        public Recording_Settings()
        {
            AppSettings.Load(this, FILE_NAME);
        }

        public void Save()
        {
            AppSettings.Save(this, "webcam,video_format,microphone,screen", FILE_NAME);
        }
    }
}

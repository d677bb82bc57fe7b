/*
 * Uploads one presentation's file to S3 and reports the outcome of that step through
 * OnUploadingStepTerminated, passing a dynamic result with a success code. The file path is
 * resolved first: a relative path is joined to local_Path, then a copy in the app private folder
 * is used if one exists. An S3 token is fetched, the upload task is awaited, and on success
 * Update_Website receives the destination key. An empty file name counts as a successful step, and
 * a missing file marks the presentation as failed.
 */
using pelroVo.Basics;
using pelroVo.Models;
using pelroVo.Translation;
using System;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;
using PRINEVO.Common.Ext.Win32;

namespace pelroVo.Helpers
{
    public partial class Upload_Helper
    {
        #region Events

        public event UploadProgressHandler OnUploadProgress;

        public event UploadingStepTerminatedHandler OnUploadingStepTerminated;

        public event UploadTerminatedHandler OnUploadTerminated;

        #endregion

        #region Upload

        /// <summary>
        /// Upload Presentation
        /// </summary>
        /// <param name="pPresentation"></param>
        /// <returns></returns>
        private int Upload_Presentation_File(List_Presentation pPresentation, string pJSON_Web_Token, int pSpeaker_Mode)
        {
            // An empty file name means there is nothing to upload, so the step is reported with
            // success 1 and 0 is returned, letting the caller go on.
            if (pPresentation.presentation_File.Equals(string.Empty))
            {
                Log_Helper.Info("Manage Upload -> No Presentation file go to next step");

                dynamic vNo_File_Result = new ExpandoObject();
                vNo_File_Result.parent_Thread = null;
                vNo_File_Result.success = 1;
                OnUploadingStepTerminated?.Invoke(pPresentation.presentation_Id, pPresentation.selected_Record_Id, Strings.STEP_PRESENTATION_FILE, vNo_File_Result);
                return 0;
            }

            //-----------------
            string vPresentation_File_Path = pPresentation.presentation_File;

            // Complete path if relatif
            if (!vPresentation_File_Path.Contains(@":\"))
            {
                vPresentation_File_Path = Path.Combine(pPresentation.local_Path, pPresentation.presentation_File);
            }

            // Presentation file from App Private folder
            string vPa = NativeMethods.Get_App_Private_Path(vPresentation_File_Path);
            // The private-folder path replaces the resolved path only when a file actually exists
            // there.
            if (File.Exists(vPa))
            {
                vPresentation_File_Path = vPa;
            }

            if (!File.Exists(vPresentation_File_Path))
            {
                Log_Helper.Error("Manage Upload -> Presentation file not found : " + vPresentation_File_Path);

                // The failure is written onto the presentation object itself before the event
                // fires, so listeners see progress -1 and the error text.
                pPresentation.upload_Progress = -1;
                pPresentation.uploaded = Strings.ERROR;
                pPresentation.upload_Error = "Presentation file not found : " + vPresentation_File_Path;

                dynamic vError_Result = new ExpandoObject();
                vError_Result.parent_Thread = null;
                vError_Result.success = -1;
                vError_Result.exception = new Exception(Strings.PRESENTATION_FILE_NOT_FOUND + " " + vPresentation_File_Path);
                OnUploadingStepTerminated?.Invoke(pPresentation.presentation_Id, pPresentation.selected_Record_Id, Strings.STEP_PRESENTATION_FILE, vError_Result);
                return -1;
            }

            Log_Helper.Info("Manage Upload -> start presentation file upload file : " + vPresentation_File_Path);

            // Get S3 Token from SAM
            var _S3_Token = Get_Upload_S3_Token(pPresentation.presentation_Id, pJSON_Web_Token, pSpeaker_Mode);

            // A null or empty token is thrown to the caller; no step event is raised for it.
            if (_S3_Token == null || _S3_Token.Equals(string.Empty))
            {
                throw new Exception(Strings.UNABLE_TO_GET_S3_TOKEN);
            }

            Log_Helper.Info("S3 Token for presentation " + pPresentation.presentation_Id + " received");

            Log_Helper.Info("Presentation file " + vPresentation_File_Path + " uploading");
            dynamic vResult = new ExpandoObject();
            vResult.source_Presentation_File_Path = vPresentation_File_Path;
            // The destination is the token key plus the file name. For example, key "abc/123" and
            // "C:\Data\deck.pptx" give "abc/123/deck.pptx", and this is the value passed to
            // Update_Website.
            vResult.destination_Presentation_File_Path = _S3_Token.key + "/" + Path.GetFileName(vPresentation_File_Path);

            // Start die
            try
            {
                var vTask = Upload_One_Presentation_File_To_S3(pPresentation.presentation_Id, vPresentation_File_Path, pPresentation.selected_Record_Id, _S3_Token);

                // A faulted or canceled task makes Wait or Result throw an AggregateException,
                // which is handled by the catch below.
                vTask.Wait(new TimeSpan(4, 0, 0));

                HttpResponseMessage vResponse = vTask.Result;

                string vMessage = vResponse.Content.ReadAsStringAsync().Result;

                Log_Helper.Info("Upload presentation file succeeded\r\n" + vMessage.ToString());

                vResult.success = 1;

                // Update quasaRix cloud server
                Update_Website(pPresentation.presentation_Id, pPresentation.record_Datetime, pPresentation.speaker_Id, pPresentation.selected_Record_Id, vResult.destination_Presentation_File_Path, pJSON_Web_Token, pSpeaker_Mode);
            }
            catch (Exception aEx)
            {
                // Cancellation is recognised only when the direct inner exception is a
                // TaskCanceledException, giving success 0. Any other exception gives success -1
                // with the exception attached.
                if (aEx.InnerException != null && aEx.InnerException.GetType() == typeof(TaskCanceledException))
                {
                    vResult.success = 0;
                    Log_Helper.Info("Upload presentation file canceled", aEx);
                }
                else
                {
                    vResult.success = -1;
                    vResult.exception = aEx;

                    Log_Helper.Error("Upload presentation file error", aEx);
                }
            }

            // The event fires for success, cancellation and error alike, and all three paths
            // return 0.
            OnUploadingStepTerminated?.Invoke(pPresentation.presentation_Id, pPresentation.selected_Record_Id, Strings.STEP_PRESENTATION_FILE, vResult);
            return 0;
        }
        #endregion
    }
}

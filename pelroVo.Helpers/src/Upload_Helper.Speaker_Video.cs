/*
 * Uploads a presentation's speaker video as one step of a larger upload and reports the outcome
 * through the OnUploadingStepTerminated event, tagged with Strings.STEP_VIDEO_2. An empty video
 * file name means there is nothing to upload, and the step is reported as a success. A named file
 * that does not exist is reported as a failure, and the presentation is marked as errored.
 * Otherwise it gets an upload token from Get_Upload_Speaker_Video_Token, uploads the file with
 * Upload_One_Video, saves the returned info as JSON next to the video, and raises the event with
 * success 1, 0 or -1.
 */
using pelroVo.Basics;
using pelroVo.Models;
using pelroVo.Translation;
using System;
using System.Dynamic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace pelroVo.Helpers
{
    public partial class Upload_Helper
    {
        /// <summary>
        /// Returns 0 when the step is skipped, cancelled or succeeds, and -1 when the file is
        /// missing or the upload fails.
        /// </summary>
        public int Upload_Speaker_Video(List_Presentation pPresentation, String pJSON_Web_Token, Int32 pSpeaker_Mode)
        {
            int result = 0;

            // The path is built before the empty-name check, so with an empty file name it is just
            // local_Path.
            String
                video_Path       = Path.Combine(pPresentation.local_Path, pPresentation.speaker_Video_File)
            ;


            if (pPresentation.speaker_Video_File.Equals(string.Empty))
            {
                Log_Helper.Info("Manage Upload -> No speaker file go to next step");
                    dynamic
                        infos = new ExpandoObject()
                    ;

                    infos.parent_Thread = null;
                    infos.success       = 1;
                    // GetFileName keeps only the name, so "C:\talks\deck.pptx" is passed on as
                    // "deck.pptx".
                    infos.infos         = new UploadVideoInfo()
                    {
                        video_Id          = "",
                        security_Token    = "",
                        presentation_File = Path.GetFileName(pPresentation.presentation_File)
                    };

                    // The delegate is copied to a local first, so an unsubscribe between the null
                    // check and the call cannot leave it invoking null.
                    UploadingStepTerminatedHandler
                        handler = OnUploadingStepTerminated
                    ;

                    if (handler != null)
                        handler
                        (
                            pPresentation.presentation_Id,
                            pPresentation.selected_Record_Id,
                            Strings.STEP_VIDEO_2,
                            infos
                        );

                return 0;
            }
            
            if(!File.Exists(video_Path))
            {
                Log_Helper.Error("Manage Upload -> Speaker video not found : " + video_Path);
                    // Only this branch marks the presentation itself as failed; the other outcomes
                    // leave upload_Progress and uploaded for the event's listeners to set.
                    pPresentation.upload_Progress = -1;
                    pPresentation.uploaded        = Strings.ERROR;

                    dynamic
                        infos = new ExpandoObject()
                    ; 

                    infos.parent_Thread = null;
                    infos.success       = -1;
                    infos.exception     = new Exception(Strings.SPEAKER_VIDEO_NOT_FOUND + " " + video_Path);

                    UploadingStepTerminatedHandler
                        handler = OnUploadingStepTerminated
                    ;

                    if (handler != null)
                        handler
                        (
                            pPresentation.presentation_Id,
                            pPresentation.selected_Record_Id,
                            Strings.STEP_VIDEO_2,
                            infos
                        );

                return -1;
            }
            

            try
            {
                Log_Helper.Info("Manage Upload -> start speaker video upload file : " + video_Path);
                
                // Check video token
                String sSpeaker_Video_Token = Get_Upload_Speaker_Video_Token(pPresentation.presentation_Id, pJSON_Web_Token, pSpeaker_Mode);

                // There is no catch at this level, only the finally. An empty token therefore
                // throws out of the method before any event is raised for this step. The same
                // happens if the token call itself throws.
                if (sSpeaker_Video_Token.Equals(string.Empty))
                {
                    throw new Exception(Strings.UNABLE_TO_GET_VIDEO_TOKEN);
                }

                Log_Helper.Info("Speaker Video Token for presentation " + pPresentation.presentation_Id + " :    " + sSpeaker_Video_Token);
                    
                dynamic
                    infos = new ExpandoObject()
                ;
                

                if (video_Path.Equals(string.Empty))
                {
                    infos.success = 1;
                    infos.infos   = new UploadVideoInfo()
                    {
                        video_Id          = "",
                        security_Token    = "",
                        presentation_File = Path.GetFileName(video_Path)
                    };
                }
                else
                {
                    try
                    {
                        UploadVideoInfo
                            res = Upload_One_Video
                            (
                                pPresentation.presentation_Id,
                                pPresentation.selected_Record_Id,
                                pPresentation.name,
                                sSpeaker_Video_Token,
                                video_Path,
                                Strings.STEP_VIDEO_2
                            )
                        ;

                        // The video's info is labelled with the presentation file's name, as in
                        // the skip branch, not with the video's name.
                        res.presentation_File = Path.GetFileName(pPresentation.presentation_File);

                        JsonSerializer 
                            serializer = new JsonSerializer()
                        ;

                        // The JSON goes into the folder that holds the video and replaces any
                        // earlier speaker_video.json there.
                        using (StreamWriter ws = new StreamWriter(Path.Combine(Path.GetDirectoryName(video_Path), "speaker_video.json")))
                        using (JsonWriter wj = new JsonTextWriter(ws))
                            serializer.Serialize(wj, res);


                        // Success is set only after the JSON is written. If writing fails, control
                        // goes to the catch and the step is reported as -1.
                        infos.success = 1;
                        infos.infos   = res;
                    }
                    catch (Exception ex)
                    {
                        // Cancellation is recognised only when the inner exception is exactly a
                        // TaskCanceledException. It is then reported as success 0 with no log
                        // entry, and result stays 0.
                        if (ex.InnerException != null && ex.InnerException.GetType() == typeof(TaskCanceledException))
                        {
                            infos.success = 0;
                        }
                        else
                        {
                            infos.success   = -1;
                            infos.exception = ex;

                            Log_Helper.Error("Upload speaker video error", ex);

                            result = -1;
                        }
                    }
                }
                
                // A single event carries every outcome of the upload attempt. Listeners tell the
                // outcomes apart by infos.success and read either infos.infos or infos.exception.
                UploadingStepTerminatedHandler
                    handler = OnUploadingStepTerminated
                ;

                if (handler != null)
                    handler
                    (
                        pPresentation.presentation_Id,
                        pPresentation.selected_Record_Id,
                        Strings.STEP_VIDEO_2,
                        infos
                    );
            }
            finally
            {
                
            }

            // The value is still 0 unless the upload catch set it to -1.
            return result;
        }
    }
}

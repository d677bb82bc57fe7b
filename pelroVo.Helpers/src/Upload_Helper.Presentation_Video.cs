/*
 * Uploads a presentation's video as the STEP_VIDEO_1 step of an upload sequence and reports the
 * outcome by raising OnUploadingStepTerminated with an ExpandoObject payload. There are three
 * paths: no video file is named, the named file is missing on disk, or a real upload happens. A
 * real upload first fetches an upload token, then calls Upload_One_Video, stamps the result with
 * the presentation file name and saves it as video.json beside the video. The payload's success
 * field is 1 for success, 0 for cancellation, or -1 with an exception attached.
 */
using System;
using System.Threading.Tasks;
using pelroVo.Basics;
using System.Net.Http;
using System.Net.Http.Headers;
using pelroVo.SQL;
using System.Data.SQLite;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using pelroVo.Models;
using pelroVo.Translation;
using System.Dynamic;
using System.Security.Cryptography;

namespace pelroVo.Helpers
{
    public partial class Upload_Helper
    {
        /// <summary>
        /// Upload_Presentation_Video
        /// </summary>
        private int Upload_Presentation_Video(List_Presentation pPresentation, string pJSON_Web_Token, int pSpeaker_Mode)
        {
            int l_rtn = 0;
            // The path is built before the empty-name check, so with an empty name Path.Combine
            // yields local_Path itself; the first branch catches that case before File.Exists is
            // ever consulted.
            string l_voiceFile = System.IO.Path.Combine(pPresentation.local_Path, pPresentation.presentation_Video_File);
            // An empty video name is not an error: the step reports success so the sequence can
            // continue without a video.
            if (pPresentation.presentation_Video_File.Equals(string.Empty))
            {
                // no video to upload, go onto the next step

                Log_Helper.Info("Manage Upload -> No Presentation video file go to next step");

                dynamic s_rtn = new ExpandoObject();
                s_rtn.parent_Thread = null;
                s_rtn.success = 1;
                // The infos carry empty id and token but still the presentation file name, giving
                // the payload the same shape as a real upload's.
                s_rtn.infos = new UploadVideoInfo() { video_Id = "", security_Token = "", presentation_File = System.IO.Path.GetFileName(pPresentation.presentation_File) };

                // Raise event "Uploading_Step_Terminated"
                UploadingStepTerminatedHandler handler = OnUploadingStepTerminated;
                // Copying the event to a local first keeps a subscriber that unsubscribes between
                // the null check and the call from causing a null invocation.
                if (handler != null)
                    handler(pPresentation.presentation_Id, pPresentation.selected_Record_Id, Strings.STEP_VIDEO_1, s_rtn);
                return 0;
            }
            else if (!System.IO.File.Exists(l_voiceFile))
            {
                // presentation video not existing

                Log_Helper.Error("Manage Upload -> Presentation video file not found : " + l_voiceFile);

                // The presentation is marked failed before the event is raised, so subscribers
                // already see progress -1 and the error status.
                pPresentation.upload_Progress = -1;
                pPresentation.uploaded = Strings.ERROR;

                dynamic s_rtn = new ExpandoObject();
                s_rtn.parent_Thread = null;
                s_rtn.success = -1;
                s_rtn.exception = new Exception(Strings.PRESENTATION_VIDEO_NOT_FOUND + " " + l_voiceFile);

                // Raise event "Uploading_Step_Terminated"
                UploadingStepTerminatedHandler handler = OnUploadingStepTerminated;
                if (handler != null)
                    handler(pPresentation.presentation_Id, pPresentation.selected_Record_Id, Strings.STEP_VIDEO_1, s_rtn);
                return -1;
            }
            else
            {
                try
                {
                    // start the presentation video upload
                    Log_Helper.Info("Manage Upload -> start presentation video upload file : " + l_voiceFile);

                    // get token to upload video
                    string l_token = Get_Upload_Presentation_Video_Token(pPresentation.presentation_Id, pJSON_Web_Token, pSpeaker_Mode);

                    // An empty token counts as failure; the outer try has only a finally, so this
                    // exception leaves the method without raising any event.
                    if (l_token.Equals(string.Empty))
                    {
                        throw new Exception(Strings.UNABLE_TO_GET_VIDEO_TOKEN);
                    }
                    Log_Helper.Info("Video Token for presentation " + pPresentation.presentation_Id + " :    " + l_token);

                    dynamic s_rtn = new ExpandoObject();
                    if (l_voiceFile.Equals(string.Empty))
                    {
                        // no video file, should not happen
                        s_rtn.success = 1;
                        s_rtn.infos = new UploadVideoInfo() { video_Id = "", security_Token = "", presentation_File = "" };

                    }
                    else
                    {
                        try
                        {
                            // upload the presentation video
                            UploadVideoInfo l_infos;
                            // The step name is passed along with the presentation's id and record
                            // id.
                            l_infos = Upload_One_Video(pPresentation.presentation_Id, pPresentation.selected_Record_Id, pPresentation.name, l_token, l_voiceFile, Strings.STEP_VIDEO_1);

                            // Only the bare file name of the presentation is kept in the info, not
                            // its directory.
                            l_infos.presentation_File = System.IO.Path.GetFileName(pPresentation.presentation_File);

                            // écriture du fichier vidéo.json contenant vidéo.id etc.

                            JsonSerializer serializer = new JsonSerializer();
                            // Write the JSON to the file
                            using (StreamWriter sw = new StreamWriter(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(l_voiceFile), "video.json")))
                            using (JsonWriter writer = new JsonTextWriter(sw))
                            {
                                // video.json is written into the video's own directory and
                                // replaced if it exists; a failure while writing it falls into the
                                // catch below and is reported as an upload error.
                                serializer.Serialize(writer, l_infos);
                            }

                            s_rtn.success = 1;
                            s_rtn.infos = l_infos;
                        }
                        catch (Exception e1)
                        {
                            // manage cancel exception
                            if ((e1.InnerException != null) && (e1.InnerException.GetType() == typeof(TaskCanceledException)))
                            {
                                // Cancellation is recognised only when the inner exception's exact
                                // type is TaskCanceledException; no exception is attached and
                                // l_rtn stays 0.
                                s_rtn.success = 0;
                            }
                            else
                            {

                                // Any other failure is logged, attached to the payload and turns
                                // the return value into -1.
                                s_rtn.success = -1;
                                s_rtn.exception = e1;
                                Log_Helper.Error("Upload presentation video error", e1);
                                l_rtn = -1;
                            }
                        }
                    }
                    // Raise event "Uploading_Step_Terminated"
                    UploadingStepTerminatedHandler handler = OnUploadingStepTerminated;
                    if (handler != null)
                        handler(pPresentation.presentation_Id, pPresentation.selected_Record_Id, Strings.STEP_VIDEO_1, s_rtn);
                }
                finally
                {
                }
                // Returns 0 after success or cancellation and -1 after any other upload error.
                return l_rtn;
            }
        }
    }
}

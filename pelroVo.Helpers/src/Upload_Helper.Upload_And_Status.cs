/*
 * Uploads presentations to a REST service one step at a time and changes a presentation's status.
 * Upload walks a list and calls Upload_Data for each item. Upload_Data moves the item's
 * upload_Step through the presentation file, first video, speaker video, thumbnails and
 * synchronization, and stops at the first step that doesn't return 0. Upload_One_Synchro and
 * Change_Status both build a JSON body, turn it into a stream with GenerateStreamFromString, and
 * send it as a PATCH, choosing the "asspeaker" route when the speaker flag is 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using NReco.VideoInfo;
using Newtonsoft.Json.Linq;

namespace pelroVo.Helpers
{
    public partial class Upload_Helper
    {
        #region Properties and Variables    

        #region DataClasses

        /// <summary>
        /// Its field names match the property names Upload_One_Synchro reads from the video.json
        /// and speaker_video.json files.
        /// </summary>
        public class UploadVideoInfo
        {
            public string video_Id;
            public string security_Token;
            public string presentation_File;
        }

        /// <summary>
        /// Becomes the "webcam" object of the synchro request; Newtonsoft serializes its public
        /// fields under these lowercase names.
        /// </summary>
        internal class Video_Synchro
        {
            public string video_id;
            public string security_token;
        }

        #endregion


        #endregion

        #region Methods

        /// <summary>
        /// Upload la synchronisation
        /// </summary>
        /// <returns></returns>
        private bool Upload_One_Synchro(string pPresentationId, string pSynchroFile, string pJSON_Web_Token, int pSpeaker_Mode)
        {
            // Stays false unless the PATCH succeeds; errors reading or parsing the timings file
            // are not caught and reach the caller.
            bool lResult = false;

            // Create request
            dynamic lRequest = new System.Dynamic.ExpandoObject();

            // Read synchro file
            JArray lSynchro = JArray.Parse(File.ReadAllText(pSynchroFile));

            // Read VideoInfo if exists
            if (File.Exists(pSynchroFile.Replace("timings.json", "video.json")))
            {
                // The sidecar path comes from replacing "timings.json" in the synchro path, so
                // "C:\p\timings.json" becomes "C:\p\video.json"; a key missing from the file gives
                // null through the dynamic access.
                dynamic lVideoInfo_Json = JObject.Parse(File.ReadAllText(pSynchroFile.Replace("timings.json", "video.json")));
                lRequest.video_id = lVideoInfo_Json.video_Id;
                lRequest.security_token = lVideoInfo_Json.security_Token;
                lRequest.presentation_file = lVideoInfo_Json.presentation_File;
            }

            // The speaker video is read from a second sidecar file in the same folder and only
            // adds the webcam part of the request.
            if (File.Exists(pSynchroFile.Replace("timings.json", "speaker_video.json")))
            {
                dynamic lVideoInfo_Json = JObject.Parse(File.ReadAllText(pSynchroFile.Replace("timings.json", "speaker_video.json")));

                Video_Synchro lVideo = new Video_Synchro();
                lVideo.video_id = lVideoInfo_Json.video_Id;
                lVideo.security_token = lVideoInfo_Json.security_Token;

                lRequest.webcam = lVideo;

                // ExpandoObject implements IDictionary<string, object>, so this tells whether
                // video.json already set presentation_file; when both files exist, the value from
                // video.json is kept.
                if (!((IDictionary<string, object>)lRequest).ContainsKey("presentation_file"))
                {
                    lRequest.presentation_file = lVideoInfo_Json.presentation_File;
                }
            }

            // Standard request part

            // visibility : true public, false private
            lRequest.makePublic = true;

            // video thumbnails
            lRequest.thumbnails = (List<Models.Thumbnail>)lSynchro.ToObject<IList<Models.Thumbnail>>();

            // Send request
            System.Net.Http.HttpResponseMessage lResponse;

            // Send request for json
            string lJSON = Newtonsoft.Json.JsonConvert.SerializeObject(lRequest);
            // The body stream is disposed when this block ends, after Patch_Message has returned.
            using (Stream lStream = GenerateStreamFromString(lJSON))
            {
                // Only the value 1 selects the speaker route; 0 or any other value uses the plain
                // presentation route.
                if (pSpeaker_Mode == 1)
                    lResponse = Basics.REST_Helper.Patch_Message("presentation/asspeaker/" + pPresentationId + "/videoInfo", new StreamContent(lStream), pJSON_Web_Token);
                else
                    lResponse = Basics.REST_Helper.Patch_Message("presentation/" + pPresentationId + "/videoInfo", new StreamContent(lStream), pJSON_Web_Token);
            }

            // A failure is logged with the reason phrase and leaves the result false; no exception
            // is raised for a bad status code.
            if (!lResponse.IsSuccessStatusCode)
            {
                Basics.Log_Helper.Error("Upload_One_Synchro error : " + lResponse.ReasonPhrase);
            }
            else
            {
                lResult = true;
                Basics.Log_Helper.Info("Upload_One_Synchro finished");
            }

            // The response body is read synchronously with .Result, which blocks the thread, and
            // is logged at debug level whatever the outcome.
            string lResult_Content = lResponse.Content.ReadAsStringAsync().Result;
            Basics.Log_Helper.Debug("   " + lResult_Content.ToString());

            return lResult;
        }

        /// <summary>
        /// Change le status de la présentation ( ex: VISIBLE_STUDENT pour une présentation faite par un orateur )
        /// </summary>
        /// <param name="pPresentationId"></param>
        /// <param name="pStatus"></param>
        /// <param name="pJSON_Web_Token"></param>
        /// <param name="pSpeaker">1 si c'est un speaker sinon 0</param>
        /// <returns></returns>
        public static bool Change_Status(string pPresentationId, string pStatus, string pJSON_Web_Token, int pSpeaker)
        {
            // The body is built by interpolation, so a pStatus of VISIBLE_STUDENT gives { "status"
            // : "VISIBLE_STUDENT" }.
            bool lResult = false;

            // Create JSON
            string lJSON = $"{{ \"status\" : \"{pStatus}\" }}";

            System.Net.Http.HttpResponseMessage response;

            using (Stream lStream = GenerateStreamFromString(lJSON))
            {
                // The speaker route ends in changeStatusUpdate, while the plain route ends in
                // changeStatus.
                if (pSpeaker == 1)
                    response = Basics.REST_Helper.Patch_Message("presentation/asspeaker/" + pPresentationId + "/changeStatusUpdate", new StreamContent(lStream), pJSON_Web_Token);
                else
                    response = Basics.REST_Helper.Patch_Message("presentation/" + pPresentationId + "/changeStatus", new StreamContent(lStream), pJSON_Web_Token);
            }

            if (!response.IsSuccessStatusCode)
            {
                Basics.Log_Helper.Error("Change_Status error : " + response.ReasonPhrase);
            }
            else
            {
                lResult = true;
                Basics.Log_Helper.Info("Change_Status succeed");
            }

            string result_Content = response.Content.ReadAsStringAsync().Result;
            Basics.Log_Helper.Debug("   " + result_Content.ToString());

            return lResult;
        }

        /// <summary>
        /// Méthode pour convertir un string en stream
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static Stream GenerateStreamFromString(string s)
        {
            // The writer is not disposed, so the memory stream stays open for the caller, who owns
            // it; StreamWriter(Stream) writes UTF-8 without a byte order mark.
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(s);
            // Flush moves the buffered text into the stream, and rewinding to 0 lets the HTTP
            // content read it from the start; without these two steps the body would be empty.
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        // Start the upload process
        public void Upload(List<Models.List_Presentation> pList_Uploads, string pJSON_Web_Token, int pSpeaker_Mode)
        {
            // Presentations are sent one after another on the calling thread; a step failure in
            // one item only ends that item, and the loop goes on to the next.
            for (int lInd = 0; lInd < pList_Uploads.Count; lInd++)
            {
                Models.List_Presentation lPresentation = pList_Uploads[lInd];
                Upload_Data(ref lPresentation, pJSON_Web_Token, pSpeaker_Mode);
            }

            // The event fires once after the whole list has been processed, whether or not any
            // item failed.
            if (OnUploadTerminated != null)
            {
                OnUploadTerminated();
            }
        }

        // Upload d'une présentation
        private void Upload_Data(ref Models.List_Presentation pPresentation, string pJSON_Web_Token, int pSpeaker_Mode)
        {
            // Upload presentation
            if (pPresentation.upload_Step.Equals(Translation.Strings.STEP_PRESENTATION_FILE))
            {
                // Upload file
                if (Upload_Presentation_File(pPresentation, pJSON_Web_Token, pSpeaker_Mode) == 0)
                {
                    // Each check reads the current step, so a presentation saved at a later step
                    // skips the earlier ones; for example, one at STEP_VIDEO_2 starts with the
                    // speaker video.
                    pPresentation.upload_Step = Translation.Strings.STEP_VIDEO_1;
                }
                else return;
            }

            // Upload video 1
            if (pPresentation.upload_Step.Equals(Translation.Strings.STEP_VIDEO_1))
            {
                // A return value of 0 means success; any other value leaves upload_Step at this
                // step, so a later call retries from here.
                if (Upload_Presentation_Video(pPresentation, pJSON_Web_Token, pSpeaker_Mode) == 0)
                {
                    pPresentation.upload_Step = Translation.Strings.STEP_VIDEO_2;
                }
                else return;
            }

            // Upload webcam
            if (pPresentation.upload_Step.Equals(Translation.Strings.STEP_VIDEO_2))
            {
                // The same rule holds for the webcam video: the step only advances on 0.
                if (Upload_Speaker_Video(pPresentation, pJSON_Web_Token, pSpeaker_Mode) == 0)
                {
                    pPresentation.upload_Step = Translation.Strings.STEP_THUMBNAILS;
                }
                else return;
            }

            // Upload miniatures
            if (pPresentation.upload_Step.Equals(Translation.Strings.STEP_THUMBNAILS))
            {
                // The thumbnail step is followed by the synchronization step.
                if (Upload_Thumbnails(pPresentation, pJSON_Web_Token, pSpeaker_Mode) == 0)
                {
                    pPresentation.upload_Step = Translation.Strings.STEP_SYNCHRO;
                }
                else return;
            }

            // Upload La synchronisation
            if (pPresentation.upload_Step.Equals(Translation.Strings.STEP_SYNCHRO))
            {
                if (Upload_Synchro(pPresentation, pJSON_Web_Token, pSpeaker_Mode) == 0)
                {
                    // STEP_FINISH is only set after the synchronization step returns 0.
                    pPresentation.upload_Step = Translation.Strings.STEP_FINISH;
                }
                else return;
            }


        }

        #endregion

    }
}

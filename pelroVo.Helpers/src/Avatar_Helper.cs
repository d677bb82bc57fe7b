/*
 * Fetches speaker pictures on a background thread and hands each one to subscribers as soon as it
 * arrives. Download_Avatars packs the speaker list, token and mode into a DownloadAvatarParams and
 * starts a BackgroundWorker. bgw_DoWork walks the list, gets a signed S3 URL through
 * Get_Download_S3_Url, downloads the bytes and raises OnDownloadFinished for each speaker that
 * succeeds. A failure is logged for that speaker and the loop goes on.
 */
using pelroVo.Basics;
using pelroVo.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace pelroVo.Helpers
{
    public class Avatar_Helper
    {
        /// <summary>
        /// Raised on the worker thread, so a handler that touches UI controls must marshal to the
        /// UI thread. The Bitmap is disposed as soon as the handler returns, so keep a copy rather
        /// than the reference; the MemoryStream is a second stream over the same bytes that this
        /// class never disposes.
        /// </summary>
        public delegate void DownloadAvatarFinishedHandler(string pId, Bitmap pBitmap, MemoryStream pMemoryStream);
        public event DownloadAvatarFinishedHandler OnDownloadFinished;

        /// <summary>
        /// Returns at once; results arrive only through OnDownloadFinished, and nothing signals
        /// that the last speaker is done.
        /// </summary>
        public void Download_Avatars(List<Speaker> pSpeaker_List, string pJSON_Web_Token, int pSpeaker_Mode)
        {
            BackgroundWorker bgw = new BackgroundWorker();
            bgw.WorkerSupportsCancellation = true;

            bgw.DoWork += new DoWorkEventHandler(bgw_DoWork);

            DownloadAvatarParams lParams = new DownloadAvatarParams();
            lParams.speaker_List = pSpeaker_List;
            lParams.json_Web_Token = pJSON_Web_Token;
            lParams.speaker_Mode = pSpeaker_Mode;

            bgw.RunWorkerAsync(lParams);
        }

        # region private methods

        private void bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            // A thread's Name can be set only once, and a pool thread may already carry a name
            // from earlier work, so it is set only while still null.
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = "Avatar_Helper";
            }

            DownloadAvatarParams p = e.Argument as DownloadAvatarParams;

            foreach (Speaker speaker in p.speaker_List)
            {
                Log_Helper.Debug("Download picture speaker " + speaker._id, null);
                if (!string.IsNullOrEmpty(speaker.picture))
                {
                    try
                    {
                        // The token is sent only to get this signed URL; the download itself goes
                        // to that URL without it.
                        string lUrl_Avatar = Get_Download_S3_Url(speaker.presentation_id, speaker.picture, p.json_Web_Token, p.speaker_Mode);

                        using (WebClient wc = new WebClient())
                        {
                            byte[] arrData = wc.DownloadData(lUrl_Avatar);

                            using (MemoryStream ms = new MemoryStream(arrData))
                            {
                                // Decoding into a Bitmap checks that the bytes form a readable
                                // image; if they don't, the constructor throws and the speaker is
                                // logged as an error with no event.
                                using (Bitmap bm = new Bitmap(ms))
                                {
                                    OnDownloadFinished?.Invoke(speaker._id, bm, new MemoryStream(arrData));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log_Helper.Error("Download picture speaker " + speaker._id + " error", ex);
                    }
                }
            }
        }
        /// <summary>
        /// Posts the object key to the presentation's getS3FileToken endpoint and returns
        /// data.signedUrl from the JSON body, or null when there is no response or the status is
        /// not a success code.
        /// </summary>
        private string Get_Download_S3_Url(string pPresentationId, string pObject_Key, string pJSON_Web_Token, int pSpeaker_Mode)
        {
            HttpResponseMessage httpResponseMessage;

            dynamic objectToPost = new System.Dynamic.ExpandoObject();
            objectToPost.object_key = pObject_Key;


            // Mode 1 uses the asspeaker route; any other value, 0 included, uses the plain
            // presentation route.
            if (pSpeaker_Mode == 1)
            {
                httpResponseMessage = REST_Helper.Post_Message(
                $"presentation/asspeaker/" + pPresentationId + "/getS3FileToken",
                objectToPost,
                pJSON_Web_Token);
            }
            else
            {
                httpResponseMessage = REST_Helper.Post_Message(
                $"presentation/" + pPresentationId + "/getS3FileToken",
                objectToPost,
                pJSON_Web_Token);
            }
            if (httpResponseMessage == null || !httpResponseMessage.IsSuccessStatusCode)
            {
                return null;
            }
            else
            {
                // Reads the body synchronously through .Result, which blocks only the worker
                // thread.
                var results = httpResponseMessage.Content.ReadAsStringAsync();
                dynamic jsonResult = JObject.Parse(results.Result);
                return jsonResult.data.signedUrl.ToString();
            }
        }

        # endregion

        # region subclassing

        /// <summary>
        /// Bundles the three arguments into the single object that RunWorkerAsync passes to DoWork.
        /// </summary>
        internal class DownloadAvatarParams
        {
            public List<Speaker> speaker_List;
            public string json_Web_Token;
            public int speaker_Mode;
        }

        # endregion

    }
}

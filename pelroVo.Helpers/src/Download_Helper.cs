/*
 * Downloads one presentation file in the background. The server is first asked for a signed S3
 * URL, then the file is streamed to disk, and progress and the final outcome are reported through
 * events. Each call to Download_Presentation_File disposes the previous worker reference and
 * starts a new BackgroundWorker. That worker resolves the URL, runs the async copy and blocks on
 * it for up to one hour. The copy loop and the check after it read the worker's
 * CancellationPending flag, which Cancel_Current_Download sets.
 */
using Newtonsoft.Json;
using System;
using System.Dynamic;
using System.Net.Http;
using System.Threading;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using pelroVo.Basics;
using pelroVo.Translation;

namespace pelroVo.Helpers
{
    public class Download_Helper
    {
        /// <summary>
        /// This field is shared by the start method, the cancel method and the copy loop. It points
        /// at the most recently started worker, so cancelling and the copy loop's checks use only
        /// that worker.
        /// </summary>
        private BackgroundWorker mBgw_Download = null;

        public delegate void DownloadProgressHandler(string pPresentationId, int pProgress);
        /// <summary>
        /// The progress value is a whole percentage and is raised on the worker thread.
        /// </summary>
        public event DownloadProgressHandler OnDownloadProgress;

        public delegate void DownloadTerminatedHandler(string pPresentationId, dynamic pExtraData);
        /// <summary>
        /// pExtraData is an ExpandoObject holding both paths and a success code: 1 means done, 0
        /// means cancelled, -1 means error (with exception set) and -2 means the one-hour wait ran
        /// out.
        /// </summary>
        public event DownloadTerminatedHandler OnDownloadTerminated;

        internal class DownloadPresentationFileParams
        {
            public string presentation_Id;
            public string event_Id;
            public string speaker_Id;
            public string source_Presentation_File_Path;
            public string destination_Presentation_File_Path;
            public string source_Presentation_File_AWS_Key;
            public string JSON_Web_Token;
        }

        public Download_Helper()
        {
        }

        /// <summary>
        /// This only sets a flag. The copy loop notices it between 4096-byte chunks, and the
        /// download then ends with success 0.
        /// </summary>
        public void Cancel_Current_Download()
        {
            if (mBgw_Download != null)
            {
                mBgw_Download.CancelAsync();
            }
        }

        /// <summary>
        /// Returns at once, because the work runs on the worker. The file is fetched by its storage
        /// key; pOrigin_File_Path is only logged and copied into the result.
        /// </summary>
        public void Download_Presentation_File(string pPresentationId, string pEventId, string pSpeakerId, string pOrigin_File_Path, string pDestination_File_Path, string pOrigin_File_AWS_Key, string pJSON_Web_Token)
        {
            Log_Helper.Info("Presentation file " + pOrigin_File_Path + " downloading");

            if (mBgw_Download != null)
            {
                mBgw_Download.Dispose();
            }

            mBgw_Download = new BackgroundWorker();
            // This must be true, or CancelAsync throws InvalidOperationException.
            mBgw_Download.WorkerSupportsCancellation = true;
            mBgw_Download.DoWork += new DoWorkEventHandler(Bgw_Download_presentation_file_DoWork);

            DownloadPresentationFileParams vParams = new DownloadPresentationFileParams {
                presentation_Id = pPresentationId,
                event_Id = pEventId,
                speaker_Id = pSpeakerId,
                source_Presentation_File_Path = pOrigin_File_Path,
                destination_Presentation_File_Path = pDestination_File_Path,
                source_Presentation_File_AWS_Key = pOrigin_File_AWS_Key,
                JSON_Web_Token = pJSON_Web_Token
            };
            mBgw_Download.RunWorkerAsync(vParams);
        }

        private void Bgw_Download_presentation_file_DoWork(object sender, DoWorkEventArgs e)
        {
            DownloadPresentationFileParams vParams = e.Argument as DownloadPresentationFileParams;

            // The paths are set before the try so they appear in the result even when a step
            // fails.
            dynamic vResult = new ExpandoObject();
            vResult.source_Presentation_File_Path = vParams.source_Presentation_File_Path;
            vResult.destination_Presentation_File_Path = vParams.destination_Presentation_File_Path;

            try
            {
            string vDownloadUrl = Get_Download_S3_Url(vParams.presentation_Id, vParams.source_Presentation_File_AWS_Key, vParams.JSON_Web_Token, 0);
            // A null or empty URL (the server call failed or returned an error status) becomes an
            // exception and is reported as success -1.
            if ((vDownloadUrl is null) || vDownloadUrl.Equals(string.Empty))
            {
                throw new Exception(Strings.UNABLE_TO_GET_S3_OBJECT_URL);
            }

            Log_Helper.Info("S3 Object URL for file " + vParams.source_Presentation_File_Path + " :    " + vDownloadUrl);

                Task vDownloadTask = Download_One_Presentation_File(vParams.presentation_Id, vDownloadUrl, vParams.destination_Presentation_File_Path);
                // Wait blocks the worker thread for up to one hour and returns false if the task
                // has not finished by then. Exceptions thrown inside the task reach the catch
                // wrapped in an AggregateException.
                if (vDownloadTask.Wait(new TimeSpan(1, 0, 0)))
                {
                    vResult.success = 1;
                    Log_Helper.Info("Presentation file for presentation " + vParams.presentation_Id + " downloaded  file: " + vParams.destination_Presentation_File_Path);
                }
                else
                {
                    vResult.success = -2;
                    Log_Helper.Info("Download of Presentation file for presentation " + vParams.presentation_Id + " timeouted");
                }
            }
            catch (Exception vEx)
            {
                // Because of that wrapping, the TaskCanceledException from cancellation shows up
                // as InnerException. An HttpClient timeout surfaces the same way and is also
                // reported as 0.
                if (vEx.InnerException?.GetType() == typeof(TaskCanceledException))
                {
                    vResult.success = 0;
                    Log_Helper.Warn("Download of Presentation file for presentation " + vParams.presentation_Id + " aborted");
                }
                else
                {
                    vResult.success = -1;
                    vResult.exception = vEx;
                    Log_Helper.Error("Bgw_Download_presentation_file_DoWork error", vEx);
                }
            }

            // The event fires on every path, including timeout and error, on the worker thread.
            OnDownloadTerminated?.Invoke(vParams.presentation_Id, vResult);
        }

        // AWS S3 presigned URL tutorial : https://medium.com/analytics-vidhya/aws-s3-multipart-upload-download-using-boto3-python-sdk-2dedb0945f11
        private async Task Download_One_Presentation_File(string pPresentationId, string pOrigin_File_Path, string pDestination_File_Path)
        {
            // The one-hour client timeout matches the worker's one-hour wait.
            HttpClient client = new HttpClient();
            client.Timeout = new TimeSpan(1, 0, 0);
            // With ResponseHeadersRead the call returns once the headers arrive, so the body is
            // read in chunks below instead of being buffered whole.
            var response = await client.GetAsync(pOrigin_File_Path, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(string.Format("The request returned with HTTP status code {0}", response.StatusCode));
            }

            // When there is no Content-Length, total is -1 and progress is not reported.
            var total = response.Content.Headers.ContentLength.HasValue ? response.Content.Headers.ContentLength.Value : -1L;
            var canReportProgress = total != -1 && OnDownloadProgress != null;

            using (var stream = await response.Content.ReadAsStreamAsync())
            {
                var totalRead = 0L;
                var buffer = new byte[4096];
                var isMoreToRead = true;

                // create directory for file if not existing
                Directory.CreateDirectory(Path.GetDirectoryName(pDestination_File_Path));

                // create file
                using (var streamToWriteTo = File.Open(pDestination_File_Path, FileMode.Create))
                {
                    do
                    {
                        // A read of 0 bytes marks the end of the stream.
                        var read = stream.Read(buffer, 0, buffer.Length);

                        if (read == 0)
                        {
                            isMoreToRead = false;
                        }
                        else
                        {
                            streamToWriteTo.Write(buffer, 0, read);

                            totalRead += read;

                            if (canReportProgress)
                            {
                                // Example: with total 10000 and totalRead 4096, the value is
                                // 40.96, which is truncated to 40.
                                OnDownloadProgress?.Invoke(pPresentationId, (int)(totalRead * 1d / (total * 1d) * 100d));
                            }
                        }
                    }
                    while (isMoreToRead && !mBgw_Download.CancellationPending);
                }
            }

            // Cancellation is turned into an exception so the worker reports success 0. This also
            // happens if the flag was set just as the last chunk finished.
            if (mBgw_Download.CancellationPending) throw new TaskCanceledException();
        }

        /// <summary>
        /// pSpeaker_Mode 1 selects the asspeaker route; the worker above passes 0. The method
        /// returns null on a missing or non-success response.
        /// </summary>
        private string Get_Download_S3_Url(string pPresentationId, string pObject_Key, string pJSON_Web_Token, int pSpeaker_Mode)
        {
            dynamic vParams = new ExpandoObject();
            vParams.object_key = pObject_Key;
            HttpResponseMessage vResult;
            if (pSpeaker_Mode == 1)
            {
                vResult = REST_Helper.Post_Message("presentation/asspeaker/" + pPresentationId + "/getS3FileToken", vParams, pJSON_Web_Token);
            }
            else
            {
                vResult = REST_Helper.Post_Message("presentation/" + pPresentationId + "/getS3FileToken", vParams, pJSON_Web_Token);
            }

            if ((vResult == null) || !vResult.IsSuccessStatusCode)
            {
                return null;
            }

            // Result blocks until the body has been read, which is acceptable here because this
            // runs on the worker thread.
            Task<string> vAsyncResult = vResult.Content.ReadAsStringAsync();
            // The body is expected to hold data.signedUrl. If it does not, the dynamic access
            // throws, and the worker reports success -1.
            dynamic vResultData = JObject.Parse(vAsyncResult.Result);
            return vResultData.data.signedUrl.ToString();
        }
    }
}

/*
 * Uploads a presentation's thumbnail images to S3 storage. Upload_Thumbnails reads the thumbnail
 * list as a JSON array from the presentation's timings file and obtains an S3 upload token. It
 * gives each thumbnail a storage key under the token's key prefix, then posts the images one at a
 * time through Upload_One_Thumbnail as multipart form posts. Progress is reported through
 * OnUploadProgress after each image. The step's outcome (success, cancellation or failure) is
 * announced through OnUploadingStepTerminated.
 */
#region

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using pelroVo.Basics;
using pelroVo.Models;
using pelroVo.Translation;
using Newtonsoft.Json.Linq;

#endregion

namespace pelroVo.Helpers
{
    public partial class Upload_Helper
    {
        public int Upload_Thumbnails(List_Presentation pPresentation, string pJSON_Web_Token, int pSpeaker_Mode)
        {
            var _path = Path.Combine(path1: pPresentation.local_Path, path2: pPresentation.timings_File);
            // When an app-private copy of the file exists, it takes precedence over the path
            // inside the presentation folder; Upload_One_Thumbnail repeats the same lookup for
            // each image.
            var _App_Private_Path = NativeMethods.Get_App_Private_Path(_path);
            if (File.Exists(_App_Private_Path))
            {
                _path = _App_Private_Path;
            }
            // A missing list fails the step before any token request: the presentation is marked
            // as errored, listeners get success -1 with an exception naming the path, and the
            // caller gets -1.
            if (!File.Exists(_path))
            {
                Log_Helper.Error("Upload_Thumbnails -> Thumbnails not found : " + _path);
                pPresentation.upload_Progress = -1;
                pPresentation.uploaded        = Strings.ERROR;
                dynamic _progress_Data = new ExpandoObject();
                _progress_Data.parent_Thread = null;
                _progress_Data.success       = -1;
                _progress_Data.exception     = new Exception(Strings.THUMBNAILS_PATH_NOT_FOUND + " " + _path);

                if (OnUploadingStepTerminated is not null)
                {
                    OnUploadingStepTerminated.Invoke(
                        pPresentation.presentation_Id,
                        pPresentation.selected_Record_Id,
                        Strings.STEP_THUMBNAILS,
                        _progress_Data
                    );
                }

                return -1;
            }
            var _thumbnails =
                (List<Thumbnail>) JArray.Parse(File.ReadAllText(_path)).ToObject<IList<Thumbnail>>();

            // This try has no catch, so a JSON parse error above or an exception from the token
            // request propagates to the caller with no step-terminated event; only upload errors
            // are caught further down.
            try
            {
                Log_Helper.Info("Upload_Thumbnails -> start thumbnails upload  file : " + _path);
                var _s3_Token = Get_Upload_S3_Token(pPresentation.presentation_Id, pJSON_Web_Token, pSpeaker_Mode);
                if (_s3_Token is null || _s3_Token.Equals(string.Empty))
                {
                    throw new Exception(Strings.UNABLE_TO_GET_S3_TOKEN);
                }

                Log_Helper.Info("S3 Token for presentation " + pPresentation.presentation_Id + " :    " + _s3_Token.bucket);
                foreach (var _thumbnail in _thumbnails)
                {
                    // Each storage key is the token's key prefix plus the image file name, e.g.
                    // prefix abc and path C:\x\slide1.png give abc/slide1.png, so images sharing a
                    // file name get the same key.
                    _thumbnail.ID = _s3_Token.key + "/" + Path.GetFileName(_thumbnail.Path);
                }

                Thread.Sleep(1500);
                dynamic _progress_Data = new ExpandoObject();
                try
                {
                    var _counter    = 1;
                    var _items_Count = _thumbnails.Count;
                    // Images go up one after another; the first failure leaves the loop, so later
                    // images are not sent. An empty list sends nothing, raises no progress events
                    // and still reports success 1.
                    foreach (var _thumbnail in _thumbnails)
                    {
                        Upload_One_Thumbnail(pPresentation.presentation_Id, _thumbnail, _s3_Token);
                        Log_Helper.Console_Write_Line("Thumbnails upload progress: " + _counter + "/" + _items_Count);
                        if (OnUploadProgress is not null)
                        {
                            // Percent is truncated: image 3 of 8 gives 3 * 1.0 / 8 * 100 = 37.5,
                            // reported as 37, while the last image gives exactly 100.
                            OnUploadProgress(
                                pPresentation.presentation_Id,
                                pPresentation.selected_Record_Id,
                                Strings.STEP_THUMBNAILS,
                                (int) (_counter * 1.0 / _items_Count * 100)
                            );
                        }

                        _counter++;
                    }

                    _progress_Data.success = 1;
                    _progress_Data.thumbnails = _thumbnails;
                }
                catch (Exception _ex)
                {
                    // Upload_One_Thumbnail blocks on Task.Result, so a cancelled or timed-out post
                    // arrives as an exception wrapping TaskCanceledException and is reported as
                    // success 0 rather than an error. A non-success status throws
                    // HttpRequestException directly, with no inner exception, and counts as a
                    // failure.
                    if (_ex.InnerException is not null && _ex.InnerException.GetType() == typeof(TaskCanceledException))
                    { // upload cancelled event
                        _progress_Data.success = 0;
                    }
                    else
                    {
                        _progress_Data.success = -1;
                        _progress_Data.exception = _ex;
                        Log_Helper.Error("Upload thumbnail error", _ex);
                    }
                }

                if (OnUploadingStepTerminated is not null)
                {
                    OnUploadingStepTerminated.Invoke(
                        pPresentation.presentation_Id,
                        pPresentation.selected_Record_Id,
                        Strings.STEP_THUMBNAILS,
                        _progress_Data
                    );
                }

                // Success (1) and cancellation (0) both return 0; only a failure returns -1.
                return _progress_Data.success < 0 ? -1 : 0;
            }
            finally
            {
            }
        }

        private void Upload_One_Thumbnail(string pPresentationId, Thumbnail pThumbnail, S3_Token pS3Token)
        {
            var _path = pThumbnail.Path;
            var _App_Private_Path = NativeMethods.Get_App_Private_Path(_path);
            if (File.Exists(_App_Private_Path))
            {
                _path = _App_Private_Path;
            }
            // The image is opened read-only and shared for reading, so other readers of the file
            // are not blocked during the post.
            var _file_Stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);

            using (var progressMessageHandler = new ProgressMessageHandler())
            {
                using (var _httpClient = HttpClientFactory.Create(progressMessageHandler))
                {
                    using (var _mulitpartConent = new MultipartFormDataContent())
                    {
                        // Each image gets up to one hour; exceeding it cancels the post, which the
                        // caller treats as a cancellation rather than an error.
                        _httpClient.Timeout = new TimeSpan(1, 0, 0);
                        // The form fields carry the token's signed POST policy values. The file
                        // part goes last, as S3 POST uploads expect, and carries the thumbnail's
                        // original path as its file name.
                        _mulitpartConent.Add(new StringContent(pThumbnail.ID), "\"key\"");
                        _mulitpartConent.Add(new StringContent(pS3Token.X_Amz_Credential), "\"X-Amz-Credential\"");
                        _mulitpartConent.Add(new StringContent(pS3Token.X_Amz_Algorithm), "\"X-Amz-Algorithm\"");
                        _mulitpartConent.Add(new StringContent(pS3Token.X_Amz_Date), "\"X-Amz-Date\"");
                        _mulitpartConent.Add(new StringContent(pS3Token.X_Amz_Signature), "\"X-Amz-Signature\"");
                        _mulitpartConent.Add(new StringContent(pS3Token.Policy), "\"Policy\"");
                        _mulitpartConent.Add(new StreamContent(_file_Stream), "\"file\"", pThumbnail.Path);

                        // Disable unnecessary quotes around the boundary-string
                        NameValueHeaderValue _boundary =
                            _mulitpartConent.Headers.ContentType.Parameters.FirstOrDefault(
                                p => p.Name == "boundary");
                        if (_boundary != null)
                            _boundary.Value = _boundary.Value.Replace("\"", string.Empty);


                        // The handler only logs byte counts at debug level; it is attached before
                        // the post starts so that it sees every send-progress event.
                        progressMessageHandler.HttpSendProgress += (object sender, HttpProgressEventArgs e) =>
                        {
                            Log_Helper.Debug("  Thumbnail sending progress: " + e.BytesTransferred + " /" + e.TotalBytes);
                        };

                        _httpClient.DefaultRequestHeaders.Clear();

                        var _post_Task        = _httpClient.PostAsync(pS3Token.url, _mulitpartConent);
                        // This blocks the calling thread until the response arrives, and any
                        // failure of the task surfaces as an AggregateException.
                        var _http_Respons_Msg = _post_Task.Result;
                        if (!_http_Respons_Msg.IsSuccessStatusCode)
                        {
                            Log_Helper.Error("Upload_One_Thumbnail error : " + _http_Respons_Msg.ReasonPhrase);
                            throw new HttpRequestException("Upload_One_Thumbnail error : " + (int) _http_Respons_Msg.StatusCode + " " + _http_Respons_Msg.ReasonPhrase);
                        }
                        else
                        {
                            Log_Helper.Info("Upload_One_Thumbnail finished");
                        }

                        // The response body is read only to log it; a successful upload needs
                        // nothing from it.
                        var _result = _http_Respons_Msg.Content.ReadAsStringAsync().Result;
                        Log_Helper.Debug(_result.ToString());
                    }
                }
            }

            _file_Stream.Close();
            _file_Stream.Dispose();
        }
    }
}

/*
 * Uploads a local video file to a video host as one multipart POST and returns the new video's id
 * and security token. It also fetches an upload token from the pelroVo REST API. Upload_One_Video
 * reports send progress through OnUploadProgress, blocks until the host answers, and throws on any
 * non-success status. Get_Upload_Speaker_Video_Token picks the speaker or plain presentation route
 * and returns an empty string when the call fails.
 */
using pelroVo.Basics;
using pelroVo.Models;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace pelroVo.Helpers
{
    public partial class Upload_Helper
    {
        /// <summary>
        /// upload une vidéo sur Sprout
        /// </summary>
        /// <param name="pPresentationId"></param>
        /// <param name="pRecord_Id"></param>
        /// <param name="pVideoTitle"></param>
        /// <param name="pVideoToken"></param>
        /// <param name="pVideoPath"></param>
        /// <param name="pStep_Video"></param>
        /// <returns></returns>
        private UploadVideoInfo Upload_One_Video(string pPresentationId, int pRecord_Id,
            string pVideoTitle, string pVideoToken, string pVideoPath, string pStep_Video)
        {
            UploadVideoInfo rResult = null;

            // A second read handle on the same file; FileShare.Read on both opens lets this stream
            // coexist with the one given to content below.
            FileStream fileStream = new FileStream(pVideoPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            using (var progress = new System.Net.Http.Handlers.ProgressMessageHandler())
            using (var httpClient = HttpClientFactory.Create(progress))
            using (StreamContent content = new StreamContent(File.Open(pVideoPath, FileMode.Open, FileAccess.Read, FileShare.Read)))
            using (MultipartFormDataContent formData = new MultipartFormDataContent())
            {
                // The whole video goes in a single request, so HttpClient's default 100-second
                // timeout would be too short for large files.
                httpClient.Timeout = new TimeSpan(4, 0, 0); //4 hours

                // Part names are passed with their quotes included, so the quotes appear in each
                // part's Content-Disposition.
                formData.Add(new StringContent(pVideoTitle), "\"title\"");
                formData.Add(new StringContent(pVideoToken), "\"token\"");
                //le code suivant est présent 2 fois : s'il y a un 3ème push dans le flux, la video n'est pas acceptée
                formData.Add(new StreamContent(fileStream), "\"source_video\"", System.IO.Path.GetFileName(pVideoPath));
                // This part gets an explicit octet-stream type and a hand-written
                // Content-Disposition carrying the same name and file name as the part added
                // above.
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                content.Headers.Add("Content-Disposition", "form-data; name=\"source_video\"; filename=\"" + System.IO.Path.GetFileName(pVideoPath) + "\"");
                formData.Add(content, "\"source_video\"", System.IO.Path.GetFileName(pVideoPath));

                //retirer le guillemet qui marche pas
                var multipartContent = formData.Headers.ContentType.Parameters
                                           .FirstOrDefault(p => p.Name == "boundary");

                // MultipartContent writes its generated boundary in quotes in the Content-Type
                // header; this strips them so the header reads boundary=value.
                if (multipartContent != null)
                {
                    multipartContent.Value = multipartContent.Value.Replace("\"", string.Empty);
                }

                // Progress is a percentage: for example, 250 of 1000 bytes gives 0.25 * 100 = 25.
                progress.HttpSendProgress += (sender, e) =>
                {
                    Log_Helper.Console_Write_Line("Progression de l'envoi: " + e.BytesTransferred + "/" + e.TotalBytes);
                    if (OnUploadProgress != null)
                        OnUploadProgress(pPresentationId, pRecord_Id, pStep_Video, (int)(((e.BytesTransferred * 1.0) / e.TotalBytes) * 100));
                };

                // Setting PELROVO_VIDEO_HOST_URL points the upload at another video host (unset: the address below)
                string tVideo_Host = Environment.GetEnvironmentVariable("PELROVO_VIDEO_HOST_URL");
                // An unset or empty variable falls back to the default address; "v1/videos" below
                // is resolved relative to this base.
                httpClient.BaseAddress = new Uri(string.IsNullOrEmpty(tVideo_Host) ? "https://api.sproutvideo.com/" : tVideo_Host);
                httpClient.DefaultRequestHeaders.Clear();
                // Blocks the calling thread for 1.5 seconds before sending.
                Thread.Sleep(1500);

                Task<HttpResponseMessage> response = httpClient.PostAsync("v1/videos", formData);
                // .Result blocks until the whole response arrives; a transport failure surfaces as
                // an AggregateException.
                HttpResponseMessage output = response.Result;
                // On failure the reason phrase and response body are logged and an exception is
                // thrown, so the method never returns a partial result.
                if (!output.IsSuccessStatusCode)
                {
                    Log_Helper.Error("Upload_One_Video error : " + output.ReasonPhrase);
                    string sBadMessage = output.Content.ReadAsStringAsync().Result;
                    Log_Helper.Debug("   " + sBadMessage.ToString());
                    throw new Exception(output.ReasonPhrase);
                }

                string strResult = output.Content.ReadAsStringAsync().Result;
                Log_Helper.Console_Write_Line(strResult);

                // The response body is read dynamically, and only its id and security_token
                // members are kept.
                dynamic json = JObject.Parse(strResult);

                rResult = new UploadVideoInfo();
                rResult.video_Id = json.id;
                rResult.security_Token = json.security_token;
            };

            return rResult;
        }

        /// <summary>
        /// A pSpeaker_Mode of 1 uses the asspeaker route, and any other value uses the plain route.
        /// Both send an empty body with the JWT.
        /// </summary>
        private string Get_Upload_Speaker_Video_Token(string pPresentationId, string pJSON_Web_Token, int pSpeaker_Mode)
        {
            HttpResponseMessage rResponse;

            if (pSpeaker_Mode == 1)
                rResponse = REST_Helper.Post_Message("presentation/asspeaker/" + pPresentationId + "/getWebcamToken", "", pJSON_Web_Token);
            else
                rResponse = REST_Helper.Post_Message("presentation/" + pPresentationId + "/getWebcamToken", "", pJSON_Web_Token);

            // Callers must treat an empty string as failure, because no exception is raised here.
            if (rResponse == null || !rResponse.IsSuccessStatusCode)
            {
                return "";
            }
            Task<string> data2 = rResponse.Content.ReadAsStringAsync();
            dynamic json = JObject.Parse(data2.Result);
            // The token is the "data" member of the response JSON, converted to text.
            return json.data.ToString();
        }
    }
}

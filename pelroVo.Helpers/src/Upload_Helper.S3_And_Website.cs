/*
 * Gets an upload token from a REST API, uploads a presentation file to S3 with a signed form POST,
 * and records the uploaded file against the presentation. For both the token request and the
 * update, speaker mode 1 picks the speaker endpoint and any other value picks the room endpoint.
 * The upload takes the signed fields from an S3_Token object and reports its percentage through
 * OnUploadProgress. The update sends the file path and presentation date as a JSON PATCH body.
 */
using pelroVo.Basics;
using pelroVo.Models;
using pelroVo.SQL;
using pelroVo.Translation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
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
    /// Returns the S3 response, or null if any exception is thrown; the finally block closes the
    /// file stream on both paths.
    /// </summary>
    private async Task<HttpResponseMessage> Upload_One_Presentation_File_To_S3(string pPresentationId, string pFilePath, int pRecord_Id, S3_Token pS3Token)
    {
      FileStream pFile = new FileStream(pFilePath,FileMode.Open,FileAccess.Read,FileShare.Read);

      try
      {
        using (var handler = new System.Net.Http.Handlers.ProgressMessageHandler())
        {
          using (HttpClient client = HttpClientFactory.Create(handler))
          {
            using (var formData = new System.Net.Http.MultipartFormDataContent())
            {
              // A four-hour timeout replaces HttpClient's 100-second default, so large uploads are
              // not cut off.
              client.Timeout = new TimeSpan(4,0,0);
              // MultipartFormDataContent writes its boundary parameter in quotes; this leaves the
              // bare value in the Content-Type header.
              var boundaryValue = formData.Headers.ContentType.Parameters.FirstOrDefault(p => p.Name == "boundary");
              if (boundaryValue != null)
              {
                boundaryValue.Value = boundaryValue.Value.Replace("\"", String.Empty);
              }
              client.DefaultRequestHeaders.ConnectionClose = true;

              // The object key is the token's key prefix plus the file name, so prefix "abc" and
              // path C:\v\talk.mp4 give "abc/talk.mp4". The file part is added last because S3
              // ignores form fields that come after the file.
              formData.Add(new StringContent(pS3Token.key + "/" +Path.GetFileName(pFilePath)), "\"key\"");
              formData.Add(new StringContent(pS3Token.X_Amz_Credential), "\"X-Amz-Credential\"");
              formData.Add(new StringContent(pS3Token.X_Amz_Algorithm), "\"X-Amz-Algorithm\"");
              formData.Add(new StringContent(pS3Token.X_Amz_Date), "\"X-Amz-Date\"");
              formData.Add(new StringContent(pS3Token.X_Amz_Signature), "\"X-Amz-Signature\"");
              formData.Add(new StringContent(pS3Token.Policy), "\"Policy\"");
              formData.Add(new StreamContent(pFile), "\"file\"", Path.GetFileName(pFilePath));
              handler.HttpSendProgress += (sender, e) =>
              {
                Log_Helper.Console_Write_Line("Progression de l'envoi de la présentation: " + e.BytesTransferred.ToString() + "/" +e.TotalBytes.ToString());
                // The percentage comes from bytes sent over total bytes, so 50 of 200 bytes
                // reports 25.
                OnUploadProgress?.Invoke(pPresentationId, pRecord_Id, Strings.STEP_PRESENTATION_FILE, (int)((e.BytesTransferred * 1.0 / e.TotalBytes)*100));
              };
              return await client.PostAsync(pS3Token.url, formData);
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log_Helper.Debug(ex.Message, ex);
        return null;
      }
      finally
      {
        pFile.Close();
        pFile.Dispose();
      }
    }

    private bool Update_Website(string pPresentationId, DateTime pPresentationDate, string pSpeakerId, int pRecord_Id, string pFilePath, string pJSON_Web_Token, int pSpeaker_Mode)
    {
      bool aResult = false;

      using (System.IO.Stream pJSON = GenerateStreamFromString("{\r\n  \"file\" : \"" + pFilePath + "\",\r\n  \"date\" : \"" + pPresentationDate.ToString("yyyy-MM-dd HH:mm") + "\"\r\n}"))
      {
        HttpResponseMessage aRes;
        // Speaker mode 1 patches the speaker endpoint; any other value patches the room endpoint.
        if (pSpeaker_Mode == 1)
          aRes = REST_Helper.Patch_Message("presentation/" + pPresentationId + "/addPresentationSpeaker", new StreamContent(pJSON), pJSON_Web_Token);
        else
          aRes = REST_Helper.Patch_Message("presentation/" + pPresentationId + "/addPresentationRoom", new StreamContent(pJSON), pJSON_Web_Token);

        // The body is read synchronously and logged in every case; true is returned only for a
        // success status.
        string aWebResponse = aRes.Content.ReadAsStringAsync().Result;
        if (!aRes.IsSuccessStatusCode)
        {
          Log_Helper.Error("Update website error \n  " + aWebResponse, null);
        }
        else
        {
          aResult = true;    
        }
        Log_Helper.Console_Write_Line(aWebResponse.ToString());
        return aResult;
      }
    }

    private string Get_Upload_Presentation_Video_Token(string pPresentationId, string pJSON_Web_Token, int pSpeaker_Mode)
    {
      HttpResponseMessage aRes;
      if (pSpeaker_Mode == 1)
        aRes = REST_Helper.Post_Message("presentation/asspeaker/" + pPresentationId + "/getToken", "", pJSON_Web_Token);
      else
        aRes = REST_Helper.Post_Message("presentation/" + pPresentationId + "/getToken", "", pJSON_Web_Token);

      // An empty string tells the caller the request failed, whether the response was null or had
      // a non-success status.
      if (aRes == null || !aRes.IsSuccessStatusCode)
      {
        return "";
      }

      var aResult = aRes.Content.ReadAsStringAsync();
      // The token is the "data" member of the JSON response, returned as a string.
      dynamic aJSONResult = JObject.Parse(aResult.Result);
      return (aJSONResult.data).ToString();
    }

  }

}

/*
 * Asks the REST backend for S3 upload credentials for one presentation and copies the JSON reply
 * into an S3_Token. Any request failure gives null.
 */
using System;
using System.Windows;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;
using System.Security.Cryptography;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using pelroVo.Models;
using pelroVo.Translation;
using pelroVo.Basics;

namespace pelroVo.Helpers
{
	public partial class Upload_Helper
	{
		private S3_Token Get_Upload_S3_Token(string pPresentationId, string pJSON_Web_Token, int pSpeaker_Mode)
		{
			HttpResponseMessage vResponse;

			// Only the value 1 picks the as-speaker route. Any other value, including 0, uses the
			// plain presentation route.
			if(pSpeaker_Mode == 1)
				vResponse = REST_Helper.Post_Message("presentation/asspeaker/" + pPresentationId + "/getS3Token", "", pJSON_Web_Token);
			else
				vResponse = REST_Helper.Post_Message("presentation/" + pPresentationId + "/getS3Token", "", pJSON_Web_Token);

			// A null reply or a non-success status returns null instead of throwing, so callers
			// must check for null.
			if(vResponse == null || !vResponse.IsSuccessStatusCode)
			{
				return null;
			}

			Task<String> vResponseJson = vResponse.Content.ReadAsStringAsync();
			// Reading .Result blocks this thread until the body has been read.
			dynamic vResponseData = JObject.Parse(vResponseJson.Result);

			var vToken = new S3_Token();

			vToken.url = vResponseData.data.s3.url.ToString();

			vToken.key = vResponseData.data.key.ToString();

			// Fetch all fields
			foreach(JProperty vField in vResponseData.data.s3.fields.Properties())
			{
				// Names match exactly and case-sensitively. Unknown fields are skipped, and fields
				// that are absent leave their token property unset.
				if(vField.Name.Equals("bucket"))
					vToken.bucket = vField.Value.ToString();

				else if(vField.Name.Equals("X-Amz-Algorithm"))
					vToken.X_Amz_Algorithm = vField.Value.ToString();

				else if(vField.Name.Equals("X-Amz-Credential"))
					vToken.X_Amz_Credential = vField.Value.ToString();

				else if(vField.Name.Equals("X-Amz-Date"))
					vToken.X_Amz_Date = vField.Value.ToString();

				else if(vField.Name.Equals("X-Amz-Signature"))
					vToken.X_Amz_Signature = vField.Value.ToString();

				else if(vField.Name.Equals("Policy"))
					vToken.Policy = vField.Value.ToString();
			}

			return vToken;
		}
	}
}

/*
 * Holds presigned S3 POST fields together with the presentation id and an id. ToString writes the
 * url, bucket, signing fields, policy and key as quoted name:value lines joined by CRLF. It omits
 * presentation_Id and id and adds no braces or commas.
 */
namespace pelroVo.Models
{
    public class S3_Token
    {
        public string presentation_Id { get; set; }
        public int id { get; set; }
        public string url { get; set; }
        public string bucket { get; set; }
        public string X_Amz_Algorithm { get; set; }
        public string X_Amz_Credential { get; set; }
        public string X_Amz_Date { get; set; }
        public string X_Amz_Signature { get; set; }
        public string Policy { get; set; }
        public string key { get; set; }

        public override string ToString()
        {
            return "\"url\":\"" + url + "\"\r\n" +
            "\"bucket\":\"" + bucket + "\"\r\n" +
            "\"X_Amz_Algorithm\":\"" + X_Amz_Algorithm + "\"\r\n" +
            "\"X_Amz_Credential\":\"" + X_Amz_Credential + "\"\r\n" +
            "\"X_Amz_Date\":\"" + X_Amz_Date + "\"\r\n" +
            "\"X_Amz_Signature\":\"" + X_Amz_Signature + "\"\r\n" +
            "\"Policy\":\"" + Policy + "\"\r\n" +
            "\"key\":\"" + key + "\"";
        }
    }
}

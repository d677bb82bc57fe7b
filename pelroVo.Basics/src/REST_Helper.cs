/*
 * Sends JSON GET, POST and PATCH requests through one shared static HttpClient and returns the
 * HttpResponseMessage, or null when a request fails. The client property builds the client lazily,
 * and builds a new one after ByPassProxy clears it. Its base address comes from an environment
 * variable or, on the first request that finds it unset, from the production or staging constant
 * chosen by Set_Staging_Mode. Accept and Authorization are set on the shared client's default
 * headers, so they carry over from one call to the next.
 */
using log4net;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace pelroVo.Basics
{
    public class REST_Helper
    {

        private const string PRODUCTION_API_BASE_URL = "https://api.backend.example/prod/api/";
        private const string STAGING_API_BASE_URL = "https://api-stage.backend.example/stage/api/";
        /// <summary>
        /// False until the client property builds a client; ByPassProxy resets it to force a new
        /// build with the new proxy setting.
        /// </summary>
        private static bool mInit = false;
        private static bool mBypassProxy = true;
        /// <summary>
        /// Defaults to production. It is read only when a request finds BaseAddress unset, so a
        /// change made after the first request has no effect until ByPassProxy forces a new client.
        /// </summary>
        private static bool mProduction = true;

        #region PROPERTIES

        private static HttpClient mHttpClient = null;
        private static HttpClient client
        {
            get
            {
                // Either condition alone triggers a new build; the new client starts with no
                // BaseAddress unless the variable below is set.
                if (mHttpClient == null || !mInit)
                {
                    var handler = new HttpClientHandler();

                    if (mBypassProxy == true)
                    {
                        handler.Proxy = null;
                        handler.DefaultProxyCredentials = null;
                        handler.UseProxy = false;
                    }

                    if (handler.SupportsAutomaticDecompression)
                    {
                        // With decompression on, the handler asks for gzip and deflate and hands
                        // callers content that is already decompressed.
                        handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
                    }

                    mHttpClient = HttpClientFactory.Create(handler);
                    // Setting PELROVO_API_BASE_URL points the client at another backend (unset: the constants below)
                    string tBase_Url = Environment.GetEnvironmentVariable("PELROVO_API_BASE_URL");
                    if (!string.IsNullOrEmpty(tBase_Url))
                        mHttpClient.BaseAddress = new Uri(tBase_Url);
                    mInit = true;
                }


                return mHttpClient;
            }
        }

        #endregion
        #region Public functions

        public static HttpResponseMessage Post_Message(string pUri, object pContent, string pBearerToken)
        {

            // BaseAddress can be set here only before the client sends its first request; a
            // relative pUri is then appended to the base path, which ends in a slash so its last
            // segment is kept.
            if (client.BaseAddress == null)
            {
                if (mProduction)
                    client.BaseAddress = new Uri(PRODUCTION_API_BASE_URL);
                else
                    client.BaseAddress = new Uri(STAGING_API_BASE_URL);
            }

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // An empty token leaves in place whatever Authorization header an earlier call set; a
            // null token throws here, before the try block.
            if (!pBearerToken.Equals(string.Empty))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pBearerToken);

            try
            {

                // IsFaulted is read right after the send starts, so it only sees failures that
                // have already completed; otherwise Result blocks until the response arrives, and
                // a later failure comes out as an AggregateException handled below.
                var response = client.PostAsJsonAsync<object>(pUri, pContent);
                if (response.IsFaulted)
                    return null;

                return response.Result;
            }
            catch (Exception ex)
            {
                Log_Helper.Error("Post_Message error", ex);
                return null;
            }
        }

        public static HttpResponseMessage Patch_Message(string pUri, HttpContent pContent, string pBearerToken)
        {
            if (client.BaseAddress == null)
            {
                if (mProduction)
                    client.BaseAddress = new Uri(PRODUCTION_API_BASE_URL);
                else
                    client.BaseAddress = new Uri(STAGING_API_BASE_URL);
            }

            HttpMethod method = new HttpMethod("PATCH");
            // The request is built by hand because no PATCH shortcut is used; the caller's
            // HttpContent is sent as given, not serialized to JSON.
            var request = new HttpRequestMessage(method, pUri) { Content = pContent };

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (!pBearerToken.Equals(string.Empty))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pBearerToken);

            try
            {
                var response = client.SendAsync(request);
                if (response.IsFaulted)
                {
                    Log_Helper.Error("Post_Message error", response.Exception);
                    return null;
                }

                return response.Result;
            }
            catch (TaskCanceledException tce)
            {
                Log_Helper.Warn("Patch_Message canceled", tce);
                return null;
            }
            catch (AggregateException ae)
            {
                Log_Helper.Error("Patch_Message error", ae);
                return null;
            }
        }

        public static HttpResponseMessage Get_Message(string pUri, string pBearerToken)
        {

            if (client.BaseAddress == null)
            {
                if (mProduction)
                    client.BaseAddress = new Uri(PRODUCTION_API_BASE_URL);
                else
                    client.BaseAddress = new Uri(STAGING_API_BASE_URL);
            }

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Unlike Post_Message and Patch_Message, this sets the header even when the token is
            // empty.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pBearerToken);

            var response = client.GetAsync(pUri);
            // WhenAny completes without throwing when the request fails, so this wait blocks until
            // the request ends and IsFaulted below reflects the final state.
            Task.WhenAny(response).Wait();
            if (response.IsFaulted)
            {
                Log_Helper.Error("Get_Message error", response.Exception);
                return null;
            }
            else
                return response.Result;
        }

        /// <summary>
        /// Function for test/staging mode
        /// </summary>
        /// <param name="pStaging_Mode"></param>
        public static void Set_Staging_Mode(bool pStaging_Mode)
        {
            mProduction = !pStaging_Mode;
        }

        public static void ByPassProxy(bool pByPass)
        {
            // The current client is dropped rather than edited, because a handler's proxy settings
            // can't be changed once it has sent a request; the next use of client builds a new
            // one.
            mInit = false;
            mBypassProxy = pByPass;
            mHttpClient = null;
        }

        #endregion

    }
}

/*
 * Holds one user's session state: credentials, the web token returned by login, and the room,
 * presentations, speakers and events fetched with that token. The constructor picks the staging or
 * production REST mode and the media base URL. It creates a data folder under the user's
 * application data, loads saved settings and points logging at a log file stamped with the start
 * time. Room_Connect and Speaker_Connect post credentials, store the token and save the
 * credentials through AppSettings, then call the matching Get_*_Context method, which uses the
 * token to fill the lists. Disconnect clears the session fields but keeps the lists and the saved
 * credentials.
 */
using pelroVo.Basics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using static System.Net.Mime.MediaTypeNames;

namespace pelroVo.Models
{
    public class UserContext
    {
        /// <summary>
        /// Becomes true only after a login request returns a success status; it is exposed
        /// read-only through connected.
        /// </summary>
        public bool mConnected;
        /// <summary>
        /// Room_Connect sets this to 0 and Speaker_Connect sets it to 1; it is saved to the config
        /// file with the credentials.
        /// </summary>
        public int mSpeakerMode;
        /// <summary>
        /// After Speaker_Connect this holds the event identifier, not an email address.
        /// </summary>
        public String mEmail;
        public String mName;
        public String mLogin;
        public String mPassword;
        public String mUser_Id;
        /// <summary>
        /// Sent with each Get_Message call in the context methods; it is empty before login, after
        /// a failed login and after Disconnect.
        /// </summary>
        public String mJSON_Web_Token;
        public DateTime? mConnectionTime;
        public List<Presentation> mPresentations;
        public List<Speaker> mSpeakers;
        public List<Event> mEvents;
        public Event mSelected_Event;
        public Room mSelected_Room;
        /// <summary>
        /// Reset to empty on construction, on a failed login and on Disconnect.
        /// </summary>
        public String mSelected_Presentation_Id;
        private bool mProduction_Mode;
        public String mBaseFolderPath;
        public String mBaseMediaURL;
        private String mLanguage;


        public bool connected { get { return mConnected; } }
        /// <summary>
        /// Only the first two letters count, in any case: "en-GB" is stored as "en-US" and "Fr" as
        /// "fr-FR". Any other prefix throws with the localized unsupported-language message.
        /// </summary>
        public String Language
        {  get { return mLanguage; } 
           // This length check must come first, because Substring(0,2) on a shorter string would
           // throw ArgumentOutOfRangeException instead of the localized error.
           set { if (value.Length < 2)  throw new Exception(string.Format(Translation.Strings.ERROR_UNSUPPORTED_LANGUAGE, value));
                 if (!value.Substring(0,2).ToUpper().Equals("FR") && !value.Substring(0,2).ToUpper().Equals("EN"))  throw new Exception(string.Format(Translation.Strings.ERROR_UNSUPPORTED_LANGUAGE, value));
                 if (value.Substring(0,2).ToUpper().Equals("FR")) mLanguage = "fr-FR";
                 else if (value.Substring(0, 2).ToUpper().Equals("EN")) mLanguage = "en-US";
                 // Only the calling thread's number, date and resource culture changes; other
                 // threads keep their own culture.
                 Thread.CurrentThread.CurrentCulture = new CultureInfo(mLanguage);
                 Thread.CurrentThread.CurrentUICulture = new CultureInfo(mLanguage);
               }
        }
        public bool isProduction_Mode { get { return mProduction_Mode; } }


        /// <summary>
        /// pStartDateTime is used only to name the log file; pProduction_Mode chooses the endpoints
        /// and the media base URL.
        /// </summary>
        public UserContext(DateTime pStartDateTime, bool pProduction_Mode)
        {
            mConnected = false;
            mSpeakerMode = 0;
            mEmail = "";
            mName = "";
            mLogin = "";
            mPassword = "";
            mUser_Id = "";
            mJSON_Web_Token = "";
            mConnectionTime = null;
            mSelected_Event = null;
            mSelected_Room = null;
            mSelected_Presentation_Id = "";
            mLanguage = "fr-FR";
            mPresentations = new List<Presentation>();
            mSpeakers = new List<Speaker>();
            mEvents = new List<Event>();

            // REST_Helper is given the inverse of the production flag, so production turns staging
            // mode off.
            if (pProduction_Mode)
            {
                mProduction_Mode = true;
                mBaseMediaURL = "https://media-cdn.example/";
                mBaseMediaURL = "https://app-media.example";
                REST_Helper.Set_Staging_Mode(false);
            }
            else
            {
                mProduction_Mode = false;
                mBaseMediaURL = "https://stage-media-cdn.example";
                mBaseMediaURL = "https://stage-app-media.example/";
                REST_Helper.Set_Staging_Mode(true);
            }


            // The folder and its avatars subfolder are created only when missing, so repeated
            // starts reuse them.
            mBaseFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "pelroVo Data");
            if (!Directory.Exists(mBaseFolderPath)) Directory.CreateDirectory(mBaseFolderPath);
            if (!Directory.Exists(Path.Combine(mBaseFolderPath, "avatars"))) Directory.CreateDirectory(Path.Combine(mBaseFolderPath, "avatars"));
            // Runs after every default above is assigned, so any values it writes into this object
            // replace those defaults.
            AppSettings.Load(this, "pelroVo.config");

            // The time part uses dots instead of colons, which are not allowed in Windows file
            // names; a start at 14:07:09 gives a name ending in _14.07.09.log.
            Log_Helper.Set_FilePath(Path.Combine(mBaseFolderPath, "pelroVo_"+pStartDateTime.ToString("yyyy-MM-dd_HH.mm.ss") + ".log"));
            Log_Helper.Info("Base folder path : " + mBaseFolderPath, null);

            try
            {
            }
            catch(Exception pEx)
            {
                Log_Helper.Info("Application not launched as Windows package", pEx);
            } 
        }


        /**********************************************************************
         * 
         * Connection management through WebServices
         * 
         * *******************************************************************/
        public int Room_Connect(String pEmail, String pLogin, String pPassword)
        {
            // An ExpandoObject gives the request body exactly the members email, login and
            // password.
            dynamic jsonObject = new System.Dynamic.ExpandoObject();
            jsonObject.email = pEmail;
            jsonObject.login = pLogin;
            jsonObject.password = pPassword;

            // The empty last argument means no token is sent, since the user has none before
            // login.
            HttpResponseMessage response = REST_Helper.Post_Message("room/login", jsonObject, "");
            // Returns -1 when no response came back, leaving the session untouched; returns -2 on
            // an error status and 0 on success.
            if (response == null)
            {
                return -1;
            }
            // An error status clears the same session fields that Disconnect clears.
            if (!response.IsSuccessStatusCode)
            {
                this.mJSON_Web_Token = "";
                this.mName = "";
                this.mUser_Id = "";
                this.mConnectionTime = null;
                this.mConnected = false;
                this.mSelected_Event = null;
                this.mSelected_Room = null;
                this.mSelected_Presentation_Id = "";
                return -2;
            }

            this.mSpeakerMode = 0;
            this.mEmail = pEmail;
            this.mLogin = pLogin;
            this.mPassword = pPassword;
            // Credentials are written to the config only after the server accepts them; the list
            // names the fields and the Language property to save.
            AppSettings.Save(this, "mEmail,mLogin,mPassword,mSpeakerMode,Language", "pelroVo.config");
            // Result blocks the calling thread until the whole body has been read.
            var responseContent = response.Content.ReadAsStringAsync();
            dynamic jsonResult = JObject.Parse(responseContent.Result);
            // The token is read with .Value to get a plain string; name and user_id are converted
            // to strings by the dynamic assignment.
            this.mJSON_Web_Token = jsonResult.jwt.Value;
            this.mName = jsonResult.data.name;
            this.mUser_Id = jsonResult.data.user_id;
            this.mConnectionTime = DateTime.Now;
            this.mConnected = true;
            // Must run after mJSON_Web_Token is set, because the context requests authenticate
            // with it.
            Get_Room_Context();
            return 0;
        }
        /// <summary>
        /// Same flow and return codes as Room_Connect, but the event identifier is sent as
        /// event_slug and the login is sent as email.
        /// </summary>
        public int Speaker_Connect(String pEvent_Identifier, String pLogin, String pPassword)
        {
            dynamic jsonObject = new System.Dynamic.ExpandoObject();
            jsonObject.event_slug = pEvent_Identifier;
            jsonObject.email = pLogin;
            jsonObject.password = pPassword;

            HttpResponseMessage response = REST_Helper.Post_Message("speaker/login", jsonObject,"");
            if (response == null)
            {
                return -1;
            }
            if(!response.IsSuccessStatusCode)
            {
                this.mJSON_Web_Token = "";
                this.mName = "";
                this.mUser_Id = "";
                this.mConnectionTime = null;
                this.mConnected = false;
                this.mSelected_Event = null;
                this.mSelected_Room = null;
                this.mSelected_Presentation_Id = "";
                return -2;
            }

            this.mSpeakerMode = 1;
            this.mEmail = pEvent_Identifier;
            this.mLogin = pLogin;
            this.mPassword = pPassword;
            AppSettings.Save(this, "mEmail,mLogin,mPassword,mSpeakerMode,Language", "pelroVo.config");
            var responseContent = response.Content.ReadAsStringAsync();
            dynamic jsonResult = JObject.Parse(responseContent.Result);
            this.mJSON_Web_Token = jsonResult.jwt.Value;
            this.mName = jsonResult.data.name;
            // The speaker login response carries the id under data._id rather than data.user_id.
            this.mUser_Id = jsonResult.data._id;
            this.mConnectionTime = DateTime.Now;
            this.mConnected = true;
            Get_Speaker_Context();
            return 0;
        }

        public void Disconnect()
        {
            this.mJSON_Web_Token = "";
            this.mName = "";
            this.mUser_Id = "";
            this.mConnectionTime = null;
            this.mConnected = false;
            this.mSelected_Event = null;
            this.mSelected_Room = null;
            this.mSelected_Presentation_Id = "";
        }



        /// <summary>
        /// Makes two requests in order: room/me fills the selected room, then room/presentations
        /// replaces the three lists.
        /// </summary>
        public void Get_Room_Context()
        {
            var response = REST_Helper.Get_Message("room/me", this.mJSON_Web_Token);
            if (!response.IsSuccessStatusCode)
            {
                this.mSelected_Room = null;
                this.mPresentations.Clear();
                this.mSpeakers.Clear();
                this.mEvents.Clear();
                return;
            }
            var responseContent = response.Content.ReadAsStringAsync();
            dynamic jsonResult = JObject.Parse(responseContent.Result);
            // The data object of the reply is converted directly into a Room.
            this.mSelected_Room = ((JContainer)jsonResult.data).ToObject<Room>();

            response = REST_Helper.Get_Message("room/presentations", this.mJSON_Web_Token);
            if (!response.IsSuccessStatusCode)
            {
                this.mPresentations.Clear();
                this.mSpeakers.Clear();
                this.mEvents.Clear();
            }
            responseContent = response.Content.ReadAsStringAsync();
            jsonResult = JObject.Parse(responseContent.Result);
            // Besides the HTTP status, a statusCode field of 400 or more in the body makes this
            // throw.
            if (jsonResult.statusCode.Value >= 400)
            {
                throw new Exception("Connexion échouée");
            }
            // OfType drops null entries, so a null in the JSON array does not reach the list.
            this.mPresentations = ((JArray)jsonResult.data.presentations).ToObject<Presentation[]>().OfType<Presentation>().ToList();
            this.mSpeakers = ((JArray)jsonResult.data.speakers).ToObject<Speaker[]>().OfType<Speaker>().ToList();
            this.mEvents = ((JArray)jsonResult.data.events).ToObject<Event[]>().OfType<Event>().ToList();
     
            // Sorting and then reversing leaves the events in the opposite of the comparer's
            // order.
            Event_Start_Date_Comparer lComparer = new Event_Start_Date_Comparer();
            this.mEvents.Sort(lComparer);
            this.mEvents.Reverse();
        }
        /// <summary>
        /// Speaker sessions have no selected room, so the room is always set to null here; only the
        /// success status of speaker/me is checked.
        /// </summary>
        public void Get_Speaker_Context()
        {
            var response = REST_Helper.Get_Message("speaker/me", this.mJSON_Web_Token);
            if (!response.IsSuccessStatusCode)
            {
                this.mSelected_Room = null;
                this.mPresentations.Clear();
                this.mSpeakers.Clear();
                this.mEvents.Clear();
                return;
            }
            var responseContent = response.Content.ReadAsStringAsync();
            dynamic jsonResult = JObject.Parse(responseContent.Result);
            this.mSelected_Room = null;

            // Unlike the room variant, a failed request here clears the lists and returns, and the
            // body has no statusCode check.
            response = REST_Helper.Get_Message("speaker/presentations", this.mJSON_Web_Token);
            if (!response.IsSuccessStatusCode)
            {
                this.mPresentations.Clear();
                this.mSpeakers.Clear();
                this.mEvents.Clear();
                return;
            }
            responseContent = response.Content.ReadAsStringAsync();
            jsonResult = JObject.Parse(responseContent.Result);
            this.mPresentations = ((JArray)jsonResult.data.presentations).ToObject<Presentation[]>().OfType<Presentation>().ToList();
            this.mSpeakers = ((JArray)jsonResult.data.speakers).ToObject<Speaker[]>().OfType<Speaker>().ToList();
            this.mEvents = ((JArray)jsonResult.data.events).ToObject<Event[]>().OfType<Event>().ToList();

            Event_Start_Date_Comparer lComparer = new Event_Start_Date_Comparer();
            this.mEvents.Sort(lComparer);
            this.mEvents.Reverse();
        }

        /**********************************************************************
         * 
         * Utilitaires
         * 
         * *******************************************************************/
        public String Get_Media_URL(String media)
        {
            // An empty or null name gives "", and a name starting with "http" is returned
            // unchanged. Any other name is joined to mBaseMediaURL, with backslashes turned into
            // slashes; for example "img\a.png" gives the base followed by "/img/a.png". A name
            // starting with a slash is rooted, so Path.Combine returns it without the base.
            if (media == null || media.Equals(string.Empty)) return "";
            else if (media.StartsWith("http")) return media;
            else return Path.Combine(mBaseMediaURL, media).Replace('\\', '/');
        }
        public string Get_Language_2_Letters()
        {
            // With the values this class assigns, this returns "fr" or "en".
            return mLanguage.Substring(0, 2);
        }
    }
}

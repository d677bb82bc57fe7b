// Stand-in for the program's outside servers, on one HttpListener on 127.0.0.1:
//  - /api/      the backend REST API (logins, talks, presigned storage tokens, video tokens, status, support settings),
//  - /storage/  the object storage its presigned form POSTs and signed GET URLs point to,
//  - /video/    the third-party video host (POST v1/videos).
// Written from the program's callers (REST_Helper, UserContext, Download/Avatar/Upload/Support_Helper).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace pelroVo.StubBackend
{
    public class Backend
    {
        class Session { public JObject Account; public bool Speaker; public JObject Event; }
        public class Video { public string Id, SecurityToken, Title, Presentation_Id, Kind; public byte[] Data; }

        HttpListener mListener;
        JObject mData;
        byte[] mSecret;
        string mBase;
        readonly ConcurrentDictionary<string, Session> mSessions = new ConcurrentDictionary<string, Session>();
        readonly ConcurrentDictionary<string, string[]> mVideoTokens = new ConcurrentDictionary<string, string[]>();

        /// <summary>Stored objects, by key.</summary>
        public readonly ConcurrentDictionary<string, byte[]> Storage = new ConcurrentDictionary<string, byte[]>();
        /// <summary>Videos received by the video host, by id.</summary>
        public readonly ConcurrentDictionary<string, Video> Videos = new ConcurrentDictionary<string, Video>();
        /// <summary>Video infos received: (presentation id, body).</summary>
        public readonly Dictionary<string, JObject> Video_Infos = new Dictionary<string, JObject>();

        public string Api_Url => mBase + "api/";
        public string Video_Host_Url => mBase + "video/";

        public void Start(int pPort, string pDataFile)
        {
            mData = JObject.Parse(File.ReadAllText(pDataFile));
            mSecret = Encoding.UTF8.GetBytes((string)mData["secret"]);
            foreach (var f in (JObject)mData["files"]) Storage[f.Key] = Convert.FromBase64String((string)f.Value);
            mBase = "http://127.0.0.1:" + pPort + "/";
            mListener = new HttpListener();
            mListener.Prefixes.Add(mBase);
            mListener.Start();
            mListener.BeginGetContext(On_Request, null);
        }

        public void Stop()
        {
            mListener?.Close();
            mListener = null;
        }

        public JObject Presentation(string pId) => Talks().FirstOrDefault(t => (string)t["_id"] == pId);

        IEnumerable<JObject> Talks() => mData["presentations"].Cast<JObject>();

        static JObject Find(JToken pList, string pField, string pValue) => pList.Cast<JObject>().FirstOrDefault(o => (string)o[pField] == pValue);

        void On_Request(IAsyncResult pAr)
        {
            HttpListenerContext ctx;
            try { ctx = mListener.EndGetContext(pAr); mListener.BeginGetContext(On_Request, null); }
            catch (Exception) { return; } // stopped
            int code; object body;
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                byte[] input;
                using (var ms = new MemoryStream()) { ctx.Request.InputStream.CopyTo(ms); input = ms.ToArray(); }
                if (path.StartsWith("/api/")) (code, body) = Api(ctx.Request, path.Substring(5).Split('/'), input);
                else if (path.StartsWith("/storage/")) (code, body) = Storage_Request(ctx.Request, Uri.UnescapeDataString(path.Substring(9)), input);
                else if (path == "/video/v1/videos" && ctx.Request.HttpMethod == "POST") (code, body) = Video_Host(ctx.Request, input);
                else (code, body) = Error(404, "Not found");
            }
            catch (Exception ex) { (code, body) = Error(400, ex.Message); }
            Console.WriteLine("{0} {1} -> {2}", ctx.Request.HttpMethod, ctx.Request.Url.PathAndQuery, code);
            byte[] output = body as byte[] ?? (body == null ? new byte[0] : Encoding.UTF8.GetBytes(((JToken)body).ToString(Formatting.None)));
            try
            {
                ctx.Response.StatusCode = code;
                ctx.Response.ContentType = body is byte[] ? "application/octet-stream" : "application/json";
                ctx.Response.ContentLength64 = output.Length;
                ctx.Response.OutputStream.Write(output, 0, output.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }

        static (int, object) Error(int pCode, string pMessage) => (pCode, new JObject { ["statusCode"] = pCode, ["message"] = pMessage });
        static (int, object) Ok(int pCode, JToken pData) => (pCode, new JObject { ["statusCode"] = pCode, ["data"] = pData });

        string Sign(string pText) => BitConverter.ToString(new HMACSHA256(mSecret).ComputeHash(Encoding.UTF8.GetBytes(pText))).Replace("-", "").ToLowerInvariant();

        static string New_Id() => Guid.NewGuid().ToString("N");

        // ---------------------------------------------------------------- REST API
        (int, object) Api(HttpListenerRequest pRequest, string[] pPath, byte[] pInput)
        {
            string text = Encoding.UTF8.GetString(pInput).Trim();
            JObject json = text.StartsWith("{") ? JObject.Parse(text) : new JObject();
            string route = pRequest.HttpMethod + " " + string.Join("/", pPath);

            if (route == "POST room/login")
            {
                var room = mData["rooms"].Cast<JObject>().FirstOrDefault(r => (string)r["login"] == (string)json["login"]
                    && (string)r["password"] == (string)json["password"] && (string)r["email"] == (string)json["email"]);
                if (room == null) return Error(401, "Invalid credentials");
                return Login(new Session { Account = room }, new JObject { ["_id"] = room["_id"], ["name"] = room["name"], ["login"] = room["login"], ["user_id"] = room["user_id"] });
            }
            if (route == "POST speaker/login")
            {
                var speaker = mData["speakers"].Cast<JObject>().FirstOrDefault(s => (string)s["email"] == (string)json["email"] && (string)s["password"] == (string)json["password"]);
                var ev = Find(mData["events"], "slug", (string)json["event_slug"]);
                if (speaker == null || ev == null || !Talks().Any(t => (string)t["speaker_id"] == (string)speaker["_id"] && (string)t["event_id"] == (string)ev["_id"]))
                    return Error(401, "Invalid credentials");
                return Login(new Session { Account = speaker, Speaker = true, Event = ev }, Speaker_Json(speaker, null));
            }

            string auth = pRequest.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !mSessions.TryGetValue(auth.Substring(7), out Session session))
                return Error(401, "Unauthorized");

            switch (route)
            {
                case "GET room/me":
                    if (session.Speaker) return Error(403, "Forbidden");
                    return Ok(200, new JObject { ["_id"] = session.Account["_id"], ["name"] = session.Account["name"], ["login"] = session.Account["login"], ["user_id"] = session.Account["user_id"] });
                case "GET speaker/me":
                    if (!session.Speaker) return Error(403, "Forbidden");
                    return Ok(200, Speaker_Json(session.Account, null));
                case "GET room/presentations":
                case "GET speaker/presentations":
                    if (session.Speaker != (pPath[0] == "speaker")) return Error(403, "Forbidden");
                    return Ok(200, Context(session));
                case "POST support/getSettings":
                    var ftp = (JObject)mData["support_ftp"];
                    return Ok(201, new JObject { ["server"] = ftp["server"], ["port"] = ftp["port"], ["login"] = ftp["login"], ["password"] = ftp["password"] });
            }

            // presentation/{id}/{action} or presentation/asspeaker/{id}/{action}
            if (pPath[0] != "presentation" || pPath.Length < 3) return Error(404, "Not found");
            bool asSpeaker = pPath[1] == "asspeaker";
            string id = asSpeaker ? pPath[2] : pPath[1];
            string action = pPath[pPath.Length - 1];
            var talk = Visible_Talks(session).FirstOrDefault(t => (string)t["_id"] == id);
            if (talk == null) return Error(404, "Presentation not found");
            if ((asSpeaker || action == "addPresentationSpeaker") && !session.Speaker) return Error(403, "Forbidden");
            if ((action == "addPresentationRoom" || action == "changeStatus") && session.Speaker) return Error(403, "Forbidden");
            string prefix = "uploads/" + id + "/";

            switch (pRequest.HttpMethod + " " + action)
            {
                case "POST getS3FileToken":
                    string key = (string)json["object_key"] ?? "";
                    bool allowed = key.StartsWith(prefix) || talk["ppt"].Any(p => (string)p["file"] == key)
                        || (string)Find(mData["speakers"], "_id", (string)talk["speaker_id"])?["picture"] == key;
                    if (!allowed || !Storage.ContainsKey(key)) return Error(404, "Object not found");
                    string expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString();
                    // The signed URL carries an absolute Unix expiry time in X-Amz-Expires and, as
                    // X-Amz-Signature, a lowercase hex HMAC-SHA256 of the key, a newline and that
                    // time under the data file's secret. In Amazon S3 signed URLs, X-Amz-Expires
                    // is instead a lifetime in seconds counted from X-Amz-Date, and the signature
                    // is a Signature Version 4 signature over the whole request.
                    return Ok(201, new JObject { ["signedUrl"] = mBase + "storage/" + Uri.EscapeUriString(key) + "?X-Amz-Expires=" + expires + "&X-Amz-Signature=" + Sign(key + "\n" + expires) });
                case "POST getS3Token":
                    string upload_key = prefix + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
                    string policy = Convert.ToBase64String(Encoding.UTF8.GetBytes(new JObject {
                        ["expiration"] = DateTime.UtcNow.AddHours(4).ToString("o"),
                        ["conditions"] = new JArray(new JObject { ["bucket"] = "pelrovo-stand-in" }, new JArray("starts-with", "$key", upload_key + "/")) }.ToString(Formatting.None)));
                    string date = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'");
                    // In this stub, X-Amz-Algorithm is HMAC-SHA256 and the signature is an HMAC of
                    // the base64 policy taken directly with the shared secret. Amazon S3 expects
                    // AWS4-HMAC-SHA256 and a signature made with a signing key derived from the
                    // credential's date, region and service.
                    return Ok(201, new JObject { ["key"] = upload_key, ["s3"] = new JObject { ["url"] = mBase + "storage/", ["fields"] = new JObject {
                        ["bucket"] = "pelrovo-stand-in", ["X-Amz-Algorithm"] = "HMAC-SHA256", ["X-Amz-Credential"] = "stand-in/" + date.Substring(0, 8),
                        ["X-Amz-Date"] = date, ["Policy"] = policy, ["X-Amz-Signature"] = Sign(policy) } } });
                case "POST getToken":
                case "POST getWebcamToken":
                    string video_token = New_Id();
                    mVideoTokens[video_token] = new[] { id, action == "getToken" ? "presentation" : "webcam" };
                    return Ok(201, video_token);
                case "PATCH addPresentationRoom":
                case "PATCH addPresentationSpeaker":
                    string file = (string)json["file"];
                    if (file == null || !file.StartsWith(prefix) || !Storage.ContainsKey(file)) return Error(400, "File not in storage");
                    lock (mData) ((JArray)talk["ppt"]).Add(new JObject { ["file"] = file, ["date"] = json["date"] });
                    return Ok(200, talk);
                case "PATCH videoInfo":
                    foreach (var v in new[] { json, json["webcam"] as JObject })
                        if (v != null && !string.IsNullOrEmpty((string)v["video_id"]) && !(Videos.TryGetValue((string)v["video_id"], out Video video)
                            && video.Presentation_Id == id && video.SecurityToken == (string)v["security_token"]))
                            return Error(400, "Unknown video " + v["video_id"]);
                    lock (Video_Infos) Video_Infos[id] = json;
                    return Ok(200, talk);
                case "PATCH changeStatus":
                case "PATCH changeStatusUpdate":
                    if (string.IsNullOrEmpty((string)json["status"])) return Error(400, "status missing");
                    lock (mData) talk["status"] = json["status"];
                    return Ok(200, talk);
            }
            return Error(404, "Not found");
        }

        (int, object) Login(Session pSession, JObject pData)
        {
            string jwt = "stand-in." + New_Id();
            mSessions[jwt] = pSession;
            return (201, new JObject { ["statusCode"] = 201, ["jwt"] = jwt, ["data"] = pData });
        }

        static JObject Speaker_Json(JObject pSpeaker, string pPresentation_Id)
        {
            var s = new JObject { ["_id"] = pSpeaker["_id"], ["name"] = pSpeaker["name"], ["picture"] = pSpeaker["picture"] };
            if (pPresentation_Id != null) s["presentation_id"] = pPresentation_Id;
            return s;
        }

        IEnumerable<JObject> Visible_Talks(Session pSession) => Talks().Where(t => pSession.Speaker
            ? (string)t["speaker_id"] == (string)pSession.Account["_id"] && (string)t["event_id"] == (string)pSession.Event["_id"]
            : (string)t["room_id"] == (string)pSession.Account["_id"]);

        // The talks, their speakers and events, in the shape UserContext reads (data.presentations/speakers/events).
        JObject Context(Session pSession)
        {
            lock (mData)
            {
                var talks = Visible_Talks(pSession).ToList();
                var presentations = new JArray();
                foreach (var t in talks)
                {
                    var p = (JObject)t.DeepClone();
                    p["room_name"] = Find(mData["rooms"], "_id", (string)t["room_id"])?["name"];
                    presentations.Add(p);
                }
                var speakers = new JArray(talks.GroupBy(t => (string)t["speaker_id"])
                    .Select(g => Speaker_Json(Find(mData["speakers"], "_id", g.Key), (string)g.First()["_id"])));
                var events = new JArray(talks.Select(t => (string)t["event_id"]).Distinct().Select(e => Find(mData["events"], "_id", e)));
                return new JObject { ["presentations"] = presentations, ["speakers"] = speakers, ["events"] = events };
            }
        }

        // ---------------------------------------------------------------- storage
        (int, object) Storage_Request(HttpListenerRequest pRequest, string pKey, byte[] pInput)
        {
            if (pRequest.HttpMethod == "GET")
            {
                string expires = pRequest.QueryString["X-Amz-Expires"] ?? "0";
                if (pRequest.QueryString["X-Amz-Signature"] != Sign(pKey + "\n" + expires)
                    || long.Parse(expires) < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return Error(403, "Bad signature");
                return Storage.TryGetValue(pKey, out byte[] data) ? (200, (object)data) : Error(404, "No such key");
            }
            // Only a form POST to the storage root stores an object, and other methods get 405.
            // Amazon S3 also accepts a PUT to the object's own key.
            if (pRequest.HttpMethod != "POST" || pKey != "") return Error(405, "Method not allowed");
            var form = Multipart.Parse(pRequest.ContentType, pInput);
            string Field(string n) => form.TryGetValue(n, out var v) ? Encoding.UTF8.GetString(v.Item2) : null;
            string policy = Field("Policy"), key = Field("key");
            if (policy == null || Field("X-Amz-Signature") != Sign(policy) || key == null || !form.ContainsKey("file"))
                return Error(403, "Bad signature");
            var conditions = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(policy)));
            if ((DateTime)conditions["expiration"] < DateTime.UtcNow) return Error(403, "Policy expired");
            // Of the policy, only the expiration and the starts-with conditions on $key are
            // checked here, so the bucket condition and the credential and date fields are not
            // enforced. Amazon S3 rejects an upload that breaks any condition of its policy.
            foreach (var c in conditions["conditions"].OfType<JArray>())
                if ((string)c[0] == "starts-with" && (string)c[1] == "$key" && !key.StartsWith((string)c[2])) return Error(403, "Key not allowed");
            Storage[key] = form["file"].Item2;
            return (204, null);
        }

        // ---------------------------------------------------------------- video host
        (int, object) Video_Host(HttpListenerRequest pRequest, byte[] pInput)
        {
            var form = Multipart.Parse(pRequest.ContentType, pInput);
            string token = form.TryGetValue("token", out var t) ? Encoding.UTF8.GetString(t.Item2) : "";
            if (!mVideoTokens.TryRemove(token, out string[] grant)) return (401, new JObject { ["error"] = "Invalid token" });
            if (!form.TryGetValue("source_video", out var file) || file.Item2.Length == 0) return (400, new JObject { ["error"] = "source_video missing" });
            var video = new Video { Id = New_Id().Substring(0, 18), SecurityToken = New_Id().Substring(0, 10), Presentation_Id = grant[0], Kind = grant[1],
                Title = form.TryGetValue("title", out var title) ? Encoding.UTF8.GetString(title.Item2) : "", Data = file.Item2 };
            Videos[video.Id] = video;
            return (201, new JObject { ["id"] = video.Id, ["security_token"] = video.SecurityToken, ["title"] = video.Title, ["source_video_file_size"] = video.Data.Length });
        }
    }
}

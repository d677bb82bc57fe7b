using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using pelroVo.Helpers;
using pelroVo.Models;
using pelroVo.SQL;
using pelroVo.StubBackend;
using pelroVo.Translation;
using Xunit;
using Record = pelroVo.Models.Record;

namespace pelroVo.Tests
{
    /// <summary>The backend stand-in (stubs/backend), started once per test process on a free port of
    /// 127.0.0.1; the program is pointed at it through PELROVO_API_BASE_URL and PELROVO_VIDEO_HOST_URL
    /// before its first REST call (REST_Helper sets its base address once).</summary>
    public static class Stand_Ins
    {
        /// <summary>
        /// This is one backend for the whole test process, and the tests read its Storage, Videos,
        /// Video_Infos and Presentation(...) to check what the program sent.
        /// </summary>
        public static readonly Backend Backend = new Backend();
        public static readonly string Repo_Root;

        /// <summary>
        /// A static constructor runs before the first use of any Stand_Ins member, which puts the
        /// environment variables in place before any test signs in.
        /// </summary>
        static Stand_Ins()
        {
            Repo_Root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Repo_Root, "pelroVo.sln"))) Repo_Root = Path.GetDirectoryName(Repo_Root.TrimEnd('/', '\\'));
            // Listening on port 0 makes the OS pick a free port, and the listener is stopped so
            // the backend can bind that port.
            var vFree = new TcpListener(IPAddress.Loopback, 0);
            vFree.Start();
            int vPort = ((IPEndPoint)vFree.LocalEndpoint).Port;
            vFree.Stop();
            Backend.Start(vPort, Path.Combine(Repo_Root, "stubs", "backend", "backend.data.json"));
            Environment.SetEnvironmentVariable("PELROVO_API_BASE_URL", Backend.Api_Url);
            Environment.SetEnvironmentVariable("PELROVO_VIDEO_HOST_URL", Backend.Video_Host_Url);
        }

        /// <summary>A new user context, once the stand-in runs.</summary>
        public static UserContext New_User() => new UserContext(DateTime.Now, true);

        /// <summary>Signed in as the Rhône room's manager (0) or as the speaker Alice at Forum 2025 (1).</summary>
        public static UserContext Signed_In(int pSpeaker_Mode = 0)
        {
            var vUser = New_User();
            // Both connect methods return 0 on success, and a wrong password gives -2 as
            // SignInTests shows. The argument order differs: event, email and password for a
            // speaker, but email, room login and password for a room.
            Assert.Equal(0, pSpeaker_Mode == 1 ? vUser.Speaker_Connect("forum-2025", "alice@forum.test", "alice-pass")
                                               : vUser.Room_Connect("manager@forum.test", "rhone", "rhone-pass"));
            return vUser;
        }

        /// <summary>A record folder as a recording leaves it: the slide file, the webcam video (and the
        /// screen video), jpg thumbnails, timings.json and video_preview.html.</summary>
        public static Record New_Record(int pId, string pTalk, bool pWith_Screen)
        {
            string vDir = Temp_Folder("record");
            Directory.CreateDirectory(Path.Combine(vDir, "jpg"));
            // Seeding with the record id makes the same id always give the same file bytes.
            var vRandom = new Random(pId);
            var vTimings = new JArray();
            // The null entry is skipped below, so presentation.mp4 exists only when a screen video
            // is wanted.
            foreach (var vFile in new[] { "slides.pdf", "speaker.mp4", pWith_Screen ? "presentation.mp4" : null, "jpg/Diapositive1.jpg", "jpg/Diapositive2.jpg" })
            {
                if (vFile == null) continue;
                var vBytes = new byte[vFile.EndsWith(".mp4") ? 60000 : 3000];
                vRandom.NextBytes(vBytes);
                File.WriteAllBytes(Path.Combine(vDir, vFile), vBytes);
                // Each jpg gets a timing with an empty ID and its full path. Time is 12.5 times
                // the count before adding, so 0 for the first slide and 12.5 for the second.
                if (vFile.EndsWith(".jpg")) vTimings.Add(new JObject { ["ID"] = "", ["Path"] = Path.Combine(vDir, vFile), ["Time"] = 12.5 * vTimings.Count });
            }
            File.WriteAllText(Path.Combine(vDir, "timings.json"), vTimings.ToString());
            File.WriteAllText(Path.Combine(vDir, "video_preview.html"), "<html></html>");
            // File names are relative to local_Path, and without a screen presentation_Video_File
            // is an empty string rather than null.
            return new Record { id = pId, presentation_Id = pTalk, event_Id = "ev-forum25", room_Id = "room-rhone", local_Path = vDir, selected = true,
                presentation_File = "slides.pdf", speaker_Video_File = "speaker.mp4", presentation_Video_File = pWith_Screen ? "presentation.mp4" : "",
                timings_File = "timings.json", created_At = DateTime.Now };
        }

        public static List_Presentation For_Upload(Record pRecord, string pSpeaker_Id)
        {
            var vPresentation = new List_Presentation(pRecord.room_Id, pRecord.event_Id, pRecord.presentation_Id, pSpeaker_Id) { name = "Talk " + pRecord.presentation_Id };
            vPresentation.Add_Record(pRecord);
            vPresentation.selected_Record_Id = pRecord.id;
            // STEP_PRESENTATION_FILE is the first of the five steps the upload test expects, so
            // the upload runs from its start.
            vPresentation.upload_Step = Strings.STEP_PRESENTATION_FILE;
            return vPresentation;
        }

        public static byte[] File_Bytes(Record pRecord, string pFile) => File.ReadAllBytes(Path.Combine(pRecord.local_Path, pFile));

        public static string Temp_Folder(string pName)
        {
            string vPath = Path.Combine(Path.GetTempPath(), "pelroVo_" + pName + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(vPath);
            return vPath;
        }
    }

    /// <summary>
    /// With DisableParallelization, this collection never runs alongside another, and classes in
    /// one collection already run one after another, so no two tests overlap on the shared backend
    /// or the FTPS port.
    /// </summary>
    [CollectionDefinition("network", DisableParallelization = true)]
    public class Network_Collection { }

    [Collection("network")]
    public class SignInTests
    {
        /// <summary>
        /// There are two good sign-ins and the same two with another person's password. A failure
        /// returns -2 and leaves no user id, room, talks, speakers or events.
        /// </summary>
        [Theory]
        [InlineData(0, "manager@forum.test", "rhone", "rhone-pass", 0, "user-forum", "room-rhone", "talk-opening talk-energy talk-water", "spk-alice spk-bruno", "ev-forum25 ev-forum24")]
        [InlineData(1, "forum-2025", "alice@forum.test", "alice-pass", 0, "spk-alice", null, "talk-opening", "spk-alice", "ev-forum25")]
        [InlineData(0, "manager@forum.test", "rhone", "saone-pass", -2, "", null, "", "", "")]
        [InlineData(1, "forum-2025", "alice@forum.test", "bruno-pass", -2, "", null, "", "", "")]
        public void Sign_in_loads_the_callers_room_talks_speakers_and_events(int pSpeaker, string pEmail_Or_Event, string pLogin, string pPassword,
            int pExpected, string pUser_Id, string pRoom_Id, string pTalks, string pSpeakers, string pEvents)
        {
            var vUser = Stand_Ins.New_User();
            int vResult = pSpeaker == 1 ? vUser.Speaker_Connect(pEmail_Or_Event, pLogin, pPassword) : vUser.Room_Connect(pEmail_Or_Event, pLogin, pPassword);

            Assert.Equal(pExpected, vResult);
            Assert.Equal(pExpected == 0, vUser.connected);
            Assert.Equal(pUser_Id, vUser.mUser_Id);
            // A speaker sign-in selects no room, so the expected room id is null.
            Assert.Equal(pRoom_Id, vUser.mSelected_Room?._id);
            Assert.Equal(pTalks, string.Join(" ", vUser.mPresentations.Select(p => p._id)));
            Assert.Equal(pSpeakers, string.Join(" ", vUser.mSpeakers.Select(s => s._id)));
            Assert.Equal(pEvents, string.Join(" ", vUser.mEvents.Select(e => e._id))); // newest first
            // This storage key of the opening talk's first slide file is the one DownloadTests
            // fetch.
            if (pExpected == 0)
                Assert.Equal("slides/talk-opening/ouverture.pdf", (string)vUser.mPresentations.First(p => p._id == "talk-opening").ppt[0].file);
        }
    }

    [Collection("network")]
    public class DownloadTests
    {
        [Theory]
        [InlineData("slides/talk-opening/ouverture.pdf", 1)]
        [InlineData("slides/talk-opening/missing.pdf", -1)] // the backend gives no URL: the end event still comes, as an error
        public void Download_Presentation_File_brings_the_slide_file_with_progress_and_end_events(string pKey, int pSuccess)
        {
            var vUser = Stand_Ins.Signed_In();
            // The talk-opening subfolder is not created here, so in the success case the helper
            // must make it.
            string vDestination = Path.Combine(Stand_Ins.Temp_Folder("download"), "talk-opening", "ouverture.pdf");
            var vHelper = new Download_Helper();
            var vProgress = new List<int>();
            dynamic vEnd = null;
            var vDone = new ManualResetEventSlim();
            vHelper.OnDownloadProgress += (id, percent) => vProgress.Add(percent);
            // The end event may be raised on another thread, so the test waits on vDone below
            // rather than checking right after the call.
            vHelper.OnDownloadTerminated += (id, extra) => { vEnd = extra; vDone.Set(); };

            vHelper.Download_Presentation_File("talk-opening", "ev-forum25", "spk-alice", "ouverture.pdf", vDestination, pKey, vUser.mJSON_Web_Token);

            Assert.True(vDone.Wait(30000), "no end event");
            Assert.Equal(pSuccess, (int)vEnd.success);
            if (pSuccess == 1)
            {
                Assert.Equal(Stand_Ins.Backend.Storage[pKey], File.ReadAllBytes(vDestination));
                Assert.Equal(100, vProgress.Last());
            }
            else Assert.False(File.Exists(vDestination));
        }

        [Fact]
        public void Download_Avatars_brings_each_speakers_picture()
        {
            var vUser = Stand_Ins.Signed_In();
            var vAvatars = new ConcurrentDictionary<string, byte[]>();
            // This gives two signals for the two speakers with pictures, and an event for spk-none
            // would make a third Signal, which throws once the count is zero.
            var vDone = new CountdownEvent(2);
            var vHelper = new Avatar_Helper();
            // The key adds the decoded bitmap's size, so the checks below also prove each 4x4
            // picture was decoded, besides matching the stream bytes to storage.
            vHelper.OnDownloadFinished += (id, bitmap, stream) => { vAvatars[id + " " + bitmap.Width + "x" + bitmap.Height] = stream.ToArray(); vDone.Signal(); };

            // a speaker without a picture comes first
            vHelper.Download_Avatars(vUser.mSpeakers.Prepend(new Speaker { _id = "spk-none" }).ToList(), vUser.mJSON_Web_Token, 0);

            Assert.True(vDone.Wait(30000), "avatars missing: got " + string.Join(", ", vAvatars.Keys));
            Assert.Equal(Stand_Ins.Backend.Storage["avatars/alice.png"], vAvatars["spk-alice 4x4"]);
            Assert.Equal(Stand_Ins.Backend.Storage["avatars/bruno.png"], vAvatars["spk-bruno 4x4"]);
        }
    }

    [Collection("network")]
    public class UploadTests
    {
        [Theory]
        [InlineData(0, "talk-energy", "spk-bruno", true)]  // room manager, screen and webcam videos
        [InlineData(1, "talk-opening", "spk-alice", false)] // speaker, recorded without a screen
        public void Upload_sends_each_step_of_a_record_to_the_stand_ins_then_Change_Status(int pSpeaker_Mode, string pTalk, string pSpeaker, bool pWith_Screen)
        {
            var vUser = Stand_Ins.Signed_In(pSpeaker_Mode);
            // Record ids 11 and 12 keep the two rows apart from the ids 21 and 0 that other tests
            // use.
            var vRecord = Stand_Ins.New_Record(pSpeaker_Mode + 11, pTalk, pWith_Screen);
            var vPresentation = Stand_Ins.For_Upload(vRecord, pSpeaker);
            var vSteps = new List<string>();
            var vRecord_Ids = new HashSet<int>();
            var vHelper = new Upload_Helper();
            vHelper.OnUploadingStepTerminated += (id, record, step, extra) =>
            {
                dynamic vExtra = extra;
                vSteps.Add(step + " " + vExtra.success);
                if (step == Strings.STEP_THUMBNAILS) // as the program does: the thumbnails, keyed now, go back into the timings file
                    File.WriteAllText(Path.Combine(vRecord.local_Path, vRecord.timings_File), JsonConvert.SerializeObject((object)vExtra.thumbnails));
            };
            // Progress events are collected by record id to check that only this record was
            // reported.
            vHelper.OnUploadProgress += (id, record, step, percent) => vRecord_Ids.Add(record);
            var vBackend = Stand_Ins.Backend;

            vHelper.Upload(new List<List_Presentation> { vPresentation }, vUser.mJSON_Web_Token, pSpeaker_Mode);

            // All five steps must succeed in this order, including STEP_VIDEO_2 for the row
            // recorded without a screen.
            Assert.Equal(new[] { Strings.STEP_PRESENTATION_FILE, Strings.STEP_VIDEO_1, Strings.STEP_VIDEO_2, Strings.STEP_THUMBNAILS, Strings.STEP_SYNCHRO }.Select(s => s + " 1"), vSteps);
            Assert.Equal(Strings.STEP_FINISH, vPresentation.upload_Step);
            Assert.Equal(new[] { vRecord.id }, vRecord_Ids);
            // the slide file is in storage and added to the talk
            string vSlides = (string)vBackend.Presentation(pTalk)["ppt"].Last["file"];
            Assert.EndsWith("/slides.pdf", vSlides);
            Assert.Equal(Stand_Ins.File_Bytes(vRecord, "slides.pdf"), vBackend.Storage[vSlides]);
            // the videos are at the video host
            var vVideos = vBackend.Videos.Values.Where(v => v.Presentation_Id == pTalk).ToDictionary(v => v.Kind);
            Assert.Equal(Stand_Ins.File_Bytes(vRecord, "speaker.mp4"), vVideos["webcam"].Data);
            Assert.Equal(pWith_Screen, vVideos.ContainsKey("presentation"));
            if (pWith_Screen) Assert.Equal(Stand_Ins.File_Bytes(vRecord, "presentation.mp4"), vVideos["presentation"].Data);
            // the video infos name both videos and the thumbnails, which are in storage
            JObject vInfo = vBackend.Video_Infos[pTalk];
            Assert.Equal(vVideos["webcam"].Id, (string)vInfo["webcam"]["video_id"]);
            // The screen video's id sits at the top level and is null without a screen, while the
            // webcam's is under webcam.
            Assert.Equal(pWith_Screen ? vVideos["presentation"].Id : null, (string)vInfo["video_id"]);
            Assert.Equal("slides.pdf", (string)vInfo["presentation_file"]);
            // The thumbnail IDs are storage keys whose file names keep the jpg names, in timing
            // order.
            var vThumbnails = vInfo["thumbnails"].Select(t => (string)t["ID"]).ToList();
            Assert.Equal(new[] { "Diapositive1.jpg", "Diapositive2.jpg" }, vThumbnails.Select(Path.GetFileName));
            Assert.Equal(Stand_Ins.File_Bytes(vRecord, "jpg/Diapositive2.jpg"), vBackend.Storage[vThumbnails[1]]);

            Assert.True(Upload_Helper.Change_Status(pTalk, "published", vUser.mJSON_Web_Token, pSpeaker_Mode));
            Assert.Equal("published", (string)vBackend.Presentation(pTalk)["status"]);
        }
    }

    [Collection("network")]
    public class SupportUploadTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so each test gets
        /// a fresh FTPS root and server.
        /// </summary>
        readonly string mFtp_Root = Stand_Ins.Temp_Folder("ftp");
        readonly Process mFtp;

        public SupportUploadTests()
        {
            mFtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + Path.Combine(Stand_Ins.Repo_Root, "stubs", "ftp", "ftp_server.py") + "\" --root \"" + mFtp_Root + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard error is drained asynchronously while standard output is read for the ready
            // line.
            mFtp.ErrorDataReceived += (s, e) => { };
            mFtp.BeginErrorReadLine();
            // Blocks until the server prints its first line, and null means it ended before
            // printing anything.
            string vReady = mFtp.StandardOutput.ReadLine();
            if (vReady == null || !vReady.StartsWith("ready")) throw new Exception("the FTPS stand-in did not start (its port must be free)");
        }

        public void Dispose()
        {
            // Calling Kill and then WaitForExit makes sure the server has ended before the next
            // test starts another one.
            mFtp.Kill();
            mFtp.WaitForExit();
        }

        [Fact]
        public void Support_Upload_sends_a_records_files_and_the_logs_over_FTPS()
        {
            var vUser = Stand_Ins.Signed_In();
            // The base folder holds one log file and the database, and with Send_Logs set both end
            // up in the user's folder at the FTPS root.
            vUser.mBaseFolderPath = Stand_Ins.Temp_Folder("base");
            File.WriteAllText(Path.Combine(vUser.mBaseFolderPath, "pelroVo_2025-05-13_09.00.00.log"), "log line");
            var vDb = new DatabaseContext(Path.Combine(vUser.mBaseFolderPath, "pelroVo.db"));
            var vRecord = Stand_Ins.New_Record(21, "talk-energy", true);
            var vSupport = new Support_Helper(ref vUser, ref vDb) { Send_Logs = true };
            var vFinished = new List<long>();
            vSupport.OnUploadingStepTerminated += (id, record, session, step, extra) => { if (step == Strings.STEP_FINISH) vFinished.Add(session); };

            // The number 42 is passed through as the session that the finish event reports,
            // exactly once.
            vSupport.Upload(new List<List_Presentation> { Stand_Ins.For_Upload(vRecord, "spk-bruno") }, 42);

            // Record files land under user id, event id, talk id and record id, keeping the
            // record's own jpg subfolder.
            string vFolder = Path.Combine(mFtp_Root, "user-forum", "ev-forum25", "talk-energy", "21");
            foreach (var vFile in new[] { "slides.pdf", "speaker.mp4", "presentation.mp4", "jpg/Diapositive1.jpg", "jpg/Diapositive2.jpg" })
                Assert.Equal(Stand_Ins.File_Bytes(vRecord, vFile), File.ReadAllBytes(Path.Combine(vFolder, vFile)));
            Assert.Equal("log line", File.ReadAllText(Path.Combine(mFtp_Root, "user-forum", "pelroVo_2025-05-13_09.00.00.log")));
            Assert.True(File.Exists(Path.Combine(mFtp_Root, "user-forum", "pelroVo.db")));
            Assert.Equal(new[] { 42L }, vFinished);
            vDb.Dispose();
        }
    }

    [Collection("network")]
    public class SupportCleanupTests
    {
        [Fact]
        public void Support_deletes_a_records_files_resets_downloads_and_deletes_logs()
        {
            var vUser = Stand_Ins.Signed_In();
            vUser.mBaseFolderPath = Stand_Ins.Temp_Folder("base");
            string vLog = Path.Combine(vUser.mBaseFolderPath, "pelroVo_2025-05-13_09.00.00.log");
            File.WriteAllText(vLog, "log line");
            var vDb = new DatabaseContext(Path.Combine(vUser.mBaseFolderPath, "pelroVo.db"));
            var vConn = (SQLiteConnection)vDb.Database.Connection;
            foreach (var vTalk in vUser.mPresentations)
            {
                // Every talk of the signed-in room gets a local file path, so all three count in
                // Reset_Downloads below.
                vTalk.local_file_path = "/downloads/" + vTalk._id + ".pdf";
                Utils.Insert_Or_Upadate_Presentation(vConn, vTalk);
            }
            var vRecord = Stand_Ins.New_Record(0, "talk-energy", true);
            // The record is stored in the database, and its row id is what Delete_Record takes.
            int vId = (int)Utils.Insert_Or_Update_Record(vConn, vRecord);
            object Scalar(string pSql) { using (var c = vConn.CreateCommand()) { c.CommandText = pSql; return c.ExecuteScalar(); } }
            // the talk list (Load_Presentations) reads createdAt back as the talk's day and time
            string vCreated = (string)Scalar("select cast(createdAt as text) from presentations where presentation_id = 'talk-opening'");
            // The createdAt value, read back as text, is expected to format FR style as
            // day/month/year and 24-hour time.
            Assert.Equal("13/05/2025 09:00", UI_Helper.Get_Date_As_String(vCreated, "FR", false) + " " + UI_Helper.Get_Time_As_String(vCreated, "FR", false));
            var vSupport = new Support_Helper(ref vUser, ref vDb);

            Assert.Equal(7.0, vSupport.Delete_Record(vId)); // 3 media files, 2 thumbnails, timings, preview page
            // Only files are checked, so empty folders such as jpg may remain.
            Assert.Empty(Directory.GetFiles(vRecord.local_Path, "*", SearchOption.AllDirectories));
            // The row stays but is marked deleted = 1.
            Assert.Equal(1L, Convert.ToInt64(Scalar("select deleted from records where id = " + vId)));

            Assert.Equal(3, vSupport.Reset_Downloads());
            // Resetting clears local_file_path to null for every talk.
            Assert.Equal(0L, Scalar("select count(*) from presentations where local_file_path is not null"));

            vSupport.Delete_Logs();
            Assert.False(File.Exists(vLog));
            // Delete_Logs removes the log file but leaves the database beside it.
            Assert.True(File.Exists(Path.Combine(vUser.mBaseFolderPath, "pelroVo.db")));
            vDb.Dispose();
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using pelroVo.Models;
using pelroVo.StubBackend;
using Xunit;

namespace pelroVo.Tests
{
    /// <summary>The backend stand-in (stubs/backend), started once per test process on a free port of
    /// 127.0.0.1; the program is pointed at it through PELROVO_API_BASE_URL and PELROVO_VIDEO_HOST_URL
    /// before its first REST call (REST_Helper sets its base address once).</summary>
    public static class Stand_Ins
    {
        public static readonly Backend Backend = new Backend();
        public static readonly string Repo_Root;

        static Stand_Ins()
        {
            Repo_Root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Repo_Root, "pelroVo.sln"))) Repo_Root = Path.GetDirectoryName(Repo_Root.TrimEnd('/', '\\'));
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

        public static UserContext Signed_In_Room()
        {
            var vUser = New_User();
            Assert.Equal(0, vUser.Room_Connect("manager@forum.test", "rhone", "rhone-pass"));
            return vUser;
        }

        public static string Temp_Folder(string pName)
        {
            string vPath = Path.Combine(Path.GetTempPath(), "pelroVo_" + pName + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(vPath);
            return vPath;
        }
    }

    [CollectionDefinition("network", DisableParallelization = true)]
    public class Network_Collection { }

    [Collection("network")]
    public class SignInTests
    {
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
            Assert.Equal(pRoom_Id, vUser.mSelected_Room?._id);
            Assert.Equal(pTalks, string.Join(" ", vUser.mPresentations.Select(p => p._id)));
            Assert.Equal(pSpeakers, string.Join(" ", vUser.mSpeakers.Select(s => s._id)));
            Assert.Equal(pEvents, string.Join(" ", vUser.mEvents.Select(e => e._id))); // newest first
            if (pExpected == 0)
                Assert.Equal("slides/talk-opening/ouverture.pdf", (string)vUser.mPresentations.First(p => p._id == "talk-opening").ppt[0].file);
        }
    }
}

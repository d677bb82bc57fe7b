/*
 * Tests three helpers against real files: settings saved for a list of member names and loaded
 * into a second context, a log that records only while activated, and a zip of the files matching
 * a pattern across a folder tree. Temp paths carry a fresh GUID, and the zip test removes its
 * folder and archive in a finally block.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using pelroVo.Basics;
using pelroVo.Models;
using Xunit;

namespace pelroVo.Tests
{
    public class BasicsTests
    {
        [Fact]
        public void AppSettings_saves_and_loads_back_the_named_members()
        {
            var vSaved = new UserContext(DateTime.Now, true) { mEmail = "room@event.example", mLogin = "room1", mPassword = "pw", mSpeakerMode = 1, Language = "en" };
            AppSettings.Save(vSaved, "mEmail,mLogin,mPassword,mSpeakerMode,Language", "tests.config");

            // Each member starts with a value other than the saved one, and mPassword keeps
            // whatever the constructor gives, so the assertion passes only if Load overwrote them.
            var vLoaded = new UserContext(DateTime.Now, true) { mEmail = "", mLogin = "", mSpeakerMode = 0, Language = "fr" };
            AppSettings.Load(vLoaded, "tests.config");

            // The language saved as "en" is expected back as the full tag "en-US".
            Assert.Equal(("room@event.example", "room1", "pw", 1, "en-US"), (vLoaded.mEmail, vLoaded.mLogin, vLoaded.mPassword, vLoaded.mSpeakerMode, vLoaded.Language));
        }

        [Fact]
        public void Log_Helper_writes_to_the_file_given_once_activated()
        {
            string vLog = Path.Combine(Path.GetTempPath(), "pelroVo_test_" + Guid.NewGuid().ToString("N") + ".log");
            Log_Helper.Set_FilePath(vLog);
            // This line is written before Activate(true), and the DoesNotContain check below
            // proves it was dropped.
            Log_Helper.Info("not yet active");
            Log_Helper.Activate(true);
            Log_Helper.LockFile(); // as the support window does when the log archive fails
            Log_Helper.Info("recording started");
            Log_Helper.Activate(false);

            // FileShare.ReadWrite lets this reader open the log even if the helper still holds it
            // open for writing.
            using (var vReader = new StreamReader(new FileStream(vLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string vText = vReader.ReadToEnd();
                Assert.Contains("recording started", vText);
                Assert.DoesNotContain("not yet active", vText);
            }
        }

        [Fact]
        public void ZIP_Helper_zips_the_matching_files_of_the_folder_tree()
        {
            string vRoot = Path.Combine(Path.GetTempPath(), "pelroVo_zip_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(vRoot, "logs"));
            File.WriteAllText(Path.Combine(vRoot, "a.log"), "first");
            File.WriteAllText(Path.Combine(vRoot, "logs", "b.log"), "second");
            File.WriteAllText(Path.Combine(vRoot, "video.mp4"), "not matched");
            string vZip = vRoot + ".zip";
            try
            {
                Assert.True(ZIP_Helper.CompressFolder(vZip, vRoot, SearchOption.AllDirectories, new StringCollection { "*.log" }));
                using (var vFile = new ZipFile(vZip))
                {
                    // Names lose any leading '/' and are sorted, so the check holds whatever order
                    // or rooting the entries have, while the subfolder entry keeps its relative
                    // path logs/b.log.
                    var vNames = vFile.Cast<ZipEntry>().Select(e => e.Name.TrimStart('/')).OrderBy(n => n).ToArray();
                    Assert.Equal(new[] { "a.log", "logs/b.log" }, vNames);
                    using (var vReader = new StreamReader(vFile.GetInputStream(vFile.GetEntry(vFile.Cast<ZipEntry>().First(e => e.Name.EndsWith("b.log")).Name))))
                        Assert.Equal("second", vReader.ReadToEnd());
                }
            }
            finally
            {
                Directory.Delete(vRoot, true);
                File.Delete(vZip);
            }
        }
    }
}

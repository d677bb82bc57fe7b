/*
 * Tests four helpers against real platform services: the screen list against Windows Forms'
 * Screen.AllScreens, text for webcam capture modes, the length of a video that ffmpeg makes on the
 * spot, and a MailMessage with an attachment saved as an .eml file. The screen test expects the
 * single screen of an Xvfb display, and the video test needs ffmpeg on the PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Windows.Forms;
using pelroVo.Helpers;
using pelroVo.Translation;
using PRINEVO.Capture;
using Xunit;

namespace pelroVo.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void Device_Helper_lists_the_screens()
        {
            var vScreens = Device_Helper.Get_Screens();
            Assert.Equal(Screen.AllScreens.Select(s => s.DeviceName), vScreens.Select(d => d.DevicePath));
            // The first screen is named from Strings.SCREEN with a 1-based number, yet its option
            // index is 0.
            Assert.Equal((Strings.SCREEN + " 1", 0, true), (vScreens[0].DeviceName, vScreens[0].DeviceOptionIndex, vScreens[0].IsPrimary)); // Xvfb's one screen
        }

        [Fact]
        public void Device_Helper_turns_the_webcam_capture_modes_into_settings()
        {
            var vWebcam = new VideoCaptureDeviceDescriptor { Name = "cam", CaptureModes = new List<VideoCaptureMode> { new VideoCaptureMode { Width = 1280, Height = 720, Framerate = 29.97 } } };

            // A 29.97 fps mode shows as 29, so the rate is truncated rather than rounded.
            Assert.Equal(new[] { "1280 x 720   -  29 fps" }, Device_Helper.Get_Webcam_Capabilities(vWebcam).Select(s => s.Content));
            Assert.Empty(Device_Helper.Get_Webcam_Capabilities(new VideoCaptureDeviceDescriptor { Name = "no modes" }));
        }

        [Fact]
        public void Video_Helper_measures_the_length_of_a_video()
        {
            string vVideo = Path.Combine(Path.GetTempPath(), "pelroVo_video_" + Guid.NewGuid().ToString("N") + ".mp4");
            // Makes a 2-second, 160x120, 10 fps test pattern encoded as mpeg4, and -y overwrites
            // any file of that name.
            using (var vFFmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y -f lavfi -i testsrc=duration=2:size=160x120:rate=10 -c:v mpeg4 \"" + vVideo + "\"") { UseShellExecute = false }))
                vFFmpeg.WaitForExit();
            try
            {
                Assert.True(Video_Helper.Get_Video_Length("", vVideo, out double vLength));
                // The length comes in milliseconds: 2 s gives about 2000, with 100 ms of slack
                // either way.
                Assert.InRange(vLength, 1900, 2100);
            }
            finally { File.Delete(vVideo); }
        }

        [Fact]
        public void MailMessage_SaveToEML_writes_the_message_and_its_attachment()
        {
            string vZip = Path.Combine(Path.GetTempPath(), "logs_" + Guid.NewGuid().ToString("N") + ".zip");
            // These 300 bytes count 0 to 255 and then 0 to 43 again, so every byte value passes
            // through the base64 encoding.
            byte[] vContent = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(vZip, vContent);
            string vFileName = "";
            using (var vMail = new System.Net.Mail.MailMessage())
            {
                // as the support window builds it
                System.Net.Mail.MailMessage vRef = vMail;
                vMail.From = new MailAddress("support@event.example");
                vMail.To.Add(new MailAddress("room@event.example"));
                vMail.Subject = "Logs of room 1";
                vMail.IsBodyHtml = true;
                vMail.Body = "<p>Logs attached</p>";
                vMail.Attachments.Add(new Attachment(vZip));
                // SaveToEML takes the message and the file name by ref and sets vFileName to the
                // path of the .eml it wrote.
                new pelroVo.Helpers.MailMessage().SaveToEML(ref vRef, ref vFileName);
            }
            try
            {
                Assert.EndsWith(".eml", vFileName);
                string vText = File.ReadAllText(vFileName);
                Assert.Contains("Subject: Logs of room 1", vText);
                Assert.Matches(@"(?m)^To: <?room@event\.example>?\r?$", vText);
                Assert.Contains(Path.GetFileName(vZip), vText);
                // Line breaks are removed first because the attachment's base64 may be wrapped
                // over several lines.
                Assert.Contains(Convert.ToBase64String(vContent), vText.Replace("\r\n", "").Replace("\n", ""));
            }
            finally
            {
                File.Delete(vZip);
                File.Delete(vFileName);
            }
        }
    }
}

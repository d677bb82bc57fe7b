using System;
using System.IO;
using System.Net.Mail;

namespace pelroVo.Helpers
{
    public class MailMessage
    {
        /// <summary>
        /// Writes pMail, attachments included, as an .eml file that the user's mail program opens as a
        /// message to send. pFileName: the file to write, or "" for a new file in the temp folder; it
        /// returns the path written.
        /// </summary>
        public void SaveToEML(ref System.Net.Mail.MailMessage pMail, ref string pFileName)
        {
            string lFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(lFolder);

            // Opened as a draft, not as a received message
            pMail.Headers["X-Unsent"] = "1";
            using (SmtpClient lClient = new SmtpClient())
            {
                lClient.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                lClient.PickupDirectoryLocation = lFolder;
                lClient.Send(pMail);
            }

            string lWritten = Directory.GetFiles(lFolder)[0];
            if (string.IsNullOrEmpty(pFileName))
                pFileName = lFolder + ".eml";
            if (File.Exists(pFileName)) File.Delete(pFileName);
            File.Move(lWritten, pFileName);
            Directory.Delete(lFolder);
        }
    }
}

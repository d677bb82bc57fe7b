/*
 * Byte-backed enums for mail format, encoding, priority and send outcome.
 */
using System.Net.Mail;


namespace pelroVo.Helpers
{ 
    public enum MailFormat : byte
    {
        Text = 0,
        Html
    }

    public enum MailEncoding : byte
    {
        Base64 = 0,
        UUEncode
    }

    public enum MailPriority : byte
    {
        /// <summary>
        /// Normal is zero, so an unset MailPriority reads as Normal.
        /// </summary>
        Low=1,Normal=0,High=2
    }

    public enum SentState : byte
    {
        Processing =0,
        Sended,
        Rejected,
        Error
    }

}

/*
 * Keeps an ordered list of mail attachment records, each with a file name, an optional content ID
 * and an encoding. Add builds a record with Base64 encoding, stores it and returns it so the
 * caller can adjust it further. Count and Item read the list by position, and Clear empties it.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net.Mail;


namespace pelroVo.Helpers
{
    public class MailAttachement
    {
        private MailEncoding mEncoding;
        public MailEncoding Encoding
        {
            get { return (mEncoding); }
            set { mEncoding = value; }
        }

        private string mFileName;
        public string FileName
        {
            get { return (mFileName); }
            set { mFileName = value; }
        }

        private string mContentID;
        public string ContentID
        {
            get { return (mContentID); }
            set { mContentID = value; }
        }
    }


    public class Attachements
    {
        private ArrayList mAttachements = new ArrayList();

        /// <summary>
        /// The returned object is the same reference held in the list, so later changes to it alter
        /// the stored entry. An omitted ContentID is stored as an empty string, not null.
        /// </summary>
        public MailAttachement Add(string FileName, string ContentID = "")
        {
            MailAttachement aAttachment = new MailAttachement();
            aAttachment.FileName = FileName;
            aAttachment.Encoding = MailEncoding.Base64;
            aAttachment.ContentID = ContentID;

            int aIndex = mAttachements.Add(aAttachment);
            return ((MailAttachement)mAttachements[aIndex]);
        }

        public int Count()
        {
            return (mAttachements.Count);

        }//Count

        /// <summary>
        /// There is no bounds check here: an index outside 0..Count-1 makes the ArrayList throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public MailAttachement Item(int Index)
        {
            return ((MailAttachement)mAttachements[Index]);
        }//Item

        private void Remove(int Index)
        {
            // An out-of-range index leaves the list unchanged instead of throwing.
            if (Index >= 0 && Index < mAttachements.Count)
            {
                mAttachements.RemoveAt(Index);
            }

        }//Remove

        public void Clear()
        {
            mAttachements.Clear();

        }//Clear
    }//Attachements
}

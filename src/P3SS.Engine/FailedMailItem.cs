/*
 * Records a mail item that failed to send, with its reason, address and SMTP server, and builds a
 * short preview of it; the body is kept with \n line endings.
 */
using System;
using System.Xml.Serialization;

namespace P3SS.Engine
{
    public class FailedMailItem
    {
        private string _MailItem;
        private string _FailureReason;
        private string _EmailAddress;
        private string _SMTPServer;

        /// <summary>
        /// Empty defaults keep ToString and the line-ending conversion from meeting a null body.
        /// </summary>
        public FailedMailItem() {
            FailureReason = "";
            MailItem = "";
            EmailAddress = "";
            SMTPServer = "";
        }

        /// <summary>
        /// Left out so XML carries the body once, through MailItemWindowsFormat, which writes \r\n
        /// and reads back \n.
        /// </summary>
        [XmlIgnore]
        public string MailItem { get => _MailItem; set => _MailItem = value; }
        public string MailItemWindowsFormat { 
            get { 
                return MailItem.Replace("\n", "\r\n"); 
            } 
            set { 
                MailItem = value.Replace("\r\n", "\n"); 
            } 
        }
        public string FailureReason { get => _FailureReason; set => _FailureReason = value; }
        public string EmailAddress { get => _EmailAddress; set => _EmailAddress = value; }
        public string SMTPServer { get => _SMTPServer; set => _SMTPServer = value; }
        public override string ToString()
        {
            string retStr = "";
            if(MailItem.Contains("::::::"))
            {
                // 6 = ::::::, 30 = number of chars we want to get
                int start = MailItem.IndexOf("::::::") + 6;
                // For "ab::::::Hello", start is 8 and the length is min(30, 5), giving "Hello".
                retStr = MailItem.Substring(start, Math.Min(30, MailItem.Length - start)).Trim();
            }
            else
            {
                if (MailItem.Length > 30)
                    retStr = MailItem.Substring(0, 30).Trim();
                else
                    retStr = MailItem.Trim();
            }

            // Any cut or trim shortens the preview, so "Hello" from the 13-character item gets
            // "..." appended.
            if (retStr.Length < MailItem.Length)
                retStr = retStr + "...";

            return retStr;
        }
    }
}

/*
 * Forwards raw messages to the one mailbox in emailAddress over SMTP. SubmitAllMail takes each
 * message's sender from its From: text and calls SendEmail, which opens a new connection per
 * message through Connect (greeting 220, HELO 250), sends MAIL FROM, RCPT TO, DATA and the body,
 * then calls Disconnect to send QUIT and close. Messages not sent collect in failedMessages until
 * RetryFailedMessages resubmits them, and problems are reported through the three events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Net;
using System.IO;

namespace P3SS.MailEngine
{
    /// <summary>
    /// Sends e-mail with SMTP
    /// </summary>
    [Serializable]
    public class SmtpEngine
    {
        /// <summary>
        /// Host and port given to TcpClient on every Connect; the default constructor sets
        /// localhost and 25.
        /// </summary>
        private string server;
        private int port;
        private string username;
        private string password;
        /// <summary>
        /// Raw messages whose send failed or had no sender, in the order they were added;
        /// RetryFailedMessages drains and resubmits it.
        /// </summary>
        private List<string> failedMessages;
        /// <summary>
        /// Recipient of every forwarded message (RCPT TO); ValidateSettings rejects it when null or
        /// empty.
        /// </summary>
        private string emailAddress;

        [NonSerialized]
        private TcpClient myTcpClient;
        [NonSerialized]
        private NetworkStream myStream;

        public SmtpEngine()
        {
            server = "localhost";
            port = 25;
            username = null;
            password = null;
            failedMessages = new List<string>();
            emailAddress = "";
        }

        /// <summary>
        /// Copies the settings but starts a new, empty failed queue, so the source's queued
        /// failures are not carried over.
        /// </summary>
        public SmtpEngine(SmtpEngine inSmtpEngine)
        {
            server = inSmtpEngine.Server;
            port = inSmtpEngine.Port;
            username = inSmtpEngine.Username;
            password = inSmtpEngine.Password;
            emailAddress = inSmtpEngine.EmailAddress;
            failedMessages = new List<string>();
        }

        public string Server
        {
            get { return server; }
            set { server = value; }
        }

        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        public string Username
        {
            get { return username; }
            set { username = value; }
        }

        /// <summary>
        /// XmlSerializer writes this instead of the XmlIgnore Password; the getter protects the
        /// password on each read, and the setter leaves it empty when the value can't be decrypted
        /// on this machine.
        /// </summary>
        public string EncryptedPassword
        {
            get
            {
                return EncryptionHandler.EncryptString(password);
            }
            set
            {
                password = EncryptionHandler.DecryptString(value);
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        public List<string> FailedMessages
        {
            get { return failedMessages; }
            set { failedMessages = value; }
        }

        public string EmailAddress
        {
            get { return emailAddress; }
            set { emailAddress = value; }
        }

        /// <summary>
        /// Iterate through a list of failed messages sending them again
        /// </summary>
        public void RetryFailedMessages()
        {
            RaiseInformationMessage("Attempting to resend failed messages for SMTP account " + emailAddress + " " + ToString());
            // Snapshot then clear, so a message that fails again is queued once by SubmitAllMail
            // rather than kept twice; for example three queued with one failing again leaves one.
            List<string> failedMessageList = new List<string>(failedMessages);
            failedMessages.Clear();
            SubmitAllMail(failedMessageList);
        }

        /// <summary>
        /// Sends an entire list of messages to the same account
        /// </summary>
        /// <param name="inMail">A list of raw messages to be sent</param>
        public void SubmitAllMail(List<string> inMail)
        {
            // Counts messages sent or queued so far; if the third of five throws, it is 2 and the
            // catch queues Skip(2), messages three to five.
            int numberSent = 0;
            int numberHandled = 0;
            // Group 1 is the first address-shaped token after "From:"; .*? skips the shortest run
            // of other text, such as a display name, without crossing a line break, so the address
            // must be on that line. Matching is case-sensitive and the first "From:" anywhere in
            // the text wins.
            var fromRegex = new Regex(@"From:.*?([a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]*)");
            try
            {
                foreach (string mailItem in inMail)
                {
                    Match fromMatch = fromRegex.Match(mailItem);
                    if (fromMatch.Success)
                    {
                        // Sender comes from the message and the recipient is always emailAddress.
                        bool successfulSend = SendEmail(fromMatch.Groups[1].Value, emailAddress, mailItem);
                        if (!successfulSend)
                        {
                            failedMessages.Add(mailItem);
                        }
                        else
                        {
                            numberSent++;
                        }
                    }
                    else
                    {
                        failedMessages.Add(mailItem);
                        logError("No from address", "");
                    }
                    numberHandled++;
                }
            }
            catch (Exception ex)
            {
                //Queue the mail not yet sent or queued, and close the connection the error left open
                failedMessages.AddRange(inMail.Skip(numberHandled));
                // Passes ex.Message without the ToString prefix that logError adds.
                RaiseSmtpErrorEvent(ex.Message);
                // Disconnect reports its own failures, including when no connection is open,
                // instead of throwing.
                Disconnect();
            }

            RaiseInformationMessage("Forwarded " + numberSent + " messages to SMTP account " + emailAddress + " " + ToString());
            RaiseInformationMessage("There are " + failedMessages.Count + " in the failed queue for SMTP account " + emailAddress + " " + ToString());
        }

        /// <summary>
        /// Checks whether this SMTP account has been configured correctly
        /// </summary>
        /// <returns>Whether settings are ok</returns>
        public bool ValidateSettings()
        {
            bool returnValue = true;

            returnValue &= !string.IsNullOrEmpty(server); //server must not be blank
            returnValue &= (port > 0) && (port < 65536); //port must be in an acceptable range
            returnValue &= !string.IsNullOrEmpty(emailAddress); //email address cant be blank

            return returnValue;
        }

        public override string ToString()
        {
            // Shape is emailAddress::username@server:port; a null username prints as empty, so the
            // defaults give "::@localhost:25".
            return emailAddress + "::" + username + "@" + server + ":" + port;
        }

        /// <summary>
        /// Connects to the currently set SMTP server and initiates an SMTP session
        /// </summary>
        private bool Connect()
        {
            // Each call creates a new TcpClient, replacing any earlier one; SendEmail calls it
            // once per message.
            bool returnValue = false;

            try
            {
                myTcpClient = new TcpClient(server, port);
                myStream = myTcpClient.GetStream();
                // A later Read that waits more than 5000 ms throws IOException; the greeting Read
                // is outside the try, so that escapes to the catch in SubmitAllMail.
                myStream.ReadTimeout = 5000;
            }
            catch (Exception ex)
            {
                logError("Could not connect", ex);
                myStream = null;
            }

            if (myStream == null)
                return false;

            string serverResponse = NetworkStreamHelper.Read(myStream);
            // Only the start of the first reply chunk is checked: 220 for the greeting, then 250
            // for HELO.
            if (serverResponse.StartsWith("220"))
            {
                serverResponse = NetworkStreamHelper.WriteCommand(myStream, "HELO " + Dns.GetHostName());
                if (serverResponse.StartsWith("250"))
                {
                    returnValue = true;
                }
                else
                {
                    logError("Server responded incorrectly to HELO", serverResponse);
                }
            }
            else
            {
                logError("Server responded incorrectly to connection", serverResponse);
            }

            // On a failed handshake the connection is closed here, because SendEmail only calls
            // Disconnect after Connect returns true.
            if (!returnValue)
                Disconnect();

            return returnValue;
        }

        /// <summary>
        /// Sends the "Quit" command to the SMTP server and closes all resources
        /// </summary>
        private void Disconnect()
        {
            try
            {
                // QUIT is written without waiting for the reply, then the stream and client are
                // closed and the fields cleared for the next Connect.
                NetworkStreamHelper.Write(myStream, "QUIT" + "\r\n");
                myStream.Flush();
                myStream.Close();
                myTcpClient.Close();
                myStream.Dispose();
                myStream = null;
                myTcpClient = null;
            }
            catch (Exception ex)
            {
                // Any failure, such as a null stream when nothing is connected, is logged instead
                // of thrown.
                logError("Could not disconnect", ex);
            }
        }

        /// <summary>
        /// Send a message from one person to another (SMTP)
        /// </summary>
        /// <param name="from">The from address</param>
        /// <param name="to">The to address</param>
        /// <param name="data">Message data</param>
        /// <returns>Whether or not the message was sent or not</returns>
        private bool SendEmail(string from, string to, string data)
        {
            // Returns false without logging when Connect fails, since Connect has already logged
            // the cause.
            bool returnValue = false;

            if (Connect() == true)
            {
                try
                {
                    //if the text ends with .\r\n then remove it before sending as SMTP server will add another. If the user typed it in don't make it go through twice
                    if (data.Trim().EndsWith("\r\n."))
                    {
                        // Example: "Hi\r\n.\r\n" trims to "Hi\r\n.", five characters, so dropping
                        // the last three leaves "Hi".
                        data = data.Trim().Substring(0, data.Trim().Length - 3).Trim();
                    }
                }
                catch (Exception)
                {
                    // A null message throws in Trim and ends here; the empty data then skips
                    // sending, so the message is reported as failed.
                    data = "";
                }

                // Empty data sends nothing but still disconnects, and SendEmail returns false so
                // the caller queues the message.
                if (data != "")
                {
                    // Each step runs only if the previous reply had the expected code; the first
                    // refusal is logged and the rest are skipped.
                    string serverResponse = NetworkStreamHelper.WriteCommand(myStream, "MAIL FROM:<" + from + ">");
                    if (serverResponse.StartsWith("250"))
                    {
                        serverResponse = NetworkStreamHelper.WriteCommand(myStream, "RCPT TO:<" + to + ">");
                        if (serverResponse.StartsWith("250"))
                        {
                            serverResponse = NetworkStreamHelper.WriteCommand(myStream, "DATA");
                            if (serverResponse.StartsWith("354"))
                            {
                                // WriteCommand appends CRLF, so the body ends with CRLF "." CRLF,
                                // the end-of-data marker, and the reply read is the server's
                                // verdict on the message.
                                serverResponse = NetworkStreamHelper.WriteCommand(myStream, data + "\r\n" + ".");
                                if (serverResponse.StartsWith("250"))
                                {
                                    returnValue = true;
                                }
                                else
                                {
                                    logError("Mail submit failed. DATA data refused", serverResponse);
                                }
                            }
                            else
                            {
                                logError("Mail submit failed. DATA command refused", serverResponse);
                            }
                        }
                        else
                        {
                            logError("Mail submit failed. RCPT refused", serverResponse);
                        }
                    }
                    else
                    {
                        logError("Mail submit failed. MAIL FROM refused", serverResponse);
                    }
                }
                // Reached after any reply, so each message's connection is closed; an exception
                // thrown by a command skips this and is handled in SubmitAllMail.
                Disconnect();
            }

            return returnValue;
        }

        /// <summary>
        /// Short text goes to SmtpError and the text with the server reply to DebugMessage, both
        /// prefixed with ToString.
        /// </summary>
        private void logError(string baseErrorMessage, string serverResponse)
        {
            RaiseSmtpErrorEvent(ToString() + "\r\n" + baseErrorMessage);
            RaiseDebugMessage(ToString() + "\r\n" + baseErrorMessage + ", server response was:\r\n" + serverResponse);
        }

        private void logError(string baseErrorMessage, Exception ex)
        {
            RaiseSmtpErrorEvent(ToString() + "\r\n" + baseErrorMessage);
            RaiseDebugMessage(ToString() + "\r\n" + baseErrorMessage + ". Error Details:\r\n" + ex.ToString());
        }

        /// <summary>
        /// Fired when an error occurs
        /// </summary>
        public event EventHandler<ErrorEventArgs> SmtpError;

        /// <summary>
        /// Copying the delegate to a local first means an unsubscribe between the null check and
        /// the call can't leave it null.
        /// </summary>
        private void RaiseSmtpErrorEvent(string inErrorMessage)
        {
            EventHandler<ErrorEventArgs> handler = SmtpError;

            if (handler != null)
            {
                handler(this, new ErrorEventArgs(inErrorMessage));
            }
        }

        /// <summary>
        /// Fired with detailed error information for debugging purposes
        /// </summary>
        public event EventHandler<ErrorEventArgs> DebugMessage;

        private void RaiseDebugMessage(string inErrorMessage)
        {
            EventHandler<ErrorEventArgs> handler = DebugMessage;
            if (handler != null)
            {
                handler(this, new ErrorEventArgs(inErrorMessage));
            }
        }

        /// <summary>
        /// Fired to display common notices (such as an email being forwarded) for debugging purposes
        /// </summary>
        public event EventHandler<ErrorEventArgs> InformationMessage;

        private void RaiseInformationMessage(string inMessage)
        {
            EventHandler<ErrorEventArgs> handler = InformationMessage;
            if (handler != null)
            {
                handler(this, new ErrorEventArgs(inMessage));
            }
        }
    }
}

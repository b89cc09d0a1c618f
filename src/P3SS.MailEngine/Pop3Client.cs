using System;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Net.Security;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace P3SS.MailEngine
{
    /// <summary>
    /// Handles all POP 3 connections and graceful error handling
    /// </summary>
    public class Pop3Client
    {
        private string server;
        private int port;
        private string username;
        private string password;
        private bool useAPOP;
        private bool leaveMailOnServer;
        private List<string> currentUids;
        private EncryptionType encryption;

        private TcpClient myTcpClient;
        private Stream myStream;

        /// <summary>
        /// Default values for all setting, configured for a POP3 server running locally
        /// </summary>
        public Pop3Client()
        {
            server = "localhost";
            port = 110;
            // Mail is left on the server unless this is changed, and only this mode uses
            // CurrentUids.
            leaveMailOnServer = true;
            currentUids = new List<string>();

            username = "";
            password = "";
            encryption = EncryptionType.None;
            useAPOP = false;
        }

        public Pop3Client(Pop3Client inPop3Client)
        {
            server = inPop3Client.Server;
            port = inPop3Client.Port;
            username = inPop3Client.Username;
            password = inPop3Client.Password;
            encryption = inPop3Client.Encryption;
            useAPOP = inPop3Client.UseAPOP;
            leaveMailOnServer = inPop3Client.LeaveMailOnServer;
            // A new list is made, so the copy and the source track forwarded UIDs separately.
            // Unlike the SmtpEngine copy, credentials are copied too.
            currentUids = new List<string>(inPop3Client.CurrentUids);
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
        /// Only this encrypted form is serialized, since Password is XmlIgnored. Setting it
        /// decrypts into the same field Password uses.
        /// </summary>
        public string EncryptedPassword
        {
            get
            {
                return EncryptionHandler.EncryptString(password);
            }
            set{
                password = EncryptionHandler.DecryptString(value);
            }
        }

        [XmlIgnore]
        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        public EncryptionType Encryption
        {
            get { return encryption; }
            set { encryption = value; }
        }

        public bool UseAPOP
        {
            get { return useAPOP; }
            set { useAPOP = value; }
        }


        public bool LeaveMailOnServer
        {
            get { return leaveMailOnServer; }
            set { leaveMailOnServer = value; }
        }

        /// <summary>
        /// This exposes the live list, so UIDs added during GetAllMail show up here. Assigning
        /// replaces the list used to skip messages.
        /// </summary>
        public List<string> CurrentUids
        {
            get { return currentUids; }
            set { currentUids = value; }
        }

        /// <summary>
        /// Connects the POP 3 account configured in the Pop3Client() object and initializes a POP 3 session
        /// </summary>
        /// <returns>Whether or not a connection to the account was successful</returns>
        private bool Connect()
        {
            bool connectPassed = false;

            try
            {
                myTcpClient = new TcpClient(server, port);

                if (encryption == EncryptionType.Implicit)
                {
                    // Implicit TLS is negotiated before any POP3 text is read, and the certificate
                    // is checked against the configured server name.
                    myStream = new SslStream(myTcpClient.GetStream(), false);
                    ((SslStream)myStream).AuthenticateAsClient(server);
                }
                else
                {
                    myStream = myTcpClient.GetStream();
                }

                // Ten seconds; a silent server makes Read throw instead of blocking forever.
                myStream.ReadTimeout = 10000;
            }
            catch (Exception ex)
            {
                logError("Failed to open connection", ex);
                // A null stream tells the code below that the connection failed, and Connect then
                // returns false.
                myStream = null;
            }

            if (myStream != null)
            {
                string serverResponse = "";
                bool explicitFailed = false;
                // The greeting stays in serverResponse because the APOP timestamp is taken from
                // it, even after STLS. This Read is outside the try, so a timeout here propagates
                // to the handler in GetAllMail.
                serverResponse = NetworkStreamHelper.Read(myStream);
                if (serverResponse.StartsWith("+OK"))
                {
                    logDebugMessage("Connect with server ok");

                    if (encryption == EncryptionType.Explicit)
                    {
                        // STLS goes out in plain text after the greeting. On +OK the socket stream
                        // is wrapped in TLS, and all later commands use that wrapper.
                        string startTLSResponse = myStream.WriteCommand("STLS");
                        if (startTLSResponse.StartsWith("+OK"))
                        {
                            try
                            {
                                myStream = new SslStream(myTcpClient.GetStream(), false);
                                ((SslStream)myStream).AuthenticateAsClient(server);
                                logDebugMessage("START TLS ok");
                            }
                            catch (Exception ex)
                            {
                                explicitFailed = true;
                                logError("Opening TLS stream failed", ex);
                            }
                        }
                        else
                        {
                            explicitFailed = true;
                            logError("START TLS failed", startTLSResponse);
                        }
                    }

                    if (useAPOP && !explicitFailed) //to potentially save time
                    {
                        if (serverResponse.Contains("<") && serverResponse.Contains(">"))
                        {
                            // The timestamp runs from the first "<" to the first ">", brackets
                            // included: "+OK ready <12.34@host>" gives "<12.34@host>". The digest
                            // input is that text followed directly by the password.
                            string timestamp = serverResponse.Substring(serverResponse.IndexOf("<"), serverResponse.IndexOf(">") - serverResponse.IndexOf("<") + 1);
                            string hash = MD5Handler.getMd5Hash(timestamp + password);

                            serverResponse = myStream.WriteCommand("APOP " + username + " " + hash);

                            if (serverResponse.StartsWith("+OK"))
                            {
                                logDebugMessage("APOP Auth Ok");
                                connectPassed = true;
                            }
                            else
                            {
                                logError("APOP Auth fail", serverResponse);
                            }
                        }
                        else
                        {
                            // There is no fallback to USER and PASS, so with APOP on, a server
                            // that sends no timestamp never authenticates.
                            logError("Server doesn't support APOP (no timestamp sent)", serverResponse);
                        }
                    }
                    else if (!explicitFailed) //never send the password in clear when TLS was asked for
                    {
                        //Pass username
                        serverResponse = myStream.WriteCommand("USER " + username);
                        if (serverResponse.StartsWith("+OK"))
                        {
                            logDebugMessage("USER ok");
                            //Pass password
                            serverResponse = myStream.WriteCommand("PASS " + password);
                            if (serverResponse.StartsWith("+OK"))
                            {
                                logDebugMessage("PASS ok");
                                connectPassed = true;
                            }
                            else
                            {
                                // Matching this text only chooses the log message; the connect
                                // fails either way.
                                if (serverResponse.Contains("invalid password"))
                                {
                                    logError("Bad password", serverResponse);
                                }
                                else
                                {
                                    logError("General auth error after giving password", serverResponse);
                                }
                            }
                        }
                        else
                        {
                            logError("Username not accepted", serverResponse);
                        }
                    }
                }
                else
                {
                    logError("Failed to connect", serverResponse);
                }
            }

            return connectPassed;
        }

        /// <summary>
        /// Closes a POP 3 sessions and all resources associated with it
        /// </summary>
        private void Disconnect()
        {
            try
            {
                // The server applies deletions marked with DELE only when it processes QUIT, so in
                // delete mode a QUIT that never goes out leaves those messages in place. This also
                // runs when Connect failed. Any exception is logged, and the finally still closes
                // both objects.
                myStream.WriteCommand("QUIT");
                logDebugMessage("QUIT ok");
                myStream.Flush();
            }
            catch (Exception ex)
            {
                logError("Error when disconnecting", ex);
            }
            finally
            {
                if (myStream != null) myStream.Close();
                if (myTcpClient != null) myTcpClient.Close();
            }
        }

        /// <summary>
        /// Gets a list of UIDs for all messages on a POP 3 server
        /// </summary>
        /// <returns>A <key,value> pair of server UIDs indexed by their key in the server's current message list</returns>
        private Dictionary<int, string> getUidsOnServer()
        {
            // Each UIDL line is "number uid", so "2 abc\r\n" maps 2 to "abc", with Trim dropping
            // the CR. The terminating "." line does not match.
            Regex r = new Regex(@"([0-9]+) (.+)");
            Dictionary<int, string> returnValue = new Dictionary<int, string>();

            string serverResponse = myStream.WriteCommand("UIDL", "\r\n.\r\n");

            if (serverResponse.StartsWith("+OK"))
            {
                logDebugMessage("UIDL ok");

                //Throw away the first line which contains "+OK blar blar"
                MatchCollection matches = r.Matches(serverResponse.Substring(serverResponse.IndexOf("\n") + 1));
                foreach (Match match in matches)
                {
                    // A repeated message number makes Add throw, which GetAllMail catches.
                    returnValue.Add(int.Parse(match.Groups[1].Value), match.Groups[2].Value.Trim());
                }
            }
            else
            {
                logError("Failed to get list of messages", serverResponse);
            }

            return returnValue;
        }

        /// <summary>
        /// Gets the number of messages currently stored on the POP server for this account
        /// </summary>
        /// <returns>The number of messages</returns>
        private int getNumberOfMessagesOnServer()
        {
            // "+OK 2 320" gives 2 messages and the size is ignored. A reply that does not match
            // counts as zero.
            Regex regexp = new Regex(@"\+OK ([0-9]+) ([0-9]+)");
            int numberOfMessages = 0;

            string serverResponse = myStream.WriteCommand("STAT");

            if (serverResponse.StartsWith("+OK"))
            {
                logDebugMessage("STAT ok");

                Match regexpMatch = regexp.Match(serverResponse);
                if (regexpMatch.Success)
                {
                    numberOfMessages = int.Parse(regexpMatch.Groups[1].Value);
                }
                else
                {
                    logError("Regex to find number of messages failed", serverResponse);
                }
            }
            else
            {
                logError("Failed to get number of mesages", serverResponse);
            }

            return numberOfMessages;
        }

        /// <summary>
        /// Gets mail from POP 3 server, leaving it on the server and remembering its UID so that it is not retrieved again
        /// </summary>
        /// <returns></returns>
        private List<string> innerGetMailThenLeave()
        {
            List<string> returnValue = new List<string>();

            // Messages are skipped only if their UID is already in CurrentUids.
            Dictionary<int, string> allUids = getUidsOnServer();

            //linq for items not already forwarded
            var unusedUids = allUids.Where(t => !currentUids.Contains(t.Value));

            // Where is lazy, so each check sees UIDs added earlier in this loop, and a UID listed
            // twice is fetched once. A UID is remembered only when RETR returned text, so a failed
            // retrieval is tried again on the next run.
            foreach (KeyValuePair<int, string> kvp in unusedUids)
            {
                string currentMessage = innerGetSingleMailItem(kvp.Key);
                if (currentMessage != "")
                {
                    returnValue.Add(currentMessage);
                    currentUids.Add(kvp.Value);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Gets mail from POP 3 server, deleting it after
        /// </summary>
        /// <returns></returns>
        private List<string> innerGetMailThenDelete()
        {
            logDebugMessage("Getting num of messages...");
            List<string> returnValue = new List<string>();

            // Delete mode walks numbers 1 to the STAT count and does not use UIDL.
            int numberOfMessages = getNumberOfMessagesOnServer();

            //Loop through all messages
            for (int currentMessageNumber = 1; currentMessageNumber <= numberOfMessages; currentMessageNumber++)
            {
                // POP3 keeps message numbers fixed until QUIT, so deleting each message right
                // after its RETR does not shift the numbers that follow. A message whose RETR
                // failed is not deleted and stays on the server.
                string currentMessage = innerGetSingleMailItem(currentMessageNumber);
                if (currentMessage != "")
                {
                    returnValue.Add(currentMessage);

                    //delete message, as it has been forwarded
                    string serverResponse = myStream.WriteCommand("DELE " + currentMessageNumber);

                    if (!serverResponse.StartsWith("+OK"))
                    {
                        logError("Failed to delete message " + currentMessageNumber, serverResponse);
                    }
                    else
                    {
                        logDebugMessage("DELE ok");
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Gets a single message from a message key
        /// </summary>
        /// <param name="key">The key associated with the mail item</param>
        /// <returns>Raw message of mail item, or blank if it could not be retrieved</returns>
        private string innerGetSingleMailItem(int key)
        {
            string returnValue = "";


            string serverResponse = myStream.WriteCommand("RETR " + key, "\r\n.\r\n");

            if (serverResponse.StartsWith("+OK"))
            {
                //Throw away first line containing "+OK bla bla"
                logDebugMessage("RETR ok");
                // Everything after the status line is returned, the terminating "." line included.
                returnValue = serverResponse.Substring(serverResponse.IndexOf("\n") + 1);
            }
            else
            {
                logError("Error retrieving message " + key, serverResponse);
            }

            return returnValue;
        }

        /// <summary>
        /// Does some standard error pre-processing and hooks it up to the generic exception handler
        /// </summary>
        /// <param name="baseErrorMessage">A user-friendly string bassed to the OnPop3ErrorEvent handler</param>
        /// <param name="serverResponse">The server response, which contains lots of debug info</param>
        private void logError(string baseErrorMessage, string serverResponse)
        {
            // Subscribers get a short message on Pop3Error and the full server response on
            // DebugMessage. Both start with the account's ToString.
            RaisePop3Error(ToString() + "\r\n" + baseErrorMessage);
            RaiseDebugMessage(ToString() + "\r\n" + baseErrorMessage + ", server response was:\r\n" + serverResponse);
        }

        private void logError(string baseErrorMessage, Exception ex)
        {
            RaisePop3Error(ToString() + "\r\n" + baseErrorMessage);
            RaiseDebugMessage(ToString() + "\r\n" + baseErrorMessage + ". Error Details:\r\n" + ex.ToString());
        }

        private void logDebugMessage(string message)
        {
            RaiseDebugMessage(ToString() + "\r\n" + message);
        }

        /// <summary>
        /// Gets all unread mail from a POP 3 account
        /// </summary>
        /// <returns>Returns a list of mail messages as strings or a blank list if no unread mail or an error</returns>
        public List<string> GetAllMail()
        {
            RaiseInformationMessage("Starting mail collection for POP account " + ToString());

            List<string> returnValue = new List<string>();

            try
            {
                // An exception during connect or retrieval is logged and leaves the result empty.
                if (Connect())
                {
                    logDebugMessage("Connect and auth ok");

                    if (leaveMailOnServer)
                    {
                        returnValue = innerGetMailThenLeave();
                    }
                    else
                    {
                        returnValue = innerGetMailThenDelete();
                    }
                }
            }
            catch (Exception ex)
            {
                logError("Uncaught exception occurred", ex);
            }

            // This is always called, whether or not Connect succeeded.
            Disconnect();

            RaiseInformationMessage("Collected " + returnValue.Count + " for POP account " + ToString());

            return returnValue;
        }
        /// <summary>
        /// Checks whether this POP 3 account has been configured correctly
        /// </summary>
        /// <returns>Whether settings are ok</returns>
        public bool ValidateSettings()
        {
            bool returnValue = true;

            returnValue &= !string.IsNullOrEmpty(server); //server must not be blank
            // Ports 1 to 65535 are accepted.
            returnValue &= (port > 0) && (port < 65536); //port must be in an acceptable range

            return returnValue;
        }

        /// <summary>
        /// Only username, server and port appear here, not the password.
        /// </summary>
        public override string ToString()
        {
            return username + "@" + server + ":" + port;
        }

        /// <summary>
        /// Fired when some sort of critical, non-level error occurs
        /// </summary>
        public event EventHandler<ErrorEventArgs> Pop3Error;

        private void RaisePop3Error(string inErrorMessage)
        {
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot make it null.
            EventHandler<ErrorEventArgs> handler = Pop3Error;

            if (handler != null)
            {
                handler(this, new ErrorEventArgs(inErrorMessage));
            }
        }

        public event EventHandler<ErrorEventArgs> DebugMessage;

        private void RaiseDebugMessage(string inErrorMessage)
        {
            EventHandler<ErrorEventArgs> handler = DebugMessage;
            if (handler != null)
            {
                handler(this, new ErrorEventArgs(inErrorMessage));
            }
        }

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

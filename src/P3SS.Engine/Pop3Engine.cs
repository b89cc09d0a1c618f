using System;
using System.Collections.Generic;
using System.Linq;
using P3SS.Networking;

namespace P3SS.Engine
{
    /// <summary>
    /// POP3 collection engine. Uses Pop3Protocol class to handle protocol interaction.
    /// </summary>
    public class Pop3Engine : AbstractEngine
    {

        /// <summary>
        /// Constructor
        /// </summary>
        public Pop3Engine()
        {
            // Sets protocol so the inherited properties have something to forward to.
            this.protocol = new Pop3Protocol();
            this.CollectedUniqueIDs = new List<string>();
            this.LeaveMailOnServer = false;
            this.cancellationPending = false;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="inPop3Engine"></param>
        public Pop3Engine(Pop3Engine inPop3Engine)
        {
            // Settings and collected UIDs are copied into new objects. The cancellation flag
            // always starts cleared.
            this.protocol = new Pop3Protocol(inPop3Engine.Protocol);
            this.CollectedUniqueIDs = new List<string>(inPop3Engine.CollectedUniqueIDs);
            this.LeaveMailOnServer = inPop3Engine.LeaveMailOnServer;
            this.cancellationPending = false;
        }

        #region PUBLIC PROPERTIES

        /// <summary>
        /// Encapsulated Protocol layer object (XmlIgnored)
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Pop3Protocol Protocol
        {
            get
            {
                // `as` yields null if protocol is not a Pop3Protocol, and then UseAPOP,
                // CheckServerCapabilities and GetAllMail throw.
                return this.protocol as Pop3Protocol;
            }
            set
            {
                this.protocol = value;
            }
        }

        /// <summary>
        /// "Use Secure Password (APOP)?".
        /// Set to true to use legacy APOP authentication instead of clear text.
        /// </summary>
        public bool UseAPOP
        {
            get
            {
                return this.Protocol.UseAPOP;
            }
            set
            {
                this.Protocol.UseAPOP = value;
            }
        }

        /// <summary>
        /// List of UIDs collected.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public List<string> CollectedUniqueIDs { get; set; }

        /// <summary>
        /// "Leave messages on server?".
        /// True to use UIDL instead of deleting, only fetching messages whose UIDL hasn't been seen before.
        /// </summary>
        public bool LeaveMailOnServer { get; set; }

        /// <summary>
        /// Server capabilities request flag. If true, requests CAPABILITIES from the server
        /// and raises a debug message event with the response.
        /// </summary>
        public bool CheckServerCapabilities
        {
            get
            {
                return this.Protocol.CheckServerCapabilities;
            }
            set
            {
                this.Protocol.CheckServerCapabilities = value;
            }
        }
        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Collect all e-mail pending for POP3 account based on instance's settings.
        /// </summary>
        /// <returns>A list of e-mail messages collected from the server.</returns>
        public List<string> GetAllMail()
        {
            // Cleared so that a stop requested during an earlier run does not cancel this one.
            this.cancellationPending = false;
            List<string> rfcMessages = new List<string>();
            this.PassMessage("Starting collection", null, MessageType.Information);

            // Keep track of failed message count
            int failedMessageCount = 0;

            try
            {
                // Connect
                this.Protocol.Connect();

                // Collect server capabilities and pass them to calling application
                if (this.CheckServerCapabilities)
                {
                    this.PassDebugMessage("Server reported the following capabilities:"
                                        + "\r\n\r\n" + this.Protocol.ServerCapabilities);
                }

                // See if cancellation is pending
                if (!this.cancellationPending)
                {
                    // In this mode nothing is deleted. Only messages whose UID is not yet in
                    // CollectedUniqueIDs are fetched.
                    if (this.LeaveMailOnServer)
                    {
                        // Use UIDLs
                        Dictionary<int, string> serverUIDLs = this.Protocol.GetUids();

                        // The query runs lazily, so each Contains check during the loop already
                        // sees the UIDs added in earlier iterations.
                        var newUids = from t in serverUIDLs
                                      where !this.CollectedUniqueIDs.Contains(t.Value) 
                                      select t;
                        foreach (KeyValuePair<int, string> thisUid in newUids)
                        {
                            try
                            {
                                // Get the e-mail item and add it to the list
                                // Add it to the list of collected UIDLs
                                string mailItem = this.Protocol.GetMailItem(thisUid.Key);

                                rfcMessages.Add(mailItem);
                                // A UID is recorded only after a successful fetch, so a message
                                // that failed is tried again on the next run.
                                this.CollectedUniqueIDs.Add(thisUid.Value);
                            }
                            catch (ProtocolErrorException ex)
                            {
                                // A ProtocolErrorException costs only this one message. Any other
                                // exception ends the whole run through the outer catch.
                                this.PassMessage(ex.Message, ex.ToString(), MessageType.Error);
                                failedMessageCount++;
                            }

                            // Check for cancellation event
                            if (this.cancellationPending)
                            {
                                // Checked after each message, so a stop request never interrupts a
                                // fetch in progress.
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Don't use UIDLs
                        int mailWaiting = this.Protocol.GetNumberMailWaiting();
                        // POP3 message numbers start at 1 and stay fixed within a session, so
                        // deleting message i does not renumber the ones after it.
                        for (int i = 1; i <= mailWaiting; i++)
                        {
                            try
                            {
                                // Get the e-mail item and add it to the list
                                // Delete it from the server
                                string mailItem = this.Protocol.GetMailItem(i);
                                rfcMessages.Add(mailItem);
                                // Deletion happens only after the item is in the list. If the
                                // fetch fails, the message stays on the server. If the delete
                                // fails, the message is returned but also stays on the server.
                                this.Protocol.DeleteMailItem(i);
                            }
                            catch (ProtocolErrorException ex)
                            {
                                this.PassMessage(ex.Message, ex.ToString(), MessageType.Error);
                                failedMessageCount++;
                            }

                            // Check for cancellation event
                            if (this.cancellationPending)
                            {
                                break;
                            }
                        }
                    }
                }

                // Close connection (can throw but is caught by outer catch, which
                // closes the connection anyway).
                this.Protocol.Disconnect();

                // This is reported on cancellation as well, with the count collected so far.
                this.PassMessage(String.Format(
                        "Collection successful. Collected {0} mail items. There were {1} errors during collection.",
                        rfcMessages.Count,
                        failedMessageCount),
                    null,
                    MessageType.Information);
            }
            catch (Exception ex)
            {
                // Messages gathered before the failure are still returned to the caller.
                this.PassMessage(ex.Message, ex.ToString(), MessageType.Error);
                this.PassMessage(String.Format(
                        "Collection was interrupted due to an unrecoverable error.\r\n Collected {0} mail items. There were {1} other errors during collection.",
                        rfcMessages.Count,
                        failedMessageCount),
                    null, MessageType.Information);

                // Close the connection, which may already be closed or broken
                try
                {
                    // Errors are ignored here because the connection may already be broken.
                    this.Protocol.Disconnect();
                }
                catch
                { }
            }

            return rfcMessages;
        }

        /// <summary>
        /// Converts settings into readable string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // For example, "user@@host:995-".
            return this.Username + "@@" + base.ToString();
        }

        /// <summary>
        /// Test equality based on username, server, port, encryption, auth mode, and leave e-mail flag
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            bool returnValue = false;
            if(obj is Pop3Engine)
            {
                Pop3Engine thisEngine = (Pop3Engine)obj;

                // CollectedUniqueIDs is not compared. All other settings are compared through
                // Protocol.Equals.
                if(this.LeaveMailOnServer == thisEngine.LeaveMailOnServer &&
                    this.Protocol.Equals(thisEngine.Protocol))
                {
                    returnValue = true;
                }
            }
            return returnValue;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        #endregion
    

    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using P3SS.Networking;

namespace P3SS.Engine
{
    /// <summary>
    /// SMTP message sending engine
    /// </summary>
    public class SmtpEngine : AbstractEngine
    {
        #region CONSTRUCTORS
        /// <summary>
        /// This defaults to SpecificAddress with an empty address, so ValidateSettings fails until
        /// EmailAddress is set.
        /// </summary>
        public SmtpEngine()
        {
            this.protocol = new SmtpProtocol();
            this.EmailAddress = "";
            this.cancellationPending = false;
            this.DomainFilter = "";
            this.ToFilter = EmailToFilter.SpecificAddress;
            this.Username = "";
            this.Password = "";
        }

        /// <summary>
        /// Credentials are not carried over and cancellation starts cleared, so a copy always has
        /// empty Username and Password.
        /// </summary>
        public SmtpEngine(SmtpEngine inSmtpEngine)
        {
            // A new SmtpProtocol is built from the source's, so the copy does not hold the same
            // protocol reference.
            this.protocol = new SmtpProtocol(inSmtpEngine.Protocol);
            this.EmailAddress = inSmtpEngine.EmailAddress;
            this.cancellationPending = false;
            this.DomainFilter = inSmtpEngine.DomainFilter;
            this.ToFilter = inSmtpEngine.ToFilter;

            // Never load SMTP authentication
            this.Username = "";
            this.Password = "";
        }
        #endregion

        #region PUBLIC PROPERTIES

        /// <summary>
        /// "To filter string". Message is sent only if this string appears in the TO header.
        /// Only used if ToFilter = FilterDomain
        /// </summary>
        public string DomainFilter { get; set; }

        /// <summary>
        /// "Forward all, specific address, or To headers". 
        /// Determines whether message should be sent 
        /// </summary>
        public EmailToFilter ToFilter { get; set; }

        /// <summary>
        /// Encapsulated Protocol layer object (XmlIgnored)
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public SmtpProtocol Protocol
        {
            get
            {
                // If the base field holds another protocol type, this returns null.
                return this.protocol as SmtpProtocol;
            }
            set
            {
                this.protocol = value;
            }
        }

        /// <summary>
        /// "From E-mail address"
        /// </summary>
        public string EmailAddress { get; set; }

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Submits a list of messages to the SMTP server, automatically extracting To headers and other
        /// required information.
        /// </summary>
        /// <param name="inMail">List of RFC-822 compliant e-mail messages bodies</param>
        /// <returns>List of submission failures</returns>
        /// <exception>Handled internally</exception>
        public List<FailedMailItem> SubmitAllMail(List<string> inMail)
        {
            List<FailedMailItem> returnList = new List<FailedMailItem>();
            this.PassMessage("Beginning mail submission", null, MessageType.Information);

            // Collect protocol capabilities on first message (avoid reconnection)
            bool capabilitiesRequested = false;
            // This is taken once and stamped on every failure. It equals ToShortString, so it
            // names the server without the recipient setting.
            string serverDesc = base.ToString();
            foreach (string thisMessage in inMail)
            {
                // Get to e-mail addresses from message
                List<string> toEmails = GetToEmailAddresses(thisMessage);

                // See if cancellation is pending
                if (this.cancellationPending)
                {
                    // Create failed mail
                    foreach (string thisEmailAddress in toEmails)
                    {
                        returnList.Add(new FailedMailItem()
                        {
                            MailItem = thisMessage,
                            FailureReason = "Service was stopped",
                            EmailAddress = thisEmailAddress,
                            SMTPServer = serverDesc
                        });
                    }
                }
                else
                {
                    // Submit message to e-mail addresses
                    foreach (string thisEmailAddress in toEmails)
                    {
                        try
                        {
                            this.Protocol.SubmitMail(thisEmailAddress, thisMessage);
                        }
                        catch (Exception ex)
                        {
                            returnList.Add(new FailedMailItem()
                            {
                                MailItem = thisMessage,
                                FailureReason = ex.ToString(),
                                EmailAddress = thisEmailAddress,
                                SMTPServer = serverDesc
                            });

                            this.PassMessage(ex.Message, ex.ToString(), MessageType.Error);
                        }
                    }

                    // Collect server capabilities on first loop
                    if (!capabilitiesRequested)
                    {
                        this.PassDebugMessage("Server reported the following capabilities:"
                                            + "\r\n\r\n" + this.Protocol.ServerCapabilities);
                        capabilitiesRequested = true;
                    }
                }
            }
            
            // The count is of failed recipient and message pairs, not of messages.
            this.PassMessage("Mail submission ok. There are "+returnList.Count+" failed messages.", null, MessageType.Information);
            return returnList;
        }

        /// <summary>
        /// Resubmits one previously failed mail item. Failures replace failed mail.
        /// </summary>
        /// <param name="inMail">Mail item to resend</param>
        public void ResendFailedMail(FailedMailItem inMail)
        {
            // The error is reported and then rethrown, so the caller decides what happens to the
            // failed item.
            try
            {
                this.Protocol.SubmitMail(inMail.EmailAddress, inMail.MailItem);
            }
            catch (Exception ex)
            {
                this.PassMessage(ex.Message, ex.ToString(), MessageType.Error);
                throw ex;
            }
        }

        /// <summary>
        /// Converts settings into a readable string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string to = "";
            // A ToFilter value outside the three cases leaves the recipient part empty.
            switch (this.ToFilter)
            {
                case EmailToFilter.SpecificAddress:
                    to = this.EmailAddress;
                    break;
                case EmailToFilter.FilterDomain:
                    // For DomainFilter "example.com" this gives "Filter:*example.com@@" followed
                    // by the server description.
                    to = "Filter:*"+this.DomainFilter;
                    break;
                case EmailToFilter.AllToHeaders:
                    to = "To Headers";
                    break;
            }
            return to + "@@" + base.ToString();
        }

        /// <summary>
        /// Converts settings into a shorter string suitable for identifying a failed
        /// message's delivery mechanism.
        /// </summary>
        /// <returns></returns>
        public string ToShortString()
        {
            return base.ToString();
        }

        /// <summary>
        /// Test equality based on e-mail address and server settings.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            bool returnValue = false;
            if (obj is SmtpEngine)
            {
                SmtpEngine thisEngine = (SmtpEngine)obj;

                // Username and Password take no part in equality.
                if (this.EmailAddress == thisEngine.EmailAddress &&
                    this.Protocol.Equals(thisEngine.Protocol) &&
                    this.ToFilter == thisEngine.ToFilter &&
                    this.DomainFilter == thisEngine.DomainFilter)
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

        /// <summary>
        /// Validates SMTP-specific settings and calls base valdiation as well.
        /// </summary>
        /// <returns></returns>
        public override bool ValidateSettings()
        {
            bool returnValue = true;

            // Each check passes whenever its mode is not selected. EmailAddress is required only
            // for SpecificAddress, and DomainFilter only for FilterDomain.
            returnValue &= (this.ToFilter == EmailToFilter.SpecificAddress 
                                && !String.IsNullOrEmpty(this.EmailAddress)
                            || this.ToFilter != EmailToFilter.SpecificAddress);
            returnValue &= (this.ToFilter == EmailToFilter.FilterDomain
                                && !String.IsNullOrEmpty(this.DomainFilter)
                            || this.ToFilter != EmailToFilter.FilterDomain);
            // This short-circuits, so base validation is skipped once an SMTP check has failed.
            returnValue = returnValue && base.ValidateSettings();

            return returnValue;
        }
        #endregion

        /// <summary>
        /// Exracts any valid e-mail addresses contained in TO, CC, or BCC headers of an e-mail
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public List<string> GetToEmailAddresses(string message)
        {
            // An undefined ToFilter value returns an empty list, so the message goes to no one.
            List<string> toEmails = new List<string>();

            // Select e-mail address list based on filter selection
            switch (this.ToFilter)
            {
                case EmailToFilter.SpecificAddress:
                    // The message content is ignored here, and the configured address is used even
                    // when empty.
                    toEmails.Add(this.EmailAddress);
                    break;
                case EmailToFilter.FilterDomain:
                    toEmails = getToHeaderFromEmail(message, this.DomainFilter);
                    break;
                case EmailToFilter.AllToHeaders:
                    toEmails = getToHeaderFromEmail(message, "");
                    break;
            }

            return toEmails;
        }

        // Get destination e-mail address from e-mail based
        // on TO header regex
        private List<string> getToHeaderFromEmail(string message, string filter)
        {
            // A header with its folded lines, and each e-mail address in it
            Regex toHeaderRegex = new Regex(@"^\W*(to|cc|bcc):(.*(\n[ \t].*)*)",
                                            RegexOptions.Multiline | RegexOptions.IgnoreCase);
            // A dot is required after the @, so "user@localhost" is not picked up.
            Regex emailAddressRegex = new Regex(@"[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]*");
            List<string> returnList = new List<string>();

            // Collect all matches in the headers, which end at the first blank line
            int headersEnd = message.IndexOf("\r\n\r\n");
            // Only the header block before the first blank line is searched, so To or Cc lines
            // quoted in the body are ignored. The split looks for CRLF CRLF only; if none is
            // found, the whole message is searched.
            MatchCollection matches = toHeaderRegex.Matches(headersEnd < 0 ? message : message.Substring(0, headersEnd));
            foreach (Match headerMatch in matches)
            {
                foreach (Match addressMatch in emailAddressRegex.Matches(headerMatch.Groups[2].Value))
                {
                    if (addressMatch.Value.EndsWith(filter))
                    {
                        // Add only things matching domain filter, otherwise everything passes
                        returnList.Add(addressMatch.Value);
                    }
                }
            }

            return returnList;
        }

    }

    /// <summary>
    /// Which addresses a forwarded message is submitted to.
    /// </summary>
    public enum EmailToFilter
    {
        SpecificAddress,
        FilterDomain,
        AllToHeaders
    }
}

using System;
using System.Linq;
using P3SS.Networking;
using P3SS.Security;
using System.Xml.Serialization;

namespace P3SS.Engine
{
    /// <summary>
    /// Base engine class providing get/set access to protocol config and single message event.
    /// </summary>
    public abstract class AbstractEngine
    {

        #region STATE

        /// <summary>
        /// Internal protocol object.
        /// </summary>
        protected AbstractProtocol protocol;

        /// <summary>
        /// Cancellation pending flag. Always set to false at start of loop.
        /// </summary>
        protected bool cancellationPending;

        #endregion


        // Passes messages from protocol layer to the service layer
        // and logs debug messages automatically
        protected void PassMessage(string message, string debugInfo, MessageType typeOfMessage)
        {
            // The user-facing message is raised first. The debug detail follows as a separate
            // Debug event, and a null or empty debugInfo is skipped.
            RaiseMessageOccurredEvent(message, typeOfMessage);

            if (!String.IsNullOrEmpty(debugInfo))
            {
                RaiseMessageOccurredEvent(debugInfo, MessageType.Debug);
            }
        }

        protected void PassDebugMessage(string message)
        {
            RaiseMessageOccurredEvent(message, MessageType.Debug);
        }

        #region PUBLIC PROPERTIES


        /// <summary>
        /// Requests the collection and submission operation to stop.
        /// </summary>
        public void StopEngine()
        {
            // This only sets a flag. The Pop3Engine loop checks it after each message, so the item
            // in progress finishes first. A call made before a run starts is lost, because the run
            // resets the flag.
            cancellationPending = true;
        }

        /// <summary>
        /// "Server address"
        /// </summary>
        public string Server
        {
            get
            {
                // Every property forwards to protocol, so a derived constructor must assign
                // protocol before any property is used.
                return this.protocol.Server;
            }
            set
            {
                this.protocol.Server = value;
            }
        }

        /// <summary>
        /// "Server Port"
        /// </summary>
        public int Port
        {
            get
            {
                return this.protocol.Port;
            }
            set
            {
                this.protocol.Port = value;
            }
        }

        /// <summary>
        /// "Encryption Mode"
        /// </summary>
        public EncryptionType Encryption
        {
            get
            {
                return this.protocol.Encryption;
            }
            set
            {
                this.protocol.Encryption = value;
            }
        }

        /// <summary>
        /// "Username"
        /// </summary>
        public string Username
        {
            get
            {
                return this.protocol.Username;
            }
            set
            {
                this.protocol.Username = value;
            }
        }

        /// <summary>
        /// Password to access the account (should not be saved)
        /// </summary>
        [XmlIgnore]
        public string Password
        {
            get
            {
                return this.protocol.Password;
            }
            set
            {
                this.protocol.Password = value;
            }
        }

        /// <summary>
        /// Property used for safe storage of passwords (not settable through UI)
        /// </summary>
        public string SecurePassword
        {
            get
            {
                // Username is the second argument to both EncryptString and DecryptString. The
                // setter decrypts with the current Username, so Username must already hold its
                // final value when SecurePassword is assigned, including during XML loading.
                return EncryptionHandler.EncryptString(this.protocol.Password, this.protocol.Username);
            }
            set
            {
                this.protocol.Password = EncryptionHandler.DecryptString(value, this.protocol.Username);
            }
        }
        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Tests class's ability to connect to the server and authenticate using the internal properties.
        /// </summary>
        /// <exception cref="ConnectionFailedException">Raised on connection failure</exception>
        /// <exception cref="AuthenticationFailedException">Raised if authentication fails</exception>
        /// <exception cref="Exception">Raised on any other failure</exception>
        /// <returns>
        /// True if connection & authentication are successful. False if cancelled.
        /// </returns>
        public virtual bool ValidateSettings()
        {
            return this.protocol.ValidateSettings();
        }

        /// <summary>
        /// Converts settings into a readable string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // For example, port 995 with Implicit gives "host:995-", Explicit gives "host:995+",
            // and any other mode adds nothing.
            string settingsString = this.Server + ":" + this.Port;

            switch (this.Encryption)
            {
                case EncryptionType.Implicit:
                    settingsString += "-";
                    break;
                case EncryptionType.Explicit:
                    settingsString += "+";
                    break;
            }
            return settingsString;
        }
        #endregion

        /// <summary>
        /// Raised when the engine reports a message.
        /// </summary>
        public event System.EventHandler<EngineMessageEventArgs> MessageOccurred;

        /// <summary>
        /// Internal function for raising single message event
        /// </summary>
        private void RaiseMessageOccurredEvent(string message, MessageType typeOfMessage)
        {
            // With no handlers attached, the message is dropped.
            if (this.MessageOccurred != null)
            {
                this.MessageOccurred(this, new EngineMessageEventArgs()
                    {
                        Message = message,
                        TypeOfMessage = typeOfMessage
                    }
                );
            }
        }
    }

    /// <summary>
    /// Kind of message an engine reports.
    /// </summary>
    public enum MessageType
    {
        Information,
        Error,
        /// <summary>
        /// Used for the debugInfo text passed to PassMessage and for PassDebugMessage.
        /// </summary>
        Debug
    }

    /// <summary>
    /// Message reported by an engine through MessageOccurred.
    /// </summary>
    public class EngineMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Message text
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Kind of message
        /// </summary>
        public MessageType TypeOfMessage { get; set; }
    }
}

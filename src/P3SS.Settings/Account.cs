using System;
using P3SS.Engine;

namespace P3SS.Settings
{
    /// <summary>
    /// Container class for POP3 and SMTP engines as a logical unit.
    /// </summary>
    public class Account
    {
        #region CONSTRUCTORS

        /// <summary>
        /// Default Constructor
        /// </summary>
        public Account()
        {
            this.pop3Account = new Pop3Engine();
            this.smtpAccount = new SmtpEngine();
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="inAccount">Account to copy</param>
        public Account(Account inAccount)
        {
            // Builds new engines from the source's engines, so the copy does not share engine
            // objects with the source.
            this.pop3Account = new Pop3Engine(inAccount.Pop3Account);
            this.smtpAccount = new SmtpEngine(inAccount.SmtpAccount);
        }
        #endregion

        #region PUBLIC PROPERTIES
        /// <summary>
        /// Associated POP3 account
        /// </summary>
        public Pop3Engine Pop3Account
        {
            get
            {
                return this.pop3Account;
            }
            set
            {
                this.pop3Account = value;
            }
        }
        /// <summary>
        /// Associated SMTP account
        /// </summary>
        public SmtpEngine SmtpAccount
        {
            get
            {
                return this.smtpAccount;
            }
            set
            {
                this.smtpAccount = value;
            }
        }
        #endregion

        #region PUBLIC METHODS
        /// <summary>
        /// Converts account into a readable string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // This text also keys saved UIDs in the UIDL file through Pop3Engine.ToString() and
            // feeds GetHashCode. Changing the format changes hash codes.
            return this.pop3Account.ToString() + " -> (" + this.smtpAccount.ToString() + ")";
        }

        /// <summary>
        /// Validates settings for the account (both POP3 and SMTP accounts)
        /// </summary>
        /// <returns>returns true if both accounts validate, false otherwise</returns>
        public bool ValidateSettings()
        {
            bool returnValue = true;

            // &= rather than && means both engines are always validated, even when the first
            // fails.
            returnValue &= this.pop3Account.ValidateSettings();
            returnValue &= this.smtpAccount.ValidateSettings();

            return returnValue;
        }

        /// <summary>
        /// Test equality based on POP3 and SMTP account's settings
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            bool returnValue = false;
            if (obj is Account)
            {
                Account thisObj = (Account)obj;

                if (this.pop3Account.Equals(thisObj.Pop3Account) &&
                    this.smtpAccount.Equals(thisObj.SmtpAccount))
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        public override int GetHashCode()
        {
            // Equal accounts have equal settings, and so the same text
            return this.ToString().GetHashCode();
        }
        #endregion
        #region STATE
        /// <summary>
        /// Associated POP3 engine
        /// </summary>
        private Pop3Engine pop3Account;
        /// <summary>
        /// Associated SMTP enginge
        /// </summary>
        private SmtpEngine smtpAccount;
        #endregion
    }
}

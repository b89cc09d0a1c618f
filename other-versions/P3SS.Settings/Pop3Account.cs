namespace P3SS.Settings
{
    using P3SS.MailEngine;
    using System.Security.Permissions;

    /// <summary>
    /// This class encapsulates the actual user account, which consists
    /// of a Pop3Client instance, and an SmtpEngine instance
    /// </summary>
    public class Account
    {
        #region Private Data Members

        /// <summary>
        /// Holds the Pop3 account information
        /// </summary>
        private Pop3Client pop3Account;

        /// <summary>
        /// Holds the Smtp account information
        /// </summary>
        private SmtpEngine smtpAccount;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs a new (empty) account.
        /// </summary>
        public Account()
        {
            pop3Account = new Pop3Client();
            smtpAccount = new SmtpEngine();
        }

        /// <summary>
        /// Constructs a new account based on an exisiting account
        /// </summary>
        /// <param name="inAccount">Account to copy</param>
        public Account( Account inAccount )
        {
            // New Pop3Client and SmtpEngine objects are built from the source's, so assigning a
            // different one on either account leaves the other account unchanged. A null inAccount
            // throws here.
            pop3Account = new Pop3Client( inAccount.Pop3Account );
            smtpAccount = new SmtpEngine( inAccount.SmtpAccount );
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets/Sets the Pop3 account
        /// </summary>
        public Pop3Client Pop3Account
        {
            get { return pop3Account; }
            // ToString and ValidateSettings dereference both fields, so assigning null here makes
            // them throw.
            set { pop3Account = value; }
        }

        /// <summary>
        /// Gets/Sets the Smtp account
        /// </summary>
        public SmtpEngine SmtpAccount
        {
            get { return smtpAccount; }
            set { smtpAccount = value; }
        }

        #endregion

        #region Overridden methods to convert the account to a string

        /// <summary>
        /// Overridden to convert the account information into a string
        /// in the format of [Pop3Account] -> ([SmtpAccount])
        /// </summary>
        /// <returns>Account string</returns>
        public override string ToString()
        {
            return pop3Account.ToString() + " -> (" + smtpAccount.ToString() + ")";
        }

        #endregion

        /// <summary>
        /// Checks if the settings in the account are valid
        /// </summary>
        /// <returns>True if valid, false if not</returns>
        public bool ValidateSettings()
        {
            bool retValue = true;
            // &= evaluates both sides without short-circuiting, so the SMTP settings are still
            // validated when the POP3 check has already failed. The result is true only if both
            // pass.
            retValue &= pop3Account.ValidateSettings();
            retValue &= smtpAccount.ValidateSettings();
            return retValue;
        }
    }
}

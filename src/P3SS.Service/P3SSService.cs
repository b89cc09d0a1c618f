using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using P3SS.Engine;
using P3SS.Settings;

namespace P3SS.Service
{
    /// <summary>
    /// Service collecting the mail of every account by POP3 and forwarding it by SMTP.
    /// </summary>
    public class P3SSService : ServiceBase
    {
        #region STATE

        /// <summary>
        /// Settings loaded on start.
        /// </summary>
        private ServiceSettings settings;

        /// <summary>
        /// Failed mail items of each account, by index in settings.Accounts. Resent at the next check.
        /// </summary>
        private List<FailedMailItem>[] failedMail;

        /// <summary>
        /// Set on stop; ends the waits between checks.
        /// </summary>
        private ManualResetEvent stopEvent;

        /// <summary>
        /// Thread running the checks, one at a time.
        /// </summary>
        private Thread checkThread;

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public P3SSService()
        {
            this.ServiceName = "P3SS";
        }

        #region SERVICE EVENTS

        /// <summary>
        /// Loads settings and UIDs, then checks all accounts now and every MinutesBetweenChecks.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            this.settings = ServiceSettings.LoadSettings();
            this.settings.LoadUIDLs();

            // failedMail runs parallel to settings.Accounts by index. It is sized once on start,
            // so the account list must not change while the service runs.
            this.failedMail = new List<FailedMailItem>[this.settings.Accounts.Count];
            for (int i = 0; i < this.settings.Accounts.Count; i++)
            {
                this.settings.Accounts[i].Pop3Account.MessageOccurred += this.engine_MessageOccurred;
                this.settings.Accounts[i].SmtpAccount.MessageOccurred += this.engine_MessageOccurred;
                this.failedMail[i] = new List<FailedMailItem>();
            }

            this.stopEvent = new ManualResetEvent(false);
            // Checks run on their own thread so OnStart returns at once.
            this.checkThread = new Thread(this.checkLoop);
            this.checkThread.Start();
        }

        /// <summary>
        /// Stops the engines and the checks, lets a running check end, then saves the UIDs.
        /// </summary>
        protected override void OnStop()
        {
            // Engines are stopped first so a running check ends sooner. Joining the thread means
            // SaveUIDLs only runs once no check can still change the UIDs.
            foreach (Account thisAccount in this.settings.Accounts)
            {
                thisAccount.Pop3Account.StopEngine();
                thisAccount.SmtpAccount.StopEngine();
            }

            this.stopEvent.Set();
            this.checkThread.Join();

            this.settings.SaveUIDLs();
        }

        #endregion

        #region CHECKS

        // Checks all accounts, then waits MinutesBetweenChecks until stopped
        private void checkLoop()
        {
            // The first check runs immediately. WaitOne returns true once stopped, which ends the
            // loop; otherwise it times out after the interval. Example: 5 minutes gives 300000 ms.
            // MinutesBetweenChecks above 35791 overflows int.
            do
            {
                // WaitOne(0) polls without blocking, so a stop between accounts skips the rest of
                // them.
                for (int i = 0; i < this.settings.Accounts.Count && !this.stopEvent.WaitOne(0); i++)
                {
                    this.checkAccount(i);
                }
            }
            while (!this.stopEvent.WaitOne(this.settings.MinutesBetweenChecks * ServiceSettings.MILLISECONDS_PER_MINUTE));
        }

        // Resends the account's failed mail, then collects and forwards its new mail
        private void checkAccount(int index)
        {
            Account thisAccount = this.settings.Accounts[index];

            // An account with invalid settings is skipped, and its failed mail is kept unchanged
            // for the next check.
            if (!thisAccount.ValidateSettings())
            {
                this.EventLog.WriteEntry("Settings are not valid for account " + thisAccount.ToString(),
                                         EventLogEntryType.Error);
                return;
            }

            // Items whose resend throws are kept. Items resent without error are dropped.
            List<FailedMailItem> stillFailed = new List<FailedMailItem>();
            foreach (FailedMailItem thisItem in this.failedMail[index])
            {
                try
                {
                    thisAccount.SmtpAccount.ResendFailedMail(thisItem);
                }
                catch
                {
                    stillFailed.Add(thisItem);
                }
            }

            // SubmitAllMail's result holds this round's failures, which join the retry list. An
            // exception here leaves failedMail[index] as it was.
            stillFailed.AddRange(thisAccount.SmtpAccount.SubmitAllMail(thisAccount.Pop3Account.GetAllMail()));
            this.failedMail[index] = stillFailed;
        }

        // Writes engine messages to the event log (debug ones only with ShowDebugMessages)
        private void engine_MessageOccurred(object sender, EngineMessageEventArgs e)
        {
            // Errors are always logged. Debug messages are logged only when ShowDebugMessages is
            // set. Everything else is logged as Information.
            if (e.TypeOfMessage == MessageType.Error)
            {
                this.EventLog.WriteEntry(e.Message, EventLogEntryType.Error);
            }
            else if (e.TypeOfMessage != MessageType.Debug || this.settings.ShowDebugMessages)
            {
                this.EventLog.WriteEntry(e.Message, EventLogEntryType.Information);
            }
        }

        #endregion
    }
}

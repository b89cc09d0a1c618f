/*
 * Runs the whole service once through OnStart and OnStop, against scripted POP3 and SMTP peers on
 * the local host. With no minutes between checks the loop checks again at once, so the message
 * refused at the first RCPT is resent in a later check. The test waits until both subjects reach
 * the SMTP peer and then stops the service. It then checks the RCPT count, that each message was
 * retrieved once, the UIDs saved on stop, and the event-log entries, which Mono writes as files
 * under a temporary directory named through MONO_EVENTLOG_TYPE.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using P3SS.Engine;
using P3SS.Service;
using P3SS.Settings;
using Xunit;

namespace P3SS.Tests
{
    public class P3SSServiceTests
    {
        // The service with the start and stop that the service host calls
        private class HostedService : P3SSService
        {
            /// <summary>
            /// Exposes the protected handlers, so the test can start and stop the service as its
            /// host does.
            /// </summary>
            public void Start() { OnStart(null); }
            public void Stop() { OnStop(); }
        }

        [Fact]
        public void Service_ForwardsMail_ResendsRefusedMailAtTheNextCheck_AndSavesUidsOnStop()
        {
            // Increment returns the new count, so only the first RCPT sees 1 and is refused; every
            // later one is accepted.
            int recipients = 0;
            // Mono keeps the service's event log entries as files here
            string eventLog = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
            using (new SettingsFilesKept())
            using (ScriptedPeer pop3 = ScriptedPeer.Pop3("secret", Pop3EngineTests.Message1, Pop3EngineTests.Message2))
            using (ScriptedPeer smtp = ScriptedPeer.Smtp(rcpt => Interlocked.Increment(ref recipients) > 1))
            {
                // No minutes between checks: the next check follows at once
                ServiceSettings settings = new ServiceSettings() { MinutesBetweenChecks = 0 };
                settings.Accounts.Add(new Account()
                {
                    Pop3Account = Pop3EngineTests.Engine(pop3, "alice", "secret"),
                    SmtpAccount = new SmtpEngine() { Server = "127.0.0.1", Port = smtp.Port, EmailAddress = "me@home.net" }
                });
                // With mail left on the server, each later check still finds both messages, and
                // the assertion below expects each RETR only once.
                settings.Accounts[0].Pop3Account.LeaveMailOnServer = true;
                // An account with no POP3 username is not valid
                settings.Accounts.Add(new Account());
                // Saved before Start, because OnStart loads the settings from the file.
                ServiceSettings.SaveSettings(settings);

                HostedService service = new HostedService();
                service.Start();
                // Stop runs before any assertion, so the check thread is joined and the UIDs are
                // saved even when forwarded is false.
                bool forwarded = smtp.WaitFor(lines => lines.Contains("Subject: first") && lines.Contains("Subject: second"));
                service.Stop();

                Assert.True(forwarded);
                // Three RCPTs: the refused first try, its resend at a later check, and the other
                // message.
                Assert.Equal(3, recipients);
                Assert.Equal(new[] { "RETR 1", "RETR 2" }, pop3.Lines.Where(l => l.StartsWith("RETR")));
                ServiceSettings saved = ServiceSettings.LoadSettings();
                saved.LoadUIDLs();
                // LoadUIDLs reads back the UIDs that OnStop saved with SaveUIDLs.
                Assert.Equal(new[] { "uid-1", "uid-2" }, saved.Accounts[0].Pop3Account.CollectedUniqueIDs);

                string[] entries = Directory.GetFiles(eventLog, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray();
                // EntryType 1 is EventLogEntryType.Error and 4 is Information; the invalid
                // account's entry quotes its ToString text.
                Assert.Contains(entries, e => e.Contains("EntryType: 1") && e.Contains("Settings are not valid for account " + settings.Accounts[1]));
                Assert.Contains(entries, e => e.Contains("EntryType: 1") && e.Contains("Server responded incorrectly to RCPT TO"));
                Assert.Contains(entries, e => e.Contains("EntryType: 4") && e.Contains("Collection successful. Collected 2 mail items."));
                // Debug messages only with ShowDebugMessages
                Assert.DoesNotContain(entries, e => e.Contains("Server reported the following capabilities"));
            }
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            // Runs after the using block has disposed the peers and the settings scope.
            Directory.Delete(eventLog, true);
        }
    }
}

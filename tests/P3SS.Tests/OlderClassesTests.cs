/*
 * Tests the P3SS.MailEngine classes and the older P3SS.Settings.Settings class against
 * ScriptedPeer, a peer on the local host whose Lines record what the client sent. The POP3 tests
 * check collection by UID, that no login follows a refused STLS, and that QUIT still follows a
 * retrieval left unanswered. The SMTP tests check that refused or unanswered mail is queued in
 * FailedMessages, that the connections end, and that RetryFailedMessages later sends the mail. The
 * last test round-trips the settings file and expects an error when the file cannot be written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using P3SS.MailEngine;
using Xunit;

namespace P3SS.Tests
{
    public class OlderClassesTests
    {
        [Fact]
        public void Pop3Client_GetAllMail_CollectsUnseenMessagesByUid()
        {
            using (ScriptedPeer peer = ScriptedPeer.Pop3("secret", Pop3EngineTests.Message1, Pop3EngineTests.Message2))
            {
                Pop3Client client = new Pop3Client() { Server = "127.0.0.1", Port = peer.Port, Username = "alice", Password = "secret" };
                // uid-1 counts as already collected, so only the second message is expected, and
                // its UID is appended after the first.
                client.CurrentUids.Add("uid-1");

                List<string> mail = client.GetAllMail();

                // StartsWith, because collected text can carry more after the message, such as the
                // POP3 terminator.
                Assert.StartsWith(Pop3EngineTests.Message2, Assert.Single(mail));
                Assert.Equal(new[] { "uid-1", "uid-2" }, client.CurrentUids);
            }
        }

        [Fact]
        public void Pop3Client_WhenStartTlsIsRefused_SendsNoPassword()
        {
            using (ScriptedPeer peer = ScriptedPeer.Pop3("secret", Pop3EngineTests.Message1))
            {
                // Explicit encryption makes the client send STLS first; after the refusal exactly
                // STLS and QUIT are expected, so no USER or PASS line may appear.
                Pop3Client client = new Pop3Client() { Server = "127.0.0.1", Port = peer.Port, Username = "alice", Password = "secret", Encryption = EncryptionType.Explicit };

                Assert.Empty(client.GetAllMail());
                Assert.Equal(new[] { "STLS", "QUIT" }, peer.Lines);
            }
        }

        [Fact]
        public void Pop3Client_WhenARetrievalReadTimesOut_StillQuits()
        {
            // The null entry stands for the retrieval the test name describes, one whose read
            // times out.
            using (ScriptedPeer peer = ScriptedPeer.Pop3("secret", new string[] { null }))
            {
                Pop3Client client = new Pop3Client() { Server = "127.0.0.1", Port = peer.Port, Username = "alice", Password = "secret" };

                Assert.Empty(client.GetAllMail());
                // Skip(3) passes over the first three lines the client sent; QUIT must still
                // follow the failed RETR 1.
                Assert.Equal(new[] { "RETR 1", "QUIT" }, peer.Lines.Skip(3));
            }
        }

        [Fact]
        public void SmtpEngine_WhenTheGreetingIsAnError_QueuesTheMailAndClosesTheConnection()
        {
            // The peer greets with a 554 error and returns null for every later line.
            using (ScriptedPeer peer = new ScriptedPeer("554 No service\r\n", line => null))
            {
                SmtpEngine engine = new SmtpEngine() { Server = "127.0.0.1", Port = peer.Port, EmailAddress = "me@home.net" };

                engine.SubmitAllMail(new List<string> { Pop3EngineTests.Message1 });

                // The message is kept for a later retry, and WaitFor allows 5000 for the peer to
                // count the ended connection.
                Assert.Single(engine.FailedMessages);
                Assert.True(peer.WaitFor(lines => peer.EndedConnections == 1, 5000));
            }
        }

        [Fact]
        public void SmtpEngine_WhenAReplyTimesOut_QueuesOnlyTheMailNotSent_AndClosesTheConnection()
        {
            using (ScriptedPeer peer = ScriptedPeer.Smtp(rcpt => true))
            {
                // The second message's MAIL FROM gets no answer
                int mailCommands = 0;
                // The && stops the counter from counting anything but MAIL lines, so only the
                // second MAIL line gets true.
                peer.Unanswered = line => line.StartsWith("MAIL") && ++mailCommands == 2;
                SmtpEngine engine = new SmtpEngine() { Server = "127.0.0.1", Port = peer.Port, EmailAddress = "me@home.net" };

                engine.SubmitAllMail(new List<string> { Pop3EngineTests.Message1, Pop3EngineTests.Message2 });

                // The first message went through, so only the second is queued, and the peer is
                // expected to see two connections end.
                Assert.Equal(new[] { Pop3EngineTests.Message2 }, engine.FailedMessages);
                Assert.True(peer.WaitFor(lines => peer.EndedConnections == 2, 5000));
            }
        }

        [Fact]
        public void SmtpEngine_KeepsRefusedMail_AndRetryFailedMessagesSendsIt()
        {
            // The RCPT callback reads accepting each time it is called, so setting it later turns
            // refusals into acceptances on the same peer.
            bool accepting = false;
            using (ScriptedPeer peer = ScriptedPeer.Smtp(rcpt => accepting))
            {
                SmtpEngine engine = new SmtpEngine() { Server = "127.0.0.1", Port = peer.Port, EmailAddress = "me@home.net" };

                // The message as Pop3Client collects it, with the POP3 terminator, and one whose text ends with a period
                engine.SubmitAllMail(new List<string> { Pop3EngineTests.Message1 + "\r\n.\r\n", Pop3EngineTests.Message2 });
                // Both messages are refused and kept.
                Assert.Equal(2, engine.FailedMessages.Count);

                accepting = true;
                engine.RetryFailedMessages();
                Assert.Empty(engine.FailedMessages);
                // RCPT TO is expected to use the engine's EmailAddress.
                Assert.Contains("RCPT TO:<me@home.net>", peer.Lines);
                Assert.Contains("MAIL FROM:<sender@example.org>", peer.Lines);
                // Both body lines ending in a period arrive as text lines, so such a period is not
                // taken as the end of data.
                Assert.Contains("Hello.", peer.Lines);
                Assert.Contains("Again.", peer.Lines);
                // One end of data a message
                Assert.Equal(2, peer.Lines.Count(l => l == "."));
            }
        }

        [Fact]
        public void MailCheckSettings_SaveSettings_ThenLoadSettings_GivesTheSameValues()
        {
            using (new SettingsFilesKept())
            {
                // Fully qualified, since this is the settings class of P3SS.Settings used in these
                // tests.
                P3SS.Settings.Settings settings = new P3SS.Settings.Settings() { MinutesBetweenChecks = 12, ShowDebugMessages = true };
                settings.Accounts.Add(new P3SS.Settings.Account());
                settings.Accounts[0].Pop3Account.Server = "pop.example.com";

                P3SS.Settings.Settings.SaveSettings(settings);
                P3SS.Settings.Settings loaded = P3SS.Settings.Settings.LoadSettings();

                Assert.Equal(12, loaded.MinutesBetweenChecks);
                Assert.True(loaded.ShowDebugMessages);
                // The account lists are compared with Account equality, because the loaded
                // accounts are new objects.
                Assert.Equal(settings.Accounts, loaded.Accounts);

                // A settings file that cannot be written is reported
                File.Delete(SettingsFilesKept.SettingsFile);
                // A directory at the settings file's path makes the write fail; finally removes it
                // so the path is free again when the scope ends.
                Directory.CreateDirectory(SettingsFilesKept.SettingsFile);
                try
                {
                    Assert.ThrowsAny<Exception>(() => P3SS.Settings.Settings.SaveSettings(settings));
                }
                finally
                {
                    Directory.Delete(SettingsFilesKept.SettingsFile);
                }
            }
        }
    }
}

/*
 * Drives Pop3Engine against a ScriptedPeer POP3 server on loopback and checks two things: the mail
 * it returns, and the exact command lines the peer recorded, so both the results and the order of
 * the conversation are tested. The peer numbers its messages in the order given and names them
 * "uid-1", "uid-2" and so on. Message1, Message2 and Engine are internal because
 * ServiceSettingsTests reuses them. The last test goes below the engine to InnerProtocol to check
 * how a read ends when the connection closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using P3SS.Engine;
using P3SS.Networking;
using Xunit;

namespace P3SS.Tests
{
    public class Pop3EngineTests
    {
        internal const string Message1 = "From: \"Sender\" <sender@example.org>\r\nTo: alice@corp.com\r\nSubject: first\r\n\r\nHello.";
        // With UTF-8 text, one of whose characters the first 1024 bytes of its RETR reply cut in two
        internal static readonly string Message2 = "From: sender@example.org\r\nTo: bob@other.net\r\nSubject: second\r\n\r\n"
                                                 + "Gr\u00fc\u00dfe " + new string('\u20ac', 300) + "\r\n" + new string('\u20ac', 300) + "\r\nAgain.";

        /// <summary>
        /// Points the engine at the peer's loopback port, so every command it sends ends up in
        /// peer.Lines.
        /// </summary>
        internal static Pop3Engine Engine(ScriptedPeer peer, string username, string password)
        {
            return new Pop3Engine() { Server = "127.0.0.1", Port = peer.Port, Username = username, Password = password };
        }

        [Fact]
        public void GetAllMail_LeavingMailOnServer_FetchesOnlyUnseenUids()
        {
            // "uid-1" is already collected, so of the two UIDs in the UIDL reply only "uid-2" is
            // unseen, and only message 2 is retrieved.
            using (ScriptedPeer peer = ScriptedPeer.Pop3("secret", Message1, Message2))
            {
                // Each line of a reply, the CAPA list's among them, comes in a write of its own
                peer.LineByLine = true;
                Pop3Engine engine = Engine(peer, "alice", "secret");
                engine.LeaveMailOnServer = true;
                engine.CollectedUniqueIDs.Add("uid-1");

                List<string> mail = engine.GetAllMail();

                Assert.Single(mail);
                // StartsWith, because the returned text may still carry what the peer sends after
                // the message, "\r\n.\r\n".
                Assert.StartsWith(Message2, mail[0]);
                Assert.Equal(new[] { "uid-1", "uid-2" }, engine.CollectedUniqueIDs);
                // With mail left on the server there is no STAT and no DELE; the new UID is
                // appended after the preloaded one.
                Assert.Equal(new[] { "USER alice", "PASS secret", "CAPA", "UIDL", "RETR 2", "QUIT" }, peer.Lines);
            }
        }

        [Fact]
        public void GetAllMail_WithoutLeavingMail_RetrievesAndDeletesEachMessage()
        {
            using (ScriptedPeer peer = ScriptedPeer.Pop3("secret", Message1, Message2))
            {
                List<string> mail = Engine(peer, "alice", "secret").GetAllMail();

                Assert.Equal(2, mail.Count);
                // The returned mail keeps the server's numbering order, so Message1 comes first.
                Assert.StartsWith(Message1, mail[0]);
                // The first three recorded lines are skipped, so only the order from STAT on is
                // checked: each RETR is followed at once by the DELE of the same number.
                Assert.Equal(new[] { "STAT", "RETR 1", "DELE 1", "RETR 2", "DELE 2", "QUIT" }, peer.Lines.Skip(3));
            }
        }

        [Fact]
        public void GetAllMail_WithAPOP_SendsDigestOfTimestampAndPassword()
        {
            // MD5 of "<1896.697170952@dbc.mit.edu>tanstaaf", the greeting's timestamp and the password
            using (ScriptedPeer peer = ScriptedPeer.Pop3("tanstaaf", Message1))
            {
                Pop3Engine engine = Engine(peer, "mrose", "tanstaaf");
                // The peer accepts any APOP line, so the digest assertion below is the only check
                // that it is right.
                engine.UseAPOP = true;

                Assert.Single(engine.GetAllMail());
                Assert.Equal("APOP mrose b8282ceea143d14e379abefc8fb0eb8a", peer.Lines[0]);
                Assert.DoesNotContain(peer.Lines, l => l.StartsWith("PASS"));
            }
        }

        [Fact]
        public void GetAllMail_WithRefusedPassword_ReportsErrorAndReturnsNoMail()
        {
            using (ScriptedPeer peer = ScriptedPeer.Pop3("secret", Message1))
            {
                // The peer answers PASS with -ERR, since "wrong" differs from its password
                // "secret".
                Pop3Engine engine = Engine(peer, "alice", "wrong");
                List<EngineMessageEventArgs> messages = new List<EngineMessageEventArgs>();
                engine.MessageOccurred += (sender, e) => messages.Add(e);

                Assert.Empty(engine.GetAllMail());
                Assert.Contains(messages, m => m.TypeOfMessage == MessageType.Error && m.Message == "Auth error after giving password");
                Assert.DoesNotContain(peer.Lines, l => l.StartsWith("RETR"));
                // Even after a failed login the engine still ends the session with QUIT.
                Assert.Equal("QUIT", peer.Lines.Last());
            }
        }

        [Fact]
        public void InnerProtocol_ReadUntilEnd_EndsWhenThePeerCloses()
        {
            // The answer function returns null for every line, so the peer sends only its greeting
            // and never replies.
            ScriptedPeer peer = new ScriptedPeer("+OK ready\r\n", line => null);
            InnerProtocol inner = new InnerProtocol("127.0.0.1", peer.Port, false);
            Assert.Equal("+OK ready\r\n", inner.ReadLine());
            // Disposing the peer closes its side of the connection while the client still has it
            // open.
            peer.Dispose();

            // The read runs as a Task with a 10-second limit, so a read that never ends fails the
            // test instead of hanging it.
            Task<string> rest = Task.Run(() => inner.ReadUntilEnd());
            Assert.True(rest.Wait(10000));
            Assert.Equal("", rest.Result);
        }
    }
}

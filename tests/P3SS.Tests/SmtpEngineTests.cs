/*
 * Runs SmtpEngine against a ScriptedPeer SMTP server on loopback and asserts on the command and
 * data lines it recorded. One theory checks, for each EmailToFilter, which addresses get a RCPT
 * and that MAIL FROM takes the From header's address. Other tests cover a multi-line EHLO reply
 * sent in pieces, a fallback to HELO when EHLO is refused, and a refused recipient that comes back
 * as a FailedMailItem and is delivered by ResendFailedMail.
 */
using System.Collections.Generic;
using System.Linq;
using P3SS.Engine;
using Xunit;

namespace P3SS.Tests
{
    public class SmtpEngineTests
    {
        // A message as Pop3Engine collects it, ending with the POP3 terminator, with a quoted header in its body
        private const string Message = "From: \"Sender\" <sender@example.org>\r\nTo: alice@corp.com, dave@other.net\r\nCc: bob@other.net,\r\n"
                                     + " erin@corp.com\r\nBcc: carol@corp.com\r\nSubject: hello\r\n\r\nBody.\r\n> To: frank@corp.com\r\n.\r\n";

        /// <summary>
        /// Both EmailAddress and DomainFilter are set, so whichever filter a test picks has the
        /// value it needs.
        /// </summary>
        private static SmtpEngine Engine(ScriptedPeer peer, EmailToFilter filter)
        {
            return new SmtpEngine() { Server = "127.0.0.1", Port = peer.Port, ToFilter = filter, EmailAddress = "me@home.net", DomainFilter = "corp.com" };
        }

        [Theory]
        [InlineData(EmailToFilter.SpecificAddress, "me@home.net")]
        [InlineData(EmailToFilter.FilterDomain, "alice@corp.com erin@corp.com carol@corp.com")]
        [InlineData(EmailToFilter.AllToHeaders, "alice@corp.com dave@other.net bob@other.net erin@corp.com carol@corp.com")]
        public void SubmitAllMail_SendsToTheFilteredAddressesFromTheSender(EmailToFilter filter, string recipients)
        {
            using (ScriptedPeer peer = ScriptedPeer.Smtp(rcpt => true))
            {
                List<FailedMailItem> failed = Engine(peer, filter).SubmitAllMail(new List<string> { Message });

                Assert.Empty(failed);
                Assert.Equal(recipients.Split(' ').Select(r => "RCPT TO:<" + r + ">"), peer.Lines.Where(l => l.StartsWith("RCPT")));
                // The display name "Sender" is dropped, leaving the bare address in angle
                // brackets.
                Assert.All(peer.Lines.Where(l => l.StartsWith("MAIL")), l => Assert.Equal("MAIL FROM:<sender@example.org>", l));
                // Each recipient gets its own copy of the message: for FilterDomain, three RCPT
                // lines mean "Subject: hello" is recorded three times.
                Assert.Equal(recipients.Split(' ').Length, peer.Lines.Count(l => l == "Subject: hello"));
            }
        }

        [Fact]
        public void SubmitAllMail_ReadsAMultiLineEhloReplySentLineByLine()
        {
            using (ScriptedPeer peer = ScriptedPeer.Smtp(rcpt => true))
            {
                // The three-line EHLO reply arrives as three writes, 50 ms apart.
                peer.LineByLine = true;

                Assert.Empty(Engine(peer, EmailToFilter.SpecificAddress).SubmitAllMail(new List<string> { Message }));
                Assert.Contains("Body.", peer.Lines);
                // QUIT coming last shows the engine got through the split EHLO reply and the rest
                // of the session.
                Assert.Equal("QUIT", peer.Lines.Last());
            }
        }

        [Fact]
        public void SubmitAllMail_FallsBackToHeloWhenEhloIsNotImplemented()
        {
            // EHLO is answered with 502, so the session goes on only if the engine then sends
            // HELO.
            using (ScriptedPeer peer = ScriptedPeer.Smtp(rcpt => true, ehlo: false))
            {
                Assert.Empty(Engine(peer, EmailToFilter.SpecificAddress).SubmitAllMail(new List<string> { Message }));
                Assert.Contains(peer.Lines, l => l.StartsWith("HELO "));
                Assert.Contains("Body.", peer.Lines);
            }
        }

        [Fact]
        public void RefusedRecipient_IsReturnedAsFailedMail_AndResentOnceAccepted()
        {
            // The peer's lambda reads this local on each RCPT, so setting it later changes how the
            // peer answers.
            bool accepting = false;
            using (ScriptedPeer peer = ScriptedPeer.Smtp(rcpt => accepting))
            {
                SmtpEngine engine = Engine(peer, EmailToFilter.SpecificAddress);

                // The 550 to the only RCPT makes this message one failed item, which records the
                // address and "host:port" of the server.
                FailedMailItem item = Assert.Single(engine.SubmitAllMail(new List<string> { Message }));
                Assert.Equal("me@home.net", item.EmailAddress);
                Assert.Equal("127.0.0.1:" + peer.Port, item.SMTPServer);
                // After the refusal no message body is sent.
                Assert.DoesNotContain("Body.", peer.Lines);
                // The first connection must have ended before acceptance is switched on, so that
                // only the resend sees the peer accepting.
                Assert.True(peer.WaitFor(lines => peer.EndedConnections == 1, 5000));

                accepting = true;
                engine.ResendFailedMail(item);
                Assert.Contains("Body.", peer.Lines);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace P3SS.Tests
{
    /// <summary>
    /// A scripted mail server on 127.0.0.1 for the tests: it sends a greeting to each connection, answers
    /// each line it receives with what its test chooses (null: no answer), and records every line.
    /// </summary>
    public sealed class ScriptedPeer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Port reads it after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly List<string> lines = new List<string>();
        private readonly string greeting;
        private readonly Func<string, string> answer;
        /// <summary>
        /// Guarded by the lines lock, as the lines are.
        /// </summary>
        private int endedConnections;

        public ScriptedPeer(string greeting, Func<string, string> answer)
        {
            this.greeting = greeting;
            this.answer = answer;
            listener.Start();
            // Background threads, so a blocked accept or read never keeps the test process alive.
            new Thread(acceptLoop) { IsBackground = true }.Start();
        }

        /// <summary>Sends the lines of a reply one write at a time, as some servers do.</summary>
        public bool LineByLine { get; set; }

        /// <summary>Lines whose answer is held back, so that the client's read times out.</summary>
        public Func<string, bool> Unanswered { get; set; }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Connections that have ended, closed by the client or by Dispose.</summary>
        public int EndedConnections
        {
            get { lock (lines) return endedConnections; }
        }

        public List<string> Lines
        {
            // A copy taken under the lock, so callers can enumerate it while connection threads
            // add lines.
            get { lock (lines) return new List<string>(lines); }
        }

        /// <summary>Waits until the recorded lines satisfy the condition.</summary>
        public bool WaitFor(Func<List<string>, bool> condition, int milliseconds = 20000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            // Each poll gets a fresh copy of the lines. It checks every 50 ms until the deadline.
            while (!condition(Lines))
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            // Stop makes AcceptTcpClient throw, ending acceptLoop. Closing the clients ends each
            // blocked ReadLine.
            listener.Stop();
            lock (clients) clients.ForEach(c => c.Close());
        }

        private void acceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients) clients.Add(client);
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                // One reader per connection, so its buffered bytes carry over between lines.
                // ReadLine drops the CR LF.
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                write(stream, greeting);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Recorded before answering, so a line shows up even when it gets no reply.
                    lock (lines) lines.Add(line);
                    string reply = answer(line);
                    // Unanswered is asked only when there is a reply to hold back.
                    if (reply != null && (Unanswered == null || !Unanswered(line))) write(stream, reply);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                client.Close();
                // Counted in finally, so every ending counts, whether by error, client close or
                // Dispose.
                lock (lines) endedConnections++;
            }
        }

        private void write(NetworkStream stream, string reply)
        {
            // The lookbehind keeps each CR LF on its part, and the empty tail is dropped.
            // "+OK\r\nUIDL\r\n.\r\n" becomes "+OK\r\n", "UIDL\r\n", ".\r\n".
            string[] parts = LineByLine ? Regex.Split(reply, "(?<=\r\n)").Where(p => p != "").ToArray()
                                        : new[] { reply };
            for (int i = 0; i < parts.Length; i++)
            {
                // The pause makes each part arrive in a separate read.
                if (i > 0) Thread.Sleep(50);
                byte[] bytes = Encoding.UTF8.GetBytes(parts[i]);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// A POP3 server holding the messages (UIDs "uid-1", "uid-2", ...), accepting USER/PASS with the
        /// password and any APOP (its test checks the digest), and keeping the messages on DELE; a null
        /// message is never sent, so that the client's read times out. Its UIDL reply's status line holds
        /// the number of messages, as some servers' does.
        /// </summary>
        public static ScriptedPeer Pop3(string password, params string[] messages)
        {
            // The angle-bracket timestamp is what APOP's digest is taken over.
            const string greeting = "+OK POP3 ready <1896.697170952@dbc.mit.edu>\r\n";
            return new ScriptedPeer(greeting, line =>
            {
                string[] words = line.Split(' ');
                switch (words[0])
                {
                    case "USER": return "+OK\r\n";
                    case "PASS": return words[1] == password ? "+OK Logged in.\r\n" : "-ERR [AUTH] Authentication failed.\r\n";
                    case "APOP": return "+OK Logged in.\r\n";
                    case "CAPA": return "+OK\r\nUIDL\r\n.\r\n";
                    case "STAT": return "+OK " + messages.Length + " " + messages.Sum(m => m.Length) + "\r\n";
                    case "UIDL":
                        // With two messages: "+OK 2 messages", "1 uid-1", "2 uid-2", ".".
                        return "+OK " + messages.Length + " messages\r\n" + string.Concat(messages.Select((m, i) => (i + 1) + " uid-" + (i + 1) + "\r\n")) + ".\r\n";
                    case "RETR":
                        // RETR numbers start at 1: "RETR 2" takes messages[1].
                        string message = messages[int.Parse(words[1]) - 1];
                        return message == null ? null : "+OK message follows\r\n" + message + "\r\n.\r\n";
                    case "DELE": return "+OK Marked to be deleted.\r\n";
                    case "QUIT": return "+OK Logging out.\r\n";
                    default: return "-ERR Unknown command.\r\n";
                }
            });
        }

        /// <summary>
        /// An SMTP server with a multi-line EHLO reply (or 502 to EHLO when ehlo is false); a recipient
        /// for which accept returns false is refused.
        /// </summary>
        public static ScriptedPeer Smtp(Func<string, bool> accept, bool ehlo = true)
        {
            // A single flag for the whole peer, shared by all its connections.
            bool inData = false;
            return new ScriptedPeer("220 localhost ESMTP\r\n", line =>
            {
                if (inData)
                {
                    // Every line inside DATA goes unanswered until the lone "." gets 250.
                    inData = line != ".";
                    return inData ? null : "250 OK\r\n";
                }
                // Splitting on the colon too turns "MAIL FROM:<...>" into "MAIL" and "RCPT
                // TO:<...>" into "RCPT".
                string command = line.Split(' ', ':')[0];
                switch (command)
                {
                    case "EHLO": return ehlo ? "250-localhost\r\n250-8BITMIME\r\n250 HELP\r\n" : "502 Command not implemented\r\n";
                    case "HELO": return "250 localhost\r\n";
                    case "MAIL": return "250 OK\r\n";
                    case "RCPT": return accept(line) ? "250 OK\r\n" : "550 Mailbox unavailable\r\n";
                    case "DATA": inData = true; return "354 End data with <CR><LF>.<CR><LF>\r\n";
                    case "QUIT": return "221 Bye\r\n";
                    default: return "500 Command not recognized\r\n";
                }
            });
        }
    }
}

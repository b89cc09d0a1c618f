/*
 * Submits a single mail item over SMTP, opening a fresh connection for each call. SubmitMail
 * checks its inputs and finds the sender in the From header. It then runs connect (greeting, EHLO
 * or HELO fallback, optional STARTTLS), innerSubmitMail (MAIL FROM, RCPT TO, DATA) and disconnect,
 * in that order. A failure before disconnect closes any open connection and discards innerProtocol
 * before rethrowing.
 */
using System;
using System.Text.RegularExpressions;
using P3SS.Networking;

namespace P3SS.Networking
{
	public class SmtpProtocol : AbstractProtocol
	{
		/*Constructors*/
		public SmtpProtocol() : base()
		{
			server = "localhost";
			port = 25;
			encryption = EncryptionType.None;
			serverCapabilities = "";
		}
		
		public SmtpProtocol(SmtpProtocol inSmtpProtocol)
		{
			server = inSmtpProtocol.Server;
			port = inSmtpProtocol.Port;
			encryption = inSmtpProtocol.Encryption;
			serverCapabilities = inSmtpProtocol.ServerCapabilities;
		}
		
		/*Functions*/
		private void connect()
		{
			// This is actually meant to be the client computer, not the smtp server
			String hostname = System.Net.Dns.GetHostName();
			
			String returnData="";
			
			if(String.IsNullOrEmpty(server)) throw new ArgumentException("Server can not be blank", "server");
			if(port < 1 || port > 65535) throw new ArgumentOutOfRangeException("port", "Port number is invalid");
			
			innerProtocol = new InnerProtocol(server, port, (encryption == EncryptionType.Implicit));
			returnData = innerProtocol.ReadLine();
			if(returnData.StartsWith("220"))
			{
				returnData = writeMultiLineCommand("EHLO " + hostname);
				if(returnData.StartsWith("250"))
				{
					serverCapabilities = returnData;
					
					if(encryption == EncryptionType.Explicit)
					{
						returnData = innerProtocol.WriteCommand("STARTTLS");
						if(returnData.StartsWith("220"))
						{
							innerProtocol.UseSSL();
							
							// After STARTTLS the EHLO is repeated over TLS, and its reply replaces
							// the plain-text capabilities.
							returnData = writeMultiLineCommand("EHLO " + hostname);
							if(returnData.StartsWith("250"))
							{
								serverCapabilities = returnData;
							}
							else
							{
								throw new ProtocolErrorException("Server responded to post-STARTTLS EHLO incorrectly", returnData);
							}
						}
						else
						{
							throw new ProtocolErrorException("Server responded to STARTTLS incorrectly", returnData);
						}
					}
				}
				else if(returnData.StartsWith("502"))	// Not Implemented, Not ESMTP Server
				{
					// A 502 to EHLO marks a server without ESMTP. HELO still works there, but
					// STARTTLS cannot be offered, so Explicit mode fails here.
					returnData = innerProtocol.WriteCommand("HELO " + hostname);
					if(returnData.StartsWith("250"))
					{
						if(encryption == EncryptionType.Explicit)
						{
							throw new ProtocolErrorException("Can not start Explicit encryption, server does not support ESMTP");
						}
						serverCapabilities = "Can't find capabilities, server doesn't support ESMTP";
					}
					else
					{
						throw new ProtocolErrorException("Server responded incorrectly to HELO", returnData);
					}
				}
				else
				{
					throw new ProtocolErrorException("Server responded incorrectly to EHLO", returnData);
				}
			}
			else
			{
				throw new ProtocolErrorException("Server responded incorrectly to connection", returnData);
			}
		}
		
		private void disconnect()
		{
			// The reply to QUIT is read before closing, and the connection is closed whatever code
			// comes back.
			String returnData = innerProtocol.WriteCommand("QUIT");
			//Close connection
			innerProtocol.Close();
			
			if(!returnData.StartsWith("221"))
			{
				throw new ProtocolErrorException("Server responded to QUIT incorrectly. Connect closed anyway.", returnData);
			}
			
			innerProtocol = null;
		}
		
		//Sends a command and reads its reply up to the last line, the one whose code is followed by a space
		private String writeMultiLineCommand(String command)
		{
			String returnData = innerProtocol.WriteCommand(command);
			String newData = returnData;
			// Stops at the line whose code is followed by a space or by nothing. "250-host\r\n250
			// HELP\r\n" matches on its last line, while "250-host\r\n" alone does not. An empty
			// read also ends the loop.
			while(newData.Length > 0 && !Regex.IsMatch(returnData, "(^|\n)[0-9]{3}( [^\r\n]*)?\r\n$"))
			{
				newData = innerProtocol.ReadLine();
				returnData += newData;
			}
			return returnData;
		}
		
		private void innerSubmitMail(String to, String from , String mail)
		{
			String returnData = innerProtocol.WriteCommand("MAIL FROM:<" + from + ">");
			if(returnData.StartsWith("250"))
			{
				returnData = innerProtocol.WriteCommand("RCPT TO:<" + to + ">");
				// 251 means the server accepts a recipient that it will forward.
				if(returnData.StartsWith("250") || returnData.StartsWith("251"))
				{
					returnData = innerProtocol.WriteCommand("DATA");
					if(returnData.StartsWith("354"))
					{
						// WriteLine adds CRLF, so the body goes out followed by "\r\n.\r\n", the
						// end-of-data marker. The single reply read is the server's verdict on the
						// message.
						returnData = innerProtocol.WriteCommand(mail + "\r\n.");
						if(!returnData.StartsWith("250"))
						{
							throw new ProtocolErrorException("Server responded incorrectly to data being sent", returnData);
						}
					}
					else
					{
						throw new ProtocolErrorException("Server responded incorrectly to DATA", returnData);
					}
				}
				else
				{
					throw new ProtocolErrorException("Server responded incorrectly to RCPT TO", returnData);
				}
			}
			else
			{
				throw new ProtocolErrorException("Server responded incorrectly to MAIL FROM", returnData);
			}
		}
		
		public void SubmitMail(String toEmailAddress, String mailToSubmit)
		{
			Regex getFromAddressRegex = new Regex("From:[^:]*?(\"[^\"]*\")?[^:]*?([a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\\.[a-zA-Z]*)");
			
			if(String.IsNullOrEmpty(mailToSubmit)) throw new ArgumentException("There must be a mail item to submit", "mailToSubmit");
			if(String.IsNullOrEmpty(toEmailAddress)) throw new ArgumentException("Mail item must have a to address", "toEmailAddress");
			// A CR, LF or angle bracket would end or split the "RCPT TO:<...>" line, so such
			// addresses are refused.
			if(toEmailAddress.IndexOfAny(new char[] { '\r', '\n', '<', '>' }) > -1) throw new ArgumentException("Email address contains invalid character");
			
			// Undoes the terminator that GetMailItem leaves. "Body\r\n.\r\n" trims to "Body\r\n."
			// and loses its last three characters, leaving "Body"; innerSubmitMail then adds the
			// terminator again.
			if(mailToSubmit.Trim().EndsWith("\r\n."))
			{
				String trimmedMail = mailToSubmit.Trim();
				mailToSubmit = trimmedMail.Substring(0, trimmedMail.Length - 3);
			}
			
			Match fromAddressMatch = getFromAddressRegex.Match(mailToSubmit);
			
			if(fromAddressMatch.Success)
			{
				try
				{
					// connect sits inside the try, so a failed greeting or EHLO also closes the
					// socket.
					connect();
					innerSubmitMail(toEmailAddress, fromAddressMatch.Groups[2].Value, mailToSubmit);
				}
				catch
				{
					//Close the connection that a refusal or an error left open
					if(innerProtocol != null) innerProtocol.Close();
					innerProtocol = null;
					throw;
				}
				// Runs outside the try, so its own errors do not trigger the cleanup above.
				disconnect();
			}
			else
			{
				throw new ArgumentException("Mail item has no from header", "mailToSubmit");
			}
		}
	}
}

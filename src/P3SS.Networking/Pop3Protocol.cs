/*
 * Drives a POP3 session over an InnerProtocol. Connect must run first: it opens the socket,
 * optionally upgrades to TLS, and logs in with USER/PASS or APOP. The listing, fetch and delete
 * calls each send one command and check its reply for "+OK", throwing ProtocolErrorException with
 * the server's text otherwise. Disconnect sends QUIT and closes the socket either way.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using P3SS.Security;

namespace P3SS.Networking
{
	public class Pop3Protocol : AbstractProtocol
	{
		/*Member Variables*/
		private Boolean useAPOP = false;
		private Boolean checkServerCapabilities = false;
		
		/*Constructors*/
		public Pop3Protocol() : base()
		{
			server = "localhost";
			port = 110;
			username = "";
			password = "";
			useAPOP = false;
			encryption = EncryptionType.None;
			serverCapabilities = "";
		}
		
		public Pop3Protocol(Pop3Protocol inPop3Protocol) : base()
		{
			server = inPop3Protocol.Server;
			port = inPop3Protocol.Port;
			username = inPop3Protocol.Username;
			password = inPop3Protocol.Password;
			useAPOP = inPop3Protocol.UseAPOP;
			checkServerCapabilities = inPop3Protocol.CheckServerCapabilities;
			encryption = inPop3Protocol.Encryption;
			serverCapabilities = inPop3Protocol.ServerCapabilities;
		}
		
		/*Properties*/
		public Boolean UseAPOP
		{
			get { return useAPOP; }
			set { useAPOP = value; }
		}
		
		public Boolean CheckServerCapabilities
		{
			get { return checkServerCapabilities; }
			set { checkServerCapabilities = value; }
		}
		
		/*Functions*/
		public void Connect()
		{
			String returnData="";
			
			if(String.IsNullOrEmpty(server)) throw new ArgumentException("Server can not be blank", "server");
			if(port < 1 || port > 65535) throw new ArgumentOutOfRangeException("port", "Port number is invalid");
			if(String.IsNullOrEmpty(username)) throw new ArgumentException("Username can not be blank", "username");
			
			
			// Implicit TLS starts inside the InnerProtocol constructor; Explicit waits until after
			// the greeting below.
			innerProtocol = new InnerProtocol(server, port, (encryption == EncryptionType.Implicit));
			
			// The greeting is read first because APOP needs the timestamp it carries.
			returnData = innerProtocol.ReadLine();
			if(returnData.StartsWith("+OK"))
			{
				if(encryption == EncryptionType.Explicit)
				{
					String tlsResponse = innerProtocol.WriteCommand("STLS");
					if(tlsResponse.StartsWith("+OK"))
					{
						innerProtocol.UseSSL();
					}
					else
					{
						throw new ProtocolErrorException("Server rejected TLS request", tlsResponse);
					}
				}
				
				//Use APOP or Basic Will Be Different
				if(useAPOP)		//Some Weak Security Measures
				{
					if(returnData.Contains("<") && returnData.Contains(">"))
					{
						// Takes the text from the first '<' through the first '>', brackets
						// included. For example, the greeting "+OK ready <12.34@host>" gives
						// "<12.34@host>". The MD5 of that string plus the password is sent in
						// place of PASS.
						String timestamp = returnData.Substring(returnData.IndexOf("<"), returnData.IndexOf(">") - returnData.IndexOf("<") + 1);
						String hash = MD5Handler.getMd5Hash(timestamp + password);
						returnData = innerProtocol.WriteCommand("APOP " + username + " " + hash);
						if(!returnData.StartsWith("+OK"))
						{
							throw new ProtocolErrorException("APOP failed", returnData);
						}
					}
					else
					{
						throw new ProtocolErrorException("Server sent no timestamp. Are you sure it supports APOP", returnData);
					}
				}
				else
				{
					// Capabilities are fetched only on this path; after APOP, serverCapabilities
					// keeps its earlier value.
					returnData = innerProtocol.WriteCommand("USER " + username);
					if(returnData.StartsWith("+OK"))
					{
						returnData = innerProtocol.WriteCommand("PASS " + password);
						if(returnData.StartsWith("+OK"))
						{
							returnData = innerProtocol.WriteCommand("CAPA");
							if(returnData.StartsWith("+OK"))
							{
								//The list ends with a line holding only a dot, and may come in more than one read
								String newData = returnData;
								// Stops early if a read returns nothing, keeping the partial list.
								while(newData.Length > 0 && !returnData.EndsWith("\r\n.\r\n"))
								{
									newData = innerProtocol.ReadLine();
									returnData += newData;
								}
								serverCapabilities = returnData;
							}							
							else
							{
								serverCapabilities = "Server responded incorrectly:\r\n" + returnData;
							}
						}
						else
						{
							// Matches this exact, case-sensitive phrase; any other PASS refusal
							// falls through to the generic error.
							if(returnData.Contains("invalid password"))
							{
								throw new ProtocolErrorException("Bad password", returnData);
							}
							throw new ProtocolErrorException("Auth error after giving password", returnData);
						}
					}
					else
					{
						throw new ProtocolErrorException("USER not accepted", returnData);
					}
				}
			}
			else
			{
				throw new ProtocolErrorException("Server responded to connection unusually", returnData);
			}
		}
		
		public Dictionary<int, String> GetUids()
		{
			//Splits into a list of parts for each line
			Regex rex = new Regex(@"^([0-9]+) (.+)", RegexOptions.Multiline);

			
			Dictionary<int, String> retVal = new Dictionary<int, String>();
			// The "\r\n." condition makes ReadUntil wait for the line holding only a dot.
			String returnData = innerProtocol.WriteCommand("UIDL", "\r\n.");
			
			if(returnData.StartsWith("+OK"))
			{
				// Matching is per line. "1 abc\r\n" gives key 1 and value "abc\r", which Trim
				// cleans. The "+OK" line and the closing "." line do not start with a digit, so
				// they are skipped.
				MatchCollection matches = rex.Matches(returnData);
				foreach(Match m in matches)
				{
					// A repeated message number makes Dictionary.Add throw ArgumentException.
					retVal.Add(Int32.Parse(m.Groups[1].Value), m.Groups[2].Value.Trim());
				}
			}
			else
			{
				throw new ProtocolErrorException("Failed to get unique ids", returnData);
			}
			return retVal;
		}
		
		public int GetNumberMailWaiting()
		{
			// From "+OK 3 1200" the first group gives 3 messages; the second group, the mailbox
			// size, is matched but not used.
			Regex rex = new Regex(@"\+OK ([0-9]+) ([0-9]+)");
			int retVal = 0;
			String returnData = innerProtocol.WriteCommand("STAT");
			
			if(returnData.StartsWith("+OK"))
			{
				Match match = rex.Match(returnData);
				if(match.Success)
				{
					retVal = Int32.Parse(match.Groups[1].Value);
				}
				else
				{
					throw new ProtocolErrorException("Failed to extract number of messages", returnData);
				}
			}
			else
			{
				throw new ProtocolErrorException("Failed to get number of messages", returnData);
			}
			
			return retVal;
		}
		
		public String GetMailItem(int mailNumber)
		{
			String returnData = innerProtocol.WriteCommand("RETR " + mailNumber, "\r\n.");
			
			if(returnData.StartsWith("+OK"))
			{
				// The text kept still ends with the "\r\n.\r\n" terminator, which SubmitMail
				// strips before sending.
				returnData = returnData.Substring(returnData.IndexOf("\n")+1);		//Remove "+OK Binmail...", we don't want that
			}
			else
			{
				throw new ProtocolErrorException("Failed to get mail item", returnData);
			}
			
			return returnData;
		}
		
		public void DeleteMailItem(int mailNumber)
		{
			// Under POP3 this only marks the message; removal happens when Disconnect's QUIT ends
			// the session.
			String returnData = innerProtocol.WriteCommand("DELE " + mailNumber);
			
			if(!returnData.StartsWith("+OK"))
			{
				throw new ProtocolErrorException("Failed to delete mail item", returnData);
			}
		}
		
		public void Disconnect()
		{
			String returnData;
			try
			{
				// If QUIT itself throws, the finally still closes the socket and the exception
				// propagates without reaching the reply check.
				returnData = innerProtocol.WriteCommand("QUIT");
			}
			finally
			{
				innerProtocol.Close();			//Close anyway, we may be "incorrect" but it is TCP so doesn't matter(?)
			}
			
			if(!returnData.StartsWith("+OK"))
			{
				throw new ProtocolErrorException("Server refused to QUIT. Disconnected connection anyway", returnData);
			}
		}
		
		public override Boolean ValidateSettings()
		{
			Boolean retVal = true;
				
			// Adds the username requirement, which Connect also enforces, to the base server and
			// port checks.
			retVal &= !String.IsNullOrEmpty(username);
			retVal &= base.ValidateSettings();
			
			return retVal;
		}
		
		//Equals and GetHashCode Override
		public override bool Equals(object obj)
		{
			Boolean retVal = false;
			
			// Accepts subclasses here, but base.Equals then requires the exact same runtime type.
			if(obj is Pop3Protocol)
			{
				Pop3Protocol other = (Pop3Protocol)obj;
				if(this.useAPOP == other.UseAPOP && base.Equals(obj))
				{
					retVal = true;
				}
			}
			
			return retVal;
		}
		
		public override int GetHashCode()
		{
			// Leaving out useAPOP keeps the rule: objects differing only in it are unequal but may
			// share a hash.
			return base.GetHashCode();
		}
	}
}

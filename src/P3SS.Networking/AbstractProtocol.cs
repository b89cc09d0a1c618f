/*
 * Holds the settings both mail clients share (server, port, credentials and encryption mode) and
 * the InnerProtocol connection that a subclass opens with them. Subclasses fill serverCapabilities
 * while connecting, and they build on the validation and equality defined here.
 */
using System;

namespace P3SS.Networking
{
	public abstract class AbstractProtocol
	{
		/*Member Variables*/
		protected String server;
		protected int port;
		protected String username;
		protected String password;
		protected EncryptionType encryption;
		protected String serverCapabilities;
		
		/// <summary>
		/// Null until a subclass's connect step creates it.
		/// </summary>
		protected InnerProtocol innerProtocol;
		
		/*Properties*/
		public String Server
		{
			get { return server; }
			set { server = value; }
		}
		
		public int Port
		{
			get { return port; }
			set { port = value; }
		}
		
		public String Username
		{
			get { return username; }
			set { username = value; }
		}
		
		public String Password
		{
			get { return password; }
			set { password = value; }
		}
		
		public EncryptionType Encryption
		{
			get { return encryption; }
			set { encryption = value; }
		}
		
		public String ServerCapabilities
		{
			get { return serverCapabilities; }
		}
		
		public virtual Boolean ValidateSettings()
		{
			Boolean retVal = true;
			
			retVal &= !string.IsNullOrEmpty(server);
			// Accepts 1 through 65535, the TCP port range.
			retVal &= port > 0 && port < 65536;
			
			return retVal;
		}
		
		//Equals and GetHashCode Override
		public override bool Equals(object obj)
		{
			Boolean retVal = false;
			
			// Requires the exact same runtime type, so a Pop3Protocol never equals an SmtpProtocol
			// with identical settings.
			if(obj != null && obj.GetType() == this.GetType())
			{
				AbstractProtocol that = (AbstractProtocol)obj;
				if(this.server == that.Server && this.port == that.Port && this.username == that.Username && this.password == that.Password && this.encryption == that.Encryption)
				{
					retVal = true;
				}
			}
			
			return retVal;
		}
		
		public override int GetHashCode()
		{
			// Built only from fields that Equals also compares, so equal objects hash alike.
			return (server + ":" + port + ":" + username).GetHashCode();
		}
	}
	
	public enum EncryptionType
	{
		None,
		/// <summary>
		/// Implicit starts TLS as soon as the socket connects; Explicit connects in plain text and
		/// upgrades after STLS or STARTTLS.
		/// </summary>
		Implicit,
		Explicit
	}
}

/*
 * Signals a server reply that the POP3 or SMTP code did not expect, and carries the server's raw
 * text beside the message.
 */
using System;

namespace P3SS.Networking
{
	[Serializable]
	public class ProtocolErrorException : Exception
	{
		/// <summary>
		/// Stays empty unless the constructor taking the server response is used.
		/// </summary>
		private String serverResponse = "";
		
		public ProtocolErrorException() : base() {}
		public ProtocolErrorException(String message) : base(message) {}
		public ProtocolErrorException(String message, Exception inner) : base(message, inner) {}
		public ProtocolErrorException(String message, String inServerResponse) : base(message)
		{
			serverResponse = inServerResponse;
		}
		protected ProtocolErrorException(
		System.Runtime.Serialization.SerializationInfo info, 
		System.Runtime.Serialization.StreamingContext context)
		: base(info, context)
		{
			
		}
		
		public String ServerResponse
		{
			get { return serverResponse; }
		}
		
		public override String ToString()
		{
			String retVal;
			// Joins the message, server response, stack trace and any inner exception into one
			// report, separated by blank lines.
			retVal = Message + "\r\n\r\nServer reponse: \r\n" + serverResponse + "\r\n\r\nStackTrace:\r\n" + StackTrace;
			if(InnerException != null)
			{
				retVal += "\r\n\r\nInner Exception:\r\n" + InnerException.ToString();
			}
			return retVal;
		}
	}
}

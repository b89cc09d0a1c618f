/*
 * Wraps one TCP connection, optionally under TLS, and exchanges CRLF-terminated UTF-8 text over
 * it. Writes go out in chunks of at most the buffer size. Reads gather data until it ends in CRLF,
 * until it ends in a terminator the caller gives, or until reads keep coming back empty. Once
 * UseSSL has run, myStream returns the TLS stream, so every later read and write passes through
 * it. WriteCommand pairs a write with a read and retries reads that time out.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net.Security;
using System.Diagnostics;
using System.Threading;
using System.IO;

namespace P3SS.Networking
{
	public class InnerProtocol
	{
		/*Constants*/
		private const int BUFFER_SIZE = 131072;
		private const int EMPTY_READ_THRESHOLD = 2;
		private const int NETWORK_READ_TIMEOUT = 5000;
		private const int MAX_RECOVERABLE_ERRORS = 5;
		
		/*Member Variables*/
		private TcpClient tcpClient;
		private NetworkStream networkStream;
		private SslStream sslStream;
		private String server;
		private int port;
		
		private Boolean useSSL = false;
		
		/*Constructors*/
		public InnerProtocol(String inServer, int inPort, bool inUseSSL)
		{
			server = inServer;
			port = inPort;
			tcpClient = new TcpClient(inServer,  inPort);
			tcpClient.ReceiveBufferSize = BUFFER_SIZE;
			tcpClient.SendBufferSize = BUFFER_SIZE;
			networkStream = tcpClient.GetStream();
			networkStream.ReadTimeout = NETWORK_READ_TIMEOUT;
			
			if(inUseSSL)
			{
				UseSSL();
			}
		}
		
		/*Properties*/
		public Boolean Connected
		{
			get { return tcpClient.Connected; }
		}
		
		private Stream myStream
		{
			get
			{
				if(useSSL)
				{
					return sslStream;					
				}
				else
				{
					return networkStream;
				}
			}
		}
		
		/*Functions*/
		public void Close()
		{
			// Acts on whichever stream is active. The TLS stream was created without leaving the
			// inner stream open, so disposing it also disposes the network stream beneath.
			myStream.Flush();
			myStream.Close();
			myStream.Dispose();
			tcpClient.Close();
		}
		
		public void WriteLine(String data)
		{
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data + "\r\n");
			// Example: 200000 bytes give iterations 1. The first pass writes 131072 bytes at
			// offset 0 and the second writes 68928 at offset 131072. A length that is an exact
			// multiple of the buffer size ends with a zero-byte write.
			int iterations = bytes.Length / BUFFER_SIZE;
			for(int x = 0; x <= iterations; x++)
			{
				Boolean success = false;
				do
				{
					try
					{
						int bytesToWrite = ((x + 1) * BUFFER_SIZE) > bytes.Length ? bytes.Length - (x * BUFFER_SIZE) : BUFFER_SIZE;
						myStream.Write(bytes, x * BUFFER_SIZE, bytesToWrite);
						success = true;
					}
					catch(System.IO.IOException e)
					{
						// WouldBlock means the socket could not take the data yet, so the same
						// chunk is retried after 100 ms; any other error propagates.
						if(e.InnerException != null && e.InnerException is SocketException && ((SocketException)e.InnerException).SocketErrorCode == SocketError.WouldBlock)
						{
							Thread.Sleep(100);
							success = false;
						}
						else
						{
							throw e;
						}
					}
				}
				while(!success);
			}
		}
		
		public String ReadLine()
		{
			String returnData = "";
			byte[] buffer;
			int count = 0;
			bool incomplete = false;
			int emptyReads = 0;
			Decoder decoder = Encoding.UTF8.GetDecoder();		//UTF-8, as WriteLine sends; keeps a character split between two reads
			char[] characters = new char[BUFFER_SIZE + 1];
			
			// Repeats until the gathered text ends in CRLF and the last read did not hit
			// WouldBlock, or until two reads in a row come back empty. The result can therefore
			// hold several lines, or a partial line if the reads ran dry.
			do
			{
				buffer = new byte[BUFFER_SIZE];
				count = 0;		//In the loop in case it times out and we keep our old data
				incomplete = false;
				
				//Do the main reading
				try
				{
					count = myStream.Read(buffer, 0, BUFFER_SIZE);
					returnData += new String(characters, 0, decoder.GetChars(buffer, 0, count, characters, 0));
					// A zero-byte read means the peer closed the stream; it counts toward the
					// empty-read limit.
					if(count > 0)
					{
						emptyReads = 0;
					}
					else
					{
						emptyReads++;				
					}
				}
				catch (System.IO.IOException e)
				{
					if(e.InnerException != null && e.InnerException is SocketException && ((SocketException)e.InnerException).SocketErrorCode == SocketError.WouldBlock)
					{
						tcpClient.Client.Blocking = true;
						incomplete = true;
						emptyReads++;
					}
					else
					{
						throw e;
					}
				}
			}while((incomplete || !returnData.EndsWith("\r\n")) && emptyReads < EMPTY_READ_THRESHOLD);
			
			return returnData;
		}
		
		/// <summary>
		/// Joins ReadLine results until the text ends with condition followed by CRLF. With "\r\n."
		/// that is the lone-dot line closing a POP3 multi-line reply. Two consecutive empty results
		/// also stop it, returning whatever arrived.
		/// </summary>
		public String ReadUntil(String condition)
		{
			String returnData = "";
			int emptyReads = 0;
			
			do
			{
				String newLine = ReadLine();
				returnData += newLine;
				if(newLine.Length > 0)
				{
					emptyReads = 0;
				}
				else
				{
					emptyReads++;
				}
			}while(emptyReads < EMPTY_READ_THRESHOLD && !returnData.EndsWith(condition + "\r\n"));
			
			return returnData;
		}
		
		public String ReadUntilEnd()
		{
			String returnData = "";
			int emptyReads = 0;
			
			do
			{
				String newLine = innerReadUntilEmpty();
				returnData += newLine;
				// The empty count is never reset, so a second empty chunk ends the loop whether or
				// not it follows the first.
				if(newLine == "")
				{
					emptyReads++;
				}
			}while(emptyReads < EMPTY_READ_THRESHOLD);
			
			return returnData;
		}
		
		/// <summary>
		/// Sends one line and returns the first ReadLine result, which may be only part of a
		/// multi-line reply. A timed-out read is retried up to five times before the IOException is
		/// rethrown.
		/// </summary>
		public String WriteCommand(String command)
		{
			int errors = 0;
			Boolean success = false;
			String returnData="";
			
			WriteLine(command);
			while(!success)
			{
				try
				{
					returnData = ReadLine();
					success = true;
				}
				catch(System.IO.IOException e)
				{
					if(errors < MAX_RECOVERABLE_ERRORS && e.InnerException != null && e.InnerException is SocketException && ((SocketException)e.InnerException).SocketErrorCode == SocketError.TimedOut)
					{
						tcpClient.Client.Blocking = true;
						Debug.WriteLine("Error #" + errors);
						errors++;
					}
					else
					{
						throw e;
					}
				}				
			}
			return returnData;
		}
		
		/// <summary>
		/// Follows the same retry rule, but reads the reply with ReadUntil so it runs to the given
		/// terminator.
		/// </summary>
		public String WriteCommand(String command, String condition)
		{
			int errors = 0;
			Boolean success = false;
			String returnData="";
			
			WriteLine(command);
			while(!success)
			{
				try
				{
					returnData = ReadUntil(condition);
					success = true;
				}
				catch(System.IO.IOException e)
				{
					if(errors < MAX_RECOVERABLE_ERRORS && e.InnerException != null && e.InnerException is SocketException && ((SocketException)e.InnerException).SocketErrorCode == SocketError.TimedOut)
					{
						tcpClient.Client.Blocking = true;
						Debug.WriteLine("Error #" + errors);
						errors++;
					}
					else
					{
						throw e;
					}
				}
			}
			return returnData;
		}
		
		public void UseSSL()
		{
			if(!useSSL)
			{
				// Set before the handshake so that myStream switches to the TLS stream. If
				// authentication fails, the TCP client is closed and the exception is rethrown.
				useSSL = true;
			
				sslStream = new SslStream(networkStream, false);
				try
				{
					sslStream.AuthenticateAsClient(server);
				}
				catch
				{
					tcpClient.Close();
					throw;
				}
			}
		}
		
		
		/*Private Functions*/
		private String innerReadUntilEmpty()
		{
			String returnData = "";
			byte[] buffer;
			int count;
			Boolean hitException = false;
			Decoder decoder = Encoding.UTF8.GetDecoder();
			char[] characters = new char[BUFFER_SIZE + 1];
			
			do
			{
				count = 0;		//In the loop in case it times out and we keep our old data
				buffer = new byte[BUFFER_SIZE];
				//Do the main reading
				try
				{
					count = myStream.Read(buffer, 0, BUFFER_SIZE);
					returnData += new String(characters, 0, decoder.GetChars(buffer, 0, count, characters, 0));
					if(count == 0) break;		//The peer closed the connection
				}
				catch (SocketException e)
				{
					if(e.SocketErrorCode != SocketError.WouldBlock)
					{
						hitException = true;
					}
				}
				catch
				{
					hitException = true;
				}
			}while(!hitException);
			
			return returnData;
		}
	}
}

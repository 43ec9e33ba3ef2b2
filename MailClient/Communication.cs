using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

namespace MailClient
{
	/// <summary> Provide an interface for mail communications. </summary>
	public abstract class Communication
	{
		/// <summary> Property to return the timeout for the network stream. </summary> 
		public int NetworkStreamTimeout
		{
			// The value is in milliseconds; Connect applies it as both the receive and send
			// timeout of the socket.
			get{return networkStreamTimeout;}
		}
		
		/// <summary> Property to returns whether the Tcp Client is connected to the mail server. </summary>
		public bool IsConnected
		{
			// The field is replaced by the callback's client and set to null by Disconnect, so
			// both checks are needed.
			get{return tcpClient != null && tcpClient.Connected;}
		}
		
		/// <summary> Callback method to be invoked when the connect operation is complete. </summary>
		public void ConnectCallBack(IAsyncResult ar)
		{
			// This runs on a thread-pool thread, so exceptions are reported to the listener rather
			// than thrown to the caller.
			try
			{
				// Retrieve the socket from the async object
				TcpClient client = (TcpClient)ar.AsyncState;
				// The field is replaced only here, by a connected client, so a refused connect, or
				// one closed after a timeout (its socket is gone), leaves the previous client in
				// place.
				if(client.Client != null && client.Connected)
				{
					// Complete the connection.
					client.EndConnect(ar);
					tcpClient = client;
				}
			}
			catch(Exception e)
			{
				messageListener.Message(e.Message);
			}
			// Signalled after EndConnect, so a waiting ConnectWithTimeout sees a completed
			// connection, and also when the connect failed, so a refused one ends the wait at once.
			allDone.Set();
		}
		
		/// <summary> Implements telnet connect with a timeout.</summary>
		public bool ConnectWithTimeout(string server, int timeout)
		{
			// The socket is IPv4-only, so only the IPv4 addresses are tried, the first of them.
			IPAddress[] addressList = Array.FindAll(Dns.GetHostAddresses(server), a => a.AddressFamily == AddressFamily.InterNetwork);
			if(addressList.Length>0)
			{
				// Create the TCP/IP socket.
				TcpClient client = new TcpClient(AddressFamily.InterNetwork);
				// Reset must precede BeginConnect, or a signal left over from an earlier connect
				// would end the wait at once.
				allDone.Reset();
				
				// Wait for the callback signal or the timeout
				client.BeginConnect(addressList[0], port, new AsyncCallback(ConnectCallBack), client);
				// WaitOne returns false on timeout; the client of a connect that timed out or failed
				// is closed, so a pending connect cannot complete later.
				bool isConnected = allDone.WaitOne(timeout, false) && client.Connected;
				if(!isConnected)
					client.Close();
				return isConnected;
			}
			return false;
		}
		
		/// <summary> Connects to a mail server with the default network stream timeout. </summary>
		public bool Connect(string server)
		{
			// The default is 120000 ms, as set on the networkStreamTimeout field.
			return Connect(server, networkStreamTimeout);
		}
		
		/// <summary> Connects to a mail server with a specified timeout. </summary>
		public bool Connect(string server, int timeout)
		{
			try
			{
				if(ConnectWithTimeout(server, timeout))
				{
					// GetStream throws if the socket is not connected, which the catch below turns
					// into a false result.
					tcpClient.GetStream();
					
					// Set timeouts for all network operations.
					tcpClient.ReceiveTimeout = timeout;
					tcpClient.SendTimeout = timeout;
					
					// Wait for "connected" string sent by server
					String serverResponse = "";
					// The server greeting is read and discarded up to its first CRLF, so the next
					// read starts at a fresh response.
					while(!serverResponse.EndsWith(CRLF))
						serverResponse += (char)ReadByte();

					return true;
				}
			}
			catch
			{
				// Any failure, including DNS lookup and a missing greeting, is reported only as
				// false, and a connected client is closed.
				Disconnect();
				return false;
			}
			return false;
		}
		
		/// <summary> Reads a byte from the tcpClient network stream </summary>
		/// <exception cref="ProtocolException">Thrown if a next byte can't be read from the tcpClient.</exception>
		protected int ReadByte()
		{
			int result = tcpClient.GetStream().ReadByte();
			// ReadByte returns -1 at end of stream, meaning the server closed the connection.
			if(result!=-1)
				return result;
			else
				throw new ProtocolException("Communication error: read byte from empty stream.");
		}
		
		/// <summary> Uploads the file at filePath to the client. </summary>
		public void UploadFile(string filePath)
		{
			NetworkStream networkStream = tcpClient.GetStream();
			byte[] buffer = new byte[TRANSFER_SIZE];
			int totalNumberOfBytesRead = 0;
			FileStream source = new FileStream(filePath, FileMode.Open);
			// The size is a double so the progress ratio below uses floating-point division; with
			// an int it would stay 0 until the end.
			double fileSize = source.Length;
			try
			{
				// The loop relies on the file length not changing while it is read; Read returns
				// at most TRANSFER_SIZE bytes each pass.
				while(totalNumberOfBytesRead != fileSize)
				{
					int numberOfBytesRead = source.Read(buffer, 0, TRANSFER_SIZE);
					totalNumberOfBytesRead += numberOfBytesRead;
					networkStream.Write(buffer, 0, numberOfBytesRead);
					
					// Progress bar update.
					messageListener.ProgressSet( (int)Math.Floor(totalNumberOfBytesRead/fileSize * messageListener.GetProgressMaximum() ) );
				}
			}
			finally
			{
				source.Close();
			}
		}
		
		/// <summary> Sends the dataString to the server and returns the server response immediately.</summary>
		/// <exception cref="ProtocolException">If the response returned by the server is an error.</exception>
		public string SendToServer(string data, string error)
		{
			// Uses the terminationCriterion field, which each protocol subclass must set before
			// this overload is called.
			return SendToServer(data, terminationCriterion, error);
		}
		
		/// <summary> Sends the dataString to the server and returns the server response immediately.</summary>
		/// <exception cref="ProtocolException">If the response returned by the server is an error.</exception>
		public string SendToServer(string dataString, Regex terminationCriterion, string errorString)
		{
			string response = "";
			NetworkStream networkStream = tcpClient.GetStream();
			ASCIIEncoding asciiEncoder = new ASCIIEncoding();
			byte[] data = asciiEncoder.GetBytes(dataString);
			// Send data to server.
			networkStream.Write(data, 0, data.Length);

			// A response may span several lines; reading stops after the first line that matches
			// the termination pattern.
			string responseLine = "";
			do
			{
				responseLine = "";
				while(!responseLine.EndsWith(CRLF))
				{
					// Each byte is cast straight to a char, so only ASCII replies are read
					// correctly.
					responseLine += (char)ReadByte();
				}
				response += responseLine;
			}while(!terminationCriterion.IsMatch(responseLine));

			// Only the start of the whole response is checked, so an error marker on a later line
			// does not raise.
			if (response.StartsWith(errorString))
			{
				throw new ProtocolException(response);
			}
			
			return response;
		}
		
		/// <summary> Downloads numberOfBytes of information from tcp client to filePath. </summary>
		public void DownloadFile(string filePath, double numberOfBytes)
		{
			NetworkStream networkStream = tcpClient.GetStream();
			byte[] buffer = new byte[TRANSFER_SIZE];
			int totalNumberOfBytesRead = 0;
			ASCIIEncoding asciiEncoding = new ASCIIEncoding();
			FileStream destination = new FileStream(filePath, FileMode.Create);
			try
			{
				// make sure the file starts with an extra header to indicate it has not been read yet.
				destination.Write(asciiEncoding.GetBytes("X-DMRead: FALSE\r\n"), 0, asciiEncoding.GetByteCount("X-DMRead: FALSE\r\n"));
				// numberOfBytes must be exact; if the server closes early, Read returns 0 and the
				// download fails.
				while(totalNumberOfBytesRead != numberOfBytes)
				{
					int numberOfBytesRead = 0;
					// The last read is capped so no bytes after the message are taken from the
					// stream. With 2500 bytes the reads are 1024, 1024 and then 452.
					if(totalNumberOfBytesRead + TRANSFER_SIZE > numberOfBytes)
					{
						numberOfBytesRead = networkStream.Read(buffer, 0, (int)numberOfBytes-totalNumberOfBytesRead);
					}
					else
					{
						numberOfBytesRead = networkStream.Read(buffer, 0, TRANSFER_SIZE);
					}
					if(numberOfBytesRead == 0)
						throw new ProtocolException("Communication error: the server closed the connection.");
					totalNumberOfBytesRead += numberOfBytesRead;
					// Write to disk
					destination.Write(buffer, 0, numberOfBytesRead);
					
					// Progress bar update.
					messageListener.ProgressSet( (int)Math.Floor(totalNumberOfBytesRead/numberOfBytes * messageListener.GetProgressMaximum() ) );
				}
			}
			finally
			{
				destination.Close();
			}
		}
		
		
		/// <summary> Downloads information from tcp client to filePath until terminationCriterion is read. </summary>
		public void DownloadFile(string filePath, string terminationCriterion)
		{
			// Passing 0 bytes turns off progress updates in the overload below.
			DownloadFile(filePath, 0, terminationCriterion);
		}
		
		/// <summary> Downloads information from tcp client to filePath until terminationCriterion is read. </summary>
		public void DownloadFile(string filePath, double numberOfBytes, string terminationCriterion)
		{
			NetworkStream networkStream = tcpClient.GetStream();
			// The five-character window is compared with terminationCriterion, so a match only
			// happens for a five-character terminator.
			Char[] buffer = new Char[5];
			String extraHeader = "X-DMRead: FALSE\r\n";
			ASCIIEncoding asciiEncoding = new ASCIIEncoding();
			FileStream destination = new FileStream(filePath, FileMode.Create);
			try
			{
				int totalNumberOfBytesRead = 0;
				int singleByte;
				// make sure the file starts with an extra header to indicate it has not been read yet.
				destination.Write(asciiEncoding.GetBytes(extraHeader), 0, asciiEncoding.GetByteCount(extraHeader));
				// Initialize does nothing for a char array; the new array is already all '\0',
				// which stands for "no byte yet".
				buffer.Initialize();
				while(!terminationCriterion.Equals(new String(buffer)))
				{
					singleByte = ReadByte();
					totalNumberOfBytesRead += 1;
					
					// Progress bar update.
					if(numberOfBytes!=0 && totalNumberOfBytesRead%1024==0)
						messageListener.ProgressSet( (int)Math.Floor(totalNumberOfBytesRead/numberOfBytes * messageListener.GetProgressMaximum() ) );
					
					// The oldest byte is written before the window shifts, so the terminator
					// itself never reaches the file.
					if(buffer[0]!='\0')
					{
						destination.WriteByte((byte)buffer[0]);
					}
					buffer[0] = buffer[1];
					buffer[1] = buffer[2];
					buffer[2] = buffer[3];
					buffer[3] = buffer[4];
					buffer[4] = (char)singleByte;
				}
				// A final update is made because the loop only reports every 1024 bytes.
				if(numberOfBytes!=0)
					messageListener.ProgressSet( (int)Math.Floor(totalNumberOfBytesRead/numberOfBytes * messageListener.GetProgressMaximum() ) );
			}
			finally
			{
				destination.Close();
			}
		}
		
		/// <summary> Downloads all messages from a mail server and returns the number of email messages. </summary>
		public int DownloadAllMessages(string folderPath, string server, string username, string password, bool onlyRetrieveHeaders, bool deleteMailFromServer)
		{
			int numberOfMessages = 0;
			
			// A connect failure returns -1, which callers can tell apart from an empty mailbox
			// (0).
			if(Connect(server))
			{
				messageListener.Message("Connected to " + protocol + " server.\r\n");
				
				try
				{
					numberOfMessages = Login(username, password);
					messageListener.Message("Found " + numberOfMessages + ".\r\n");
					
					if(numberOfMessages>0)
					{
						// Message numbers start at 1. Deleting while looping keeps the numbering,
						// since the subclasses only mark messages as deleted.
						for(int i=1; i<=numberOfMessages; i++)
						{
							DownloadToFolder(folderPath, i, onlyRetrieveHeaders);
							messageListener.Message("\tDone.\r\n");
							
							if(deleteMailFromServer)
							{
								DeleteMessage(i);
							}
						}
					}
					// Logout runs only if every download succeeds; after an exception the
					// connection is closed without it.
					Logout();
				}
				finally
				{
					Disconnect();
				}
			}
			else
			{
				messageListener.Message("Could not connect to " + protocol + " server.\r\n");
				return -1;
			}
			return numberOfMessages;
		}
		
		/// <summary> Closes the network connection to the mail server. </summary>
		public void Disconnect()
		{
			// ensure one thread at a time
			lock(this)
			{
				if(tcpClient != null)
				{
					try
					{
						// Closing the stream may throw if the socket never connected; that is
						// ignored so the client still gets closed.
						tcpClient.GetStream().Close();
					}
					catch {}
					tcpClient.Close();
				}
				tcpClient = null;
			}
		}

		/// <summary> Stops the current mail server operation. </summary>
		public void Stop()
		{
			if(tcpClient != null)
			{
				Disconnect();
			}
		}
		
		/// <summary> Checks if the password is empty and prompts for the user to enter one if so. </summary>
		public string CheckPassword(string password)
		{
			if(password.Length==0)
			{
				// This blocks on a dialog while the connection stays open.
				password = InputBox.Show("Please enter the access password.");
			}
			return password;
		}
		
		/// <summary> Download message number i to the specified folder. </summary>
		public void DownloadToFolder(string folderPath, int index, bool onlyRetrieveHeaders)
		{
			string filePath;
			// The download goes to a temporary file first and is then handed to the mail directory
			// manager.
			filePath = Base.GetTempFilePath();
			DownloadMessage(filePath, index, onlyRetrieveHeaders);
			Base.mailDirManager.AddFile(folderPath, filePath);
		}
		
		
		/// <summary> Downloads message at index to filePath. </summary>
		public abstract void DownloadMessage(string filePath, int index, bool onlyRetrieveHeaders);

		/// <summary> Deletes the message at index from the server.</summary>
		public abstract void DeleteMessage(int index);
			
		/// <summary> Sends a login command and returns the number of messages. </summary>
		public abstract int Login(string username, string password);
		
		/// <summary> Sends a logout command to the mail server. </summary>
		public abstract void Logout();

		/// <summary> Sends the specified email message to the mail server. </summary>
		public abstract bool SendFile(string filePath, string server, string from, string[] to, string username, string password);

		// Protected and private fields
		
		/// <summary> The network stream timeout in milliseconds defaults to 120000. </summary>
		private int networkStreamTimeout = 120*1000;
		
		/// <summary> This variable indicate the progress of a connect operation. </summary>
        private ManualResetEvent allDone = new ManualResetEvent(false);
	
		/// <summary> Network Stream for communicating with the server. </summary>
		public TcpClient tcpClient = new TcpClient();
		
		/// <summary> The string with which we identify errors. </summary>
		public string standardError = "-ERR";
		
		/// <summary> Buffersize in bytes for data transfers. </summary>
		private const int TRANSFER_SIZE = 1024;
		
		/// <summary> The port number of the mail server. </summary>
		public int port;
		
		/// <summary> Status listener for sending status messages to. </summary>
		public CommunicationStatusListener messageListener;
		
		/// <summary> Termination criterion for continuance of communication. </summary>
		public Regex terminationCriterion;
		
		/// <summary> Mail protocol string to be used with status messages. </summary>
		public string protocol;

		/// <summary> The carriage return and line feed text string. </summary>
		public const string CRLF = "\r\n";
	}
	
	/// <summary> An exception for all mail client communication errors. </summary>
    class ProtocolException : System.Exception
    {
    	/// <summary> The server's error string. </summary>
    	private string errorString;
    	
    	/// <summary> Creates a new Protocol Exception with the specified error string. </summary>
    	public ProtocolException(string s) : base(s)
    	{
    		errorString = s;
    	}
    	
		/// <summary> Returns the error string. </summary>
		public override string ToString()
    	{
    		return errorString;
    	}
    }
}

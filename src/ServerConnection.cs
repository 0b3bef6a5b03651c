/*
 * Opens a TCP connection to a host and port, optionally wrapped in TLS, as a chain of asynchronous
 * callbacks: resolve the address, connect the socket, wrap a network stream, authenticate, then
 * attach a stream processor. A volatile state field moves forward one step at a time. Each
 * callback first checks that it is in the state it expects, and any failure goes to its catch
 * block, which raises ExceptionOccured and usually calls Close. Close tears everything down, sets
 * the wait event and raises ConnectionStatusChanged(false). A successful attach sets the same
 * event, which is what lets OpenSynchronously block. Received messages are forwarded through
 * MessageReceived.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using DorteNo.Logging;
using System.Net.NetworkInformation;
using System.Threading;
using DorteNo.Interface;
using DorteNo.MessageProcessing;
using System.Security.Cryptography.X509Certificates;

namespace DorteNo
{
	class ServerConnection
	{

		#region Constants and Definitions

		public delegate void ConnectionStatusChangedHandler (bool connected);
		public delegate void ExceptionOccuredHandler (string source, string message, Exception ex);
		/// <summary>
		/// The handler gets the processor's buffer plus the body's start index and length, so it
		/// must read only that slice.
		/// </summary>
		public delegate void MessageReceivedHandler (byte messageType, int bodyStartIndex, int bodyLength, byte[] buffer);
		
		/// <summary>
		/// States move forward in declared order through the connect chain. Close is the one place
		/// that returns them to NotConnected.
		/// </summary>
		private enum ConnectionStateEnum
		{
			NotConnected,
			ResolvingHost,
			ResolvedHost,
			Connecting,
			ConnectingNetworkStream,
			AuthenticatingSSL,
			AttachingMessageProcessor,
			Connected
		}

		/// <summary>
		/// Buffer size handed to the processor in SetStream; MaxBodySize is also derived from it.
		/// </summary>
		const int MESSAGE_BUFFER_SIZE = 1024;

		#endregion

		#region Private Fields

		private Socket _Socket;
		private Stream _InternalStream;
		private IMessageStreamProcessor _Processor;
		private ILog _Log;
		/// <summary>
		/// Volatile because the connect callbacks write it on completion threads while callers read
		/// it through Connected and SendMessage.
		/// </summary>
		private volatile ConnectionStateEnum _State;
		private bool _UseSSL;
		
		/// <summary>
		/// A null endpoint makes BeginConnection resolve first. Close clears it, so every reopen
		/// resolves the host again.
		/// </summary>
		private IPEndPoint _IPEndPoint;
		private string _Host;
		private int _Port;
		
		/// <summary>
		/// Set when an attempt succeeds, when resolution fails, and in Close; OpenSynchronously
		/// waits on it.
		/// </summary>
		public AutoResetEvent _ConnectionWaitEvent;
		/// <summary>
		/// While this is true, ClosingProcessor ignores the processor's closing callback, so the
		/// processor shutting down inside Close does not call Close again.
		/// </summary>
		private bool _Closing;

		#endregion

		#region Public Events

		public event ConnectionStatusChangedHandler ConnectionStatusChanged;
		public event ExceptionOccuredHandler ExceptionOccured;
		public event MessageReceivedHandler MessageReceived;

		#endregion

		#region Constructors

		public ServerConnection (string host, int port, bool useSSL, ILog log)
		{
			_Host = host;
			_Port = port;
			_UseSSL = useSSL;
			
			_State = ConnectionStateEnum.NotConnected;
			_Log = log;

			_ConnectionWaitEvent = new AutoResetEvent (false);
		}

		#endregion

		#region Public Properties

		public bool Connected
		{
			get
			{
				// The socket check matters because the state alone can still read Connected after
				// the peer has dropped.
				return _State == ConnectionStateEnum.Connected && _Socket != null && _Socket.Connected;
			}
		}

		#endregion

		public int MaxBodySize
		{
			get
			{
				// Example: with no processor attached, 1024 - 10 = 1014; with a header of 6 and a
				// tail of 2 it would be 1024 - 8 = 1016.
				return MESSAGE_BUFFER_SIZE - (_Processor == null ? 10 : _Processor.HeaderSize + _Processor.TailSize);
			}
		}

		#region Public Methods

		/// <summary>
		/// Returns at once; the outcome arrives only through ConnectionStatusChanged and
		/// ExceptionOccured.
		/// </summary>
		public void Open ()
        {
            if (Connected)
            {
                return;
            }

            BeginConnection ();
        }

		public bool OpenSynchronously ()
		{
			if (_State == ConnectionStateEnum.Connected)
			{
				// A Connected state with a dead socket is torn down first, so BeginConnection
				// starts again from NotConnected.
				if (_Socket == null || !_Socket.Connected)
				{
					Close ();
				}
				else
				{
					return true;
				}
			}

			// Reset comes before BeginConnection, so an attempt that ends at once still wakes the
			// wait below.
			_ConnectionWaitEvent.Reset ();
			BeginConnection ();

			if (!_ConnectionWaitEvent.WaitOne (2000000)) //Wait about 33 minutes
			{
				Close ();
			}

			// Failures also wake the wait, so the result comes from the state rather than from the
			// wait succeeding.
			return _State == ConnectionStateEnum.Connected;
		}

		/// <summary>
		/// An IP literal skips DNS and goes straight back to BeginConnection; a host name is looked
		/// up asynchronously and completes in EndBeginResolve.
		/// </summary>
		private void BeginResolve ()
		{
			string host = _Host;
			int port = _Port;

			try
			{
				if (_State != ConnectionStateEnum.NotConnected)
				{
					throw new Exception (string.Format ("State violation. Is {0}, expecting 'NotConnected'.", _State));
				}

                _State = ConnectionStateEnum.ResolvingHost;

				IPAddress address = null;
				if(IPAddress.TryParse(host, out address))
				{
					_IPEndPoint = new IPEndPoint (address, port);
					_State = ConnectionStateEnum.ResolvedHost;
					// The state is now ResolvedHost and the endpoint is set, so BeginConnection
					// passes its check and starts connecting.
					BeginConnection ();
				}
				else
				{
					Dns.BeginGetHostAddresses (host, EndBeginResolve, null);
				}
			}
			catch (Exception ex)
			{
				OnExceptionOccured ("SC:BeginResolve", "Failed to resolve: " + host, ex);
				OnConnectionStatusChanged (false);
				_ConnectionWaitEvent.Set ();
			}
		}

		private void EndBeginResolve (IAsyncResult result)
		{
			int port = _Port;

			try
			{
				if (_State != ConnectionStateEnum.ResolvingHost)
				{
					throw new Exception (string.Format ("State violation. Is {0}, expecting 'ResolvingHost'.", _State));
				}

				IPAddress[] addresses = Dns.EndGetHostAddresses (result);
				
				// The first IPv4 address wins; if there is none, the first address of any family
				// is used, for example on an IPv6-only host.
				for (int x = 0; x < addresses.Length; x++)
				{
					if (addresses[x].AddressFamily == AddressFamily.InterNetwork)
					{
						_IPEndPoint = new IPEndPoint (addresses[x], port);
						break;
					}
				}
				
				if (_IPEndPoint == null && addresses != null && addresses.Length > 0)
				{
					_IPEndPoint = new IPEndPoint (addresses[0], port);
				}

				if (_IPEndPoint == null)
				{
					throw new Exception ("No suitable IP address found.");
				}

				_State = ConnectionStateEnum.ResolvedHost;
				BeginConnection ();
			}
			catch (Exception ex)
			{
				OnExceptionOccured ("SC:EndBeginResolve", "Failed to resolve: " + _Host, ex);
				OnConnectionStatusChanged (false);
				_ConnectionWaitEvent.Set ();
			}
		}

		/// <summary>
		/// Shared entry for Open, OpenSynchronously and both resolve paths. With no endpoint it
		/// detours through BeginResolve, which calls back here once the endpoint is known.
		/// </summary>
		private void BeginConnection ()
		{
			try
			{
				if (_State != ConnectionStateEnum.NotConnected && _State != ConnectionStateEnum.ResolvedHost)
				{
					throw new Exception (string.Format ("State violation. Is {0}, expecting 'Not Connected' or 'ResolvedHost'.", _State));
				}
				
				if (_IPEndPoint == null)
				{
					BeginResolve ();
					return;
				}

				_State = ConnectionStateEnum.Connecting;

				if (_Socket == null)
				{
					// The socket's address family comes from the resolved endpoint. An existing
					// socket is reused.
					_Socket = new Socket (_IPEndPoint.AddressFamily, SocketType.Stream, ProtocolType.IP);
				}

				Log (LogLevel.Verbose, String.Format ("Connecting to {0}, SSL = {1}", _IPEndPoint, _UseSSL));
				// EndBeginConnection runs when the connect completes, usually on another thread.
				_Socket.BeginConnect (_IPEndPoint, EndBeginConnection, null);
			}
			catch(Exception ex)
			{
				OnExceptionOccured ("SC:BeginConnection", "Failed to begin connection.", ex);
				Close ();
			}
		}

		/// <summary>
		/// Three stages, each with its own catch, so the reported message names the step that
		/// failed; any failure closes the connection.
		/// </summary>
		private void EndBeginConnection (IAsyncResult result)
		{
			try
			{
				if (_State != ConnectionStateEnum.Connecting)
				{
					throw new Exception (string.Format ("State violation. Is {0}, expecting 'Connecting'.", _State));
				}

                _Socket.EndConnect (result);
				_State = ConnectionStateEnum.ConnectingNetworkStream;
			}
			catch (Exception ex)
			{
				OnExceptionOccured ("SC:EndBeginConnection", "Failed to connect.", ex);
				Close ();
				return;
			}

			try
			{
				// The true argument makes the stream own the socket, so closing the stream also
				// closes the socket.
				_InternalStream = new NetworkStream (_Socket, true);

				if (_UseSSL)
				{
					_State = ConnectionStateEnum.AuthenticatingSSL;
				}
				else
				{
					_State = ConnectionStateEnum.AttachingMessageProcessor;
				}
			}
			catch (Exception ex)
			{
				OnExceptionOccured ("SC:EndBeginConnection", "Failed to attach NetworkStream.", ex);
				Close ();
				return;
			}

			if (_UseSSL)
			{
				try
				{
					// The wrapper closes the inner stream along with it. The certificate callback
					// accepts only when there are no policy errors, and _Host is passed as the
					// name the server certificate is checked against.
					_InternalStream = new SslStream (_InternalStream, false,
						
						delegate (object o, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) 
						{
							return errors == SslPolicyErrors.None;
						}
					); 
					
					((SslStream)_InternalStream).BeginAuthenticateAsClient (_Host, EndBeginAuthenticate, null);
				}
				catch (Exception ex)
				{
					OnExceptionOccured ("SC:EndBeginConnection", "Failed to begin server authentication.", ex);
					Close ();
					return;
				}
			}
			else
			{
				AttachMessageProcessor ();
			}
		}

		private void EndBeginAuthenticate (IAsyncResult result)
		{
			try
			{
				if (_State != ConnectionStateEnum.AuthenticatingSSL)
				{
					throw new Exception (string.Format ("State violation. Is {0}, expecting 'AuthenticatingSSL'.", _State));
				}

				((SslStream)_InternalStream).EndAuthenticateAsClient (result);
				_State = ConnectionStateEnum.AttachingMessageProcessor;
			}
			catch (Exception ex)
			{
				OnExceptionOccured ("SC:EndBeginAuthenticate", "Failed to end server authentication.", ex);
				Close ();
				return;
			}

			AttachMessageProcessor ();
		}

		/// <summary>
		/// The state becomes Connected before the stream is handed over and receiving starts, so
		/// SendMessage's state check already passes by the time messages can arrive.
		/// </summary>
		private void AttachMessageProcessor ()
		{
			try
			{
				if (_State != ConnectionStateEnum.AttachingMessageProcessor)
				{
					throw new Exception (string.Format ("State violation. Is {0}, expecting 'AttachingMessageProcessor'.", _State));
				}

				_Processor = new ServerStreamProcessor ();
				// The callbacks are wired before SetStream, so the processor has its handlers
				// before it sees the stream.
				_Processor.SetProcessingFunctions (OnProcessMessage, ClosingProcessor, OnHandleException);
				_State = ConnectionStateEnum.Connected;
				_Processor.SetStream (_InternalStream, MESSAGE_BUFFER_SIZE, _Log, true);
				
				OnConnectionStatusChanged (true);

				_Processor.StartReceiving ();
				// Success path of the attempt: this wakes OpenSynchronously.
				_ConnectionWaitEvent.Set ();
			}
			catch (Exception ex)
			{
				OnExceptionOccured ("SC:AttachMessageProcessor", "Could not attach processor.", ex);
				Close ();
			}
		}

		private void OnHandleException (Exception ex)
		{
			OnExceptionOccured ("SC:HandleException", "Exception from StreamProcessor.", ex);
		}

		/// <summary>
		/// The processor calls this when its stream ends; outside a Close already running, it tears
		/// the connection down.
		/// </summary>
		private void ClosingProcessor ()
		{
			if (!_Closing)
			{
				Close ();
			}
		}

		/// <summary>
		/// A null socket makes a repeat call do nothing, including raising no status event. The
		/// finally block clears every field and wakes any waiter even if the shutdown threw, and
		/// the status event is raised after that cleanup.
		/// </summary>
		public void Close ()
		{
			_State = ConnectionStateEnum.NotConnected;
			if (_Socket != null)
			{
				lock (_Socket)
				{
					if (_Socket != null)
					{
						try
						{
							_Closing = true;
							
							if (_Processor != null)
							{
								// The processor is stopped first, then the stream, then the
								// socket, so the processor is not left reading a closed stream.
								_Processor.CloseStream ();
							}
							
							if (_InternalStream != null)
							{
								_InternalStream.Close ();
							}
							
							_Socket.Close ();
						}
						catch (Exception ex)
						{
							Log (LogLevel.Error, "Error closing socket: " + ex.Message);
						}
						finally
						{
							_State = ConnectionStateEnum.NotConnected;
							_Socket.Dispose ();

							_Socket = null;
							_IPEndPoint = null;
							_InternalStream = null;
							_Processor = null;
							_Closing = false;

							_ConnectionWaitEvent.Set ();
						}

						OnConnectionStatusChanged (false);
					}
				}
			}
		}

		private void Log (LogLevel logLevel, string message)
		{
			if (_Log != null)
			{
				_Log.Log (logLevel, message);
			}
		}

		/// <summary>
		/// Throws IOException unless the state is Connected. The body goes to the processor
		/// unchanged.
		/// </summary>
		public void SendMessage (byte messageType, byte[] body)
		{
			if (_State != ConnectionStateEnum.Connected)
				throw new IOException ("Not connected.");

			_Processor.SendMessage (messageType, body);
		}

		#endregion

		/// <summary>
		/// Raised only when there are subscribers. For true it is raised from
		/// AttachMessageProcessor; for false from Close and the resolve failure paths.
		/// </summary>
		private void OnConnectionStatusChanged (bool connected)
		{
			if (ConnectionStatusChanged != null)
				ConnectionStatusChanged (connected);
		}

		private void OnExceptionOccured (string source, string message, Exception ex)
		{
			if (ExceptionOccured != null)
				ExceptionOccured (source, message, ex);
		}

		private void OnProcessMessage (byte messageType, int bodyStartIndex, int bodyLength, byte[] messageBuffer)
		{
			// X2 prints the type as two hex digits, for example 31 as "1F".
			Log (LogLevel.Info, String.Format ("Message received from server connection: {0:X2}, length = {1}", messageType, bodyLength));

			if (MessageReceived != null)
				MessageReceived (messageType, bodyStartIndex, bodyLength, messageBuffer);
		}
	}
}

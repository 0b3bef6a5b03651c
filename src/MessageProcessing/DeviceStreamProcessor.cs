/*
 * Frames and unframes messages on a stream using a four-byte header: two sync bytes (0x02, 0x55),
 * a type byte and a one-byte body length. Receiving is a chain of asynchronous reads. Each
 * RxCallback completion adds the bytes that arrived, then either issues another BeginRead for the
 * rest of the header or body, or hands the complete frame to the received callback and starts
 * again at offset zero. All reads share one buffer and the m_RxByteCount, m_GotHeader and
 * m_MessageLength fields, which CloseStream resets. Errors go to the exception callback, or close
 * the stream when none is set.
 */
namespace DorteNo.MessageProcessing
{
	using System;
	using System.IO;
	using DorteNo.Interface;
	using DorteNo.Logging;

	public class DeviceStreamProcessor : DorteNo.Interface.IMessageStreamProcessor
	{
		public const byte MESSAGE_SYNC_CHAR1			= 0x02;		// STX
		public const byte MESSAGE_SYNC_CHAR2			= 0x55;		// Random
		public const int MESSAGE_HEADERLENGTH			= 4;
		
		private MessageStream.StreamClosedEventHandler m_StreamClosed;
		private MessageStream.ExceptionEventHandler m_ExceptionOccured;
		private MessageStream.MessageReceivedEventHandler m_MessageReceived;

		private Stream m_Stream;
		private byte[] m_Buffer;
		private AsyncCallback m_RxCallBack;
		private ILog m_Log;
		
		private int m_RxByteCount;
		private bool m_GotHeader;
		private int m_MessageLength;
		private bool m_ReadingStarted = false;
		/// <summary>
		/// When false, CloseStream leaves the stream open and only detaches from it.
		/// </summary>
		private bool m_OwnsStream = true;

		public int HeaderSize
		{
			get { return MESSAGE_HEADERLENGTH; }
		}

		public int TailSize
		{
			get { return 0; }
		}

		/// <summary>
		/// Caps the whole frame size; a buffer of 259 bytes fits any frame, since the body length
		/// is one byte.
		/// </summary>
		public int BufferSize { get; private set; }
		
		public DeviceStreamProcessor()
		{
			m_RxCallBack = new AsyncCallback(RxCallback);
		}

		public void SetProcessingFunctions(MessageStream.MessageReceivedEventHandler messageReceived, MessageStream.StreamClosedEventHandler streamClosed, MessageStream.ExceptionEventHandler exceptionOccured)
		{
			m_MessageReceived = messageReceived;
			m_StreamClosed = streamClosed;
			m_ExceptionOccured = exceptionOccured;
		}

		public void StartReceiving(Stream s, int bufferSize, ILog log)
		{
			StartReceiving(s, bufferSize, log, true);
		}

		public void StartReceiving(Stream s, int bufferSize, ILog log, bool ownsStream)
		{
			// Only one stream is attached at a time; CloseStream clears m_Stream, so a new stream
			// can be set after closing.
			if (m_Stream != null)
			{
				throw new InvalidOperationException("Stream already set.");
			}

			m_OwnsStream = ownsStream;
			m_Stream = s;
			m_Log = log;
			BufferSize = bufferSize;
			// Must be at least four bytes, because the first read asks for a full header at offset
			// zero.
			m_Buffer = new byte[BufferSize];

			/*
			 * Sync processor currently matching one request with one response.
			 * Make sure we're still receivings after sending a request
			 */
			m_Stream.BeginRead(m_Buffer, 0, MESSAGE_HEADERLENGTH, m_RxCallBack, m_Stream);
			m_ReadingStarted = true;
		}

		public void StartReceiving()
		{
			if (m_Stream == null)
			{
				throw new InvalidOperationException("Stream not set.");
			}
			else if (m_ReadingStarted)
			{
				throw new InvalidOperationException("Receiving already started.");
			}

			m_Stream.BeginRead(m_Buffer, 0, MESSAGE_HEADERLENGTH, m_RxCallBack, m_Stream);
			m_ReadingStarted = true;
		}

		public void SetStream(Stream s, int bufferSize, ILog log)
		{
			SetStream(s, bufferSize, log, true);
		}

		public void SetStream(Stream s, int bufferSize, ILog log, bool ownsStream)
		{
			if (m_Stream != null)
			{
				throw new InvalidOperationException("Stream already set.");
			}

			m_OwnsStream = ownsStream;
			m_Stream = s;
			m_Log = log;
			BufferSize = bufferSize;
			m_Buffer = new byte[BufferSize];
			/* No receiving start here
			 */
		}

		public void SendMessage(byte messageType, byte[] body)
		{
			byte[] data = CreateMessage(messageType, body);
			// Written synchronously on the caller's thread, independent of the asynchronous read
			// chain.
			m_Stream.Write(data, 0, data.Length);
		}

		public void CloseStream()
		{
			if (m_Stream != null)
			{
				try
				{
					if (m_OwnsStream)
					{
						m_Stream.Close();
						m_Stream.Dispose();
					}
				}
				catch
				{
				}
				finally
				{
					// Clearing the framing state means a later stream starts reading at a frame
					// boundary.
					m_ReadingStarted = false;
					m_Stream = null;
					m_RxByteCount = 0;
					m_GotHeader = false;
					m_MessageLength = 0;
				}

				// Raised only when a stream was attached, so calling CloseStream a second time
				// does nothing.
				if (m_StreamClosed != null)
				{
					m_StreamClosed();
				}
			}
		}

		private void RxCallback(IAsyncResult ar)
		{
			try
			{
				int len = 0;
				// After CloseStream has cleared the field, the read still pending is completed
				// through the stream passed as state, and what it read is dropped.
				if (m_Stream == null)
				{
					Stream s = (Stream)ar.AsyncState;
					s.EndRead(ar);
					return;
				}
				else
				{
					len = m_Stream.EndRead(ar);
				}

				// EndRead returning zero means the peer ended the stream.
				if (len == 0)
				{
					Log(LogLevel.Info, "Closing - disconnected");
					CloseStream();
					return;
				}

				m_RxByteCount += len;

				// Need header
				if (!m_GotHeader)
				{
					if (m_RxByteCount < MESSAGE_HEADERLENGTH)
					{
						// Requests only the missing header bytes so a read never runs into the
						// body; for example, after 1 byte it asks for 3 more at offset 1.
						m_Stream.BeginRead(m_Buffer, m_RxByteCount, MESSAGE_HEADERLENGTH - m_RxByteCount, m_RxCallBack, m_Stream);
						return;	// Header not complete
					}

					// Header complete
					if (m_Buffer[0] != MESSAGE_SYNC_CHAR1 || m_Buffer[1] != MESSAGE_SYNC_CHAR2)
					{
						// The throw lands in HandleException and no further read is issued, so
						// receiving stops on a bad header.
						throw new Exception("Sync chars expected");
					}

					// Example: the header 02 55 07 0A gives 4 + 10 = 14 bytes, with the body at
					// offsets 4 to 13.
					m_MessageLength = MESSAGE_HEADERLENGTH + m_Buffer[3];
					if (m_MessageLength > BufferSize)
					{
						throw new Exception("Message bigger than receive buffer");
					}

					m_GotHeader = true;
				}

				// Got header
				if (m_GotHeader)
				{
					// Receive message body and tail
					if (m_RxByteCount < m_MessageLength)
					{
						// Reads the remaining body bytes; with a zero body length the header alone
						// completes the frame and this is skipped.
						m_Stream.BeginRead(m_Buffer, m_RxByteCount, m_MessageLength - m_RxByteCount, m_RxCallBack, m_Stream);
						return;
					}

					// Got full message
					OnMessageReceived();

					// Prepare for next message
					m_GotHeader = false;
					// Reset before the next read so the next header lands at offset zero.
					m_RxByteCount = 0;
					m_MessageLength = 0;
					m_Stream.BeginRead(m_Buffer, 0, MESSAGE_HEADERLENGTH, m_RxCallBack, m_Stream);
					return;
				}

				throw new Exception("should never get here");
			}
			catch (Exception ex)
			{
				// Failures from EndRead, from the header checks, or thrown by the message handler
				// all arrive here, and no new read is started.
				HandleException(ex);
			}
		}

		private void HandleException(Exception ex)
		{
			// With a handler set, the stream stays open and closing is left to the handler.
			if (m_ExceptionOccured != null)
			{
				m_ExceptionOccured(ex);
			}
			else
			{
				CloseStream();
			}
		}

		private void OnMessageReceived()
		{
			if (m_MessageReceived != null)
			{
                int messageBodyLength = m_MessageLength - MESSAGE_HEADERLENGTH;
				// Passes the type byte, body offset 4, the body length and the shared buffer; the
				// handler must copy anything it keeps, because the next read reuses the buffer
				// once it returns.
				m_MessageReceived(m_Buffer[2], MESSAGE_HEADERLENGTH, messageBodyLength, m_Buffer);
			}
		}

		private void Log(LogLevel logLevel, string message)
		{
			if (m_Log != null)
			{
				m_Log.Log(logLevel, message);
			}
		}

		private byte[] CreateMessage(byte messageType, byte[] messageBody)
		{
			// With no message body pass an empty array instead of null.

			if (messageBody == null)
			{
				// A null body is sent as a bare four-byte header.
				messageBody = new byte[0];
			}

			// Limits the body to 251 bytes so the whole frame stays within 255; a 252-byte body
			// throws.
			if (messageBody.Length > byte.MaxValue - MESSAGE_HEADERLENGTH)
			{
				throw new Exception(String.Format("Messagebody for message[0x{0:X2}] to large.", messageType));
			}

			byte messageBodyLength = (byte)messageBody.Length;
			byte[] returnedMessage = new byte[MESSAGE_HEADERLENGTH + messageBodyLength];

            returnedMessage[0] = MESSAGE_SYNC_CHAR1;
            returnedMessage[1] = MESSAGE_SYNC_CHAR2;
			returnedMessage[2] = messageType;
            returnedMessage[3] = messageBodyLength;

			if (messageBodyLength > 0)
			{
                Array.Copy(messageBody, 0, returnedMessage, MESSAGE_HEADERLENGTH, messageBodyLength);
			}

			return returnedMessage;
		}
	}
}

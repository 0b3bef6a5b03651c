/*
 * Same asynchronous read chain as the device framer, but for a different frame: STX (0x02), a type
 * byte, a 16-bit body length read by ByteUtils at offsets 2 and 3, the body, then a trailing ETX
 * (0x03). Each callback completes a read, then asks for the rest of the four-byte header, then the
 * body plus ETX. It checks the ETX and passes the frame to the received callback before starting
 * the next header read. Close failures are logged here. An ObjectDisposedException from a late
 * read is swallowed. A forcibly closed connection closes the stream before the exception is
 * reported.
 */
namespace DorteNo.MessageProcessing
{
	using System;
	using System.IO;
	using DorteNo.Interface;
	using DorteNo.Logging;

	public class ServerStreamProcessor : DorteNo.Interface.IMessageStreamProcessor
	{
		public const byte MESSAGE_STX					= 0x02;		// STX
		public const byte MESSAGE_ETX					= 0x03;		// ETX
		public const int MESSAGE_HEADERLENGTH			= 4;
		public const int MESSAGE_TAILLENGTH				= 1;
		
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
			get { return MESSAGE_TAILLENGTH; }
		}

		/// <summary>
		/// A frame needs 5 bytes plus its body length; longer frames throw in RxCallback.
		/// </summary>
		public int BufferSize { get; private set; }
		
		public ServerStreamProcessor()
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
			// Only one stream is attached at a time; CloseStream clears m_Stream so another can be
			// set.
			if (m_Stream != null)
			{
				throw new InvalidOperationException("Stream already set.");
			}

			m_OwnsStream = ownsStream;
			m_Stream = s;
			m_Log = log;
			BufferSize = bufferSize;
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
			// Written synchronously on the caller's thread, apart from the read chain.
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
				catch (Exception ex)
				{
					// After a failed close, the finally block still resets state and the closed
					// callback is still raised.
					Log(LogLevel.Error, "ServerStreamProcessor: Error closing stream. " + ex.Message);
				}
				finally
				{
					m_ReadingStarted = false;
					m_Stream = null;
					m_RxByteCount = 0;
					m_GotHeader = false;
					m_MessageLength = 0;
				}

				// Raised only when a stream was attached, so a repeated CloseStream does nothing.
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
				// After CloseStream, the pending read is finished through the stream passed as
				// state. A disposed stream throws ObjectDisposedException, which is expected here,
				// while other exceptions reach the outer handlers.
				if (m_Stream == null)
				{
					try
					{
						Stream s = (Stream)ar.AsyncState;
						s.EndRead(ar);
					}
					catch (ObjectDisposedException)
					{
						return;
					}
					// What a read that completes after CloseStream got is dropped too.
					return;
                }
                else
                {
                    len = m_Stream.EndRead(ar);
                }

				// Zero bytes means the peer ended the stream.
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
						// Requests only the missing header bytes; after 3 bytes it asks for 1 more
						// at offset 3.
						m_Stream.BeginRead(m_Buffer, m_RxByteCount, MESSAGE_HEADERLENGTH - m_RxByteCount, m_RxCallBack, m_Stream);
						return;	// Header not complete
					}

					// Header complete
					if (m_Buffer[0] != MESSAGE_STX)
					{
						throw new Exception("STX expected");
					}

                    // Example: a length field worth 20 gives 4 + 1 + 20 = 25 bytes in total, with
                    // the ETX at index 24.
                    m_MessageLength = MESSAGE_HEADERLENGTH + MESSAGE_TAILLENGTH + ByteUtils.ToUInt16(m_Buffer, 2);   // ServerEPO wants a STX, length and ETX for sanity check;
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
						// Reads the body and ETX together; with a zero-length body only the single
						// ETX byte is read.
						m_Stream.BeginRead(m_Buffer, m_RxByteCount, m_MessageLength - m_RxByteCount, m_RxCallBack, m_Stream);
						return;
					}

                    // Checks the last byte of the frame, index 24 in the example above.
                    if (m_Buffer[m_MessageLength - MESSAGE_TAILLENGTH] != MESSAGE_ETX)
                    {
                        throw new Exception("ETX expected");
                    }

					// Got full message
					OnMessageReceived();

					// Prepare for next message
					m_GotHeader = false;
					m_RxByteCount = 0;
					m_MessageLength = 0;
					m_Stream.BeginRead(m_Buffer, 0, MESSAGE_HEADERLENGTH, m_RxCallBack, m_Stream);
					return;
				}

				throw new Exception("should never get here");
			}
            catch (System.IO.IOException ioEx)
            {
                // Compares the exception text exactly; any other wording skips this close and only
                // reaches HandleException.
                if (ioEx.Message == "Unable to read data from the transport connection: An existing connection was forcibly closed by the remote host.")
                {
                    // HandleException still runs afterwards; without a handler it calls
                    // CloseStream again, which does nothing because m_Stream is already null.
                    CloseStream();
                }
                
                HandleException(ioEx);
            }
			catch (Exception ex)
			{
				HandleException(ex);
			}
		}

		private void HandleException(Exception ex)
		{
			if (m_ExceptionOccured != null)
			{
				// With a handler set, the stream stays open and closing is left to the handler.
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
                // Excludes both the header and the ETX byte.
                int messageBodyLength = m_MessageLength - MESSAGE_HEADERLENGTH - MESSAGE_TAILLENGTH;
				// The type sits at index 1 in this format. The handler gets the shared buffer and
				// must copy what it keeps before the next read reuses it.
				m_MessageReceived(m_Buffer[1], MESSAGE_HEADERLENGTH, messageBodyLength, m_Buffer);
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
				messageBody = new byte[0];
			}

			ushort messageBodyLength = (ushort)messageBody.Length;
			byte[] returnedMessage = new byte[MESSAGE_HEADERLENGTH + MESSAGE_TAILLENGTH + messageBodyLength];

			returnedMessage[0] = MESSAGE_STX;
			returnedMessage[1] = messageType;
            // The body length goes into offsets 2 and 3 in whatever byte order ByteUtils uses,
            // which matches the ToUInt16 read in RxCallback.
            ByteUtils.FromUInt16(returnedMessage, 2, messageBodyLength);

			if (messageBodyLength > 0)
			{
				Array.Copy(messageBody, 0, returnedMessage, MESSAGE_HEADERLENGTH, messageBodyLength);
			}

            // Example: a 3-byte body gives an 8-byte frame with the ETX at index 7.
            returnedMessage[returnedMessage.Length - MESSAGE_TAILLENGTH] = MESSAGE_ETX;

			return returnedMessage;
		}
    }
}

/*
 * Ring buffer that collects raw bytes and extracts device-format frames from them: sync bytes 0x02
 * 0x55, a type byte, a one-byte length, then the body. Write appends at _Tail and wraps around the
 * array end. HasCompleteMessage discards bytes from _Head until a sync header sits there, and
 * reports whether its body has fully arrived. GetMessage then copies out the type and body and
 * moves _Head past them. One slot is kept empty so that _Head equal to _Tail means empty, and each
 * member locks on the array itself.
 */
namespace DorteNo.MessageProcessing
{
    using System;



    internal class MessageStreamBuffer
    {
        // Data

        private byte[] _Buffer;
        /// <summary>
        /// Index of the oldest unread byte.
        /// </summary>
        private int _Head;
        /// <summary>
        /// Index where the next written byte goes.
        /// </summary>
        private int _Tail;


        // Construction and finalization

        public MessageStreamBuffer(int bufferSize)
        {
            _Buffer = new byte[bufferSize];
            _Head = 0;
            _Tail = 0;
        }


        // Methods

        public int DataCount
        {
            get
            {
                lock (_Buffer)
                {
                    // Example: with 10 slots, head 7 and tail 2, the count is (2 - 7 + 10) % 10 =
                    // 5, covering slots 7, 8, 9, 0 and 1.
                    return (_Tail - _Head + _Buffer.Length) % _Buffer.Length;
                }
            }
        }


        public int BytesFree
        {
            // Usable capacity is one less than the array length, so 10 slots hold at most 9 bytes.
            get { return _Buffer.Length - DataCount - 1; }
        }


        public void Write(byte[] buffer, int offset, int length)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            else if (offset < 0)
            {
                throw new ArgumentException("offset");
            }
            else if (length < 0)
            {
                throw new ArgumentException("length");
            }
            else if (buffer.Length < offset + length)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            lock (_Buffer)
            {
                // Rejects the whole write rather than storing part of it. BytesFree takes the same
                // lock again, which .NET monitors allow.
                if (length > BytesFree)
                {
                    throw new Exception("Message buffer full.");
                }

                int bytesWritten = 0;
                while (bytesWritten < length)
                {
                    // Contiguous room before a wrap: up to the array end when tail is at or after
                    // head, otherwise up to head. Example: 10 slots, head 3, tail 8, writing 4
                    // bytes gives 2 bytes into slots 8 and 9, then tail 0 and 2 more, leaving tail
                    // at 2.
                    int bytesFreeAtTail = _Head <= _Tail ? _Buffer.Length - _Tail : _Head - _Tail;
                    int bytesToWrite = Math.Min(length - bytesWritten, bytesFreeAtTail);

                    Array.Copy(buffer, offset + bytesWritten, _Buffer, _Tail, bytesToWrite);                    
                    _Tail = (_Tail + bytesToWrite) % _Buffer.Length;
                    bytesWritten += bytesToWrite;
                }
            }
        }


        public bool HasCompleteMessage()
        {
            while (true)
            {
                // With fewer than four bytes, no header can be judged yet.
                if (DataCount < DeviceStreamProcessor.MESSAGE_HEADERLENGTH)
                {
                    return false;
                }
                else
                {
                    // The loop repeats after each resync so a new candidate start is checked
                    // again.
                    lock (_Buffer)
                    {
                        // Ugly copying data manually but it's necessary so we don't touch the queue outside a lock
                        int itr = _Head;
                        byte[] messageHeader = new byte[DeviceStreamProcessor.MESSAGE_HEADERLENGTH];
                        for (int i = 0; i < messageHeader.Length; ++i)
                        {
                            messageHeader[i] = _Buffer[itr];
                            itr = (itr + 1) % _Buffer.Length;
                        }

                        if (messageHeader[0] == DeviceStreamProcessor.MESSAGE_SYNC_CHAR1 && messageHeader[1] == DeviceStreamProcessor.MESSAGE_SYNC_CHAR2)
                        {
                            byte messageBodyLength = messageHeader[3];

                            // Example: a header with length 10 and 12 bytes stored gives 12 - 4 =
                            // 8, which is less than 10, so the result is false.
                            return DataCount - DeviceStreamProcessor.MESSAGE_HEADERLENGTH >= messageBodyLength;
                        }
                        else
                        {
                            // Skip bytes until we find a message start.
                            itr = (_Head + 1) % _Buffer.Length;
                            // Skips at least one byte and stops at the next 0x02 or at _Tail. If
                            // nothing but junk is stored, the buffer empties and the next pass
                            // returns false.
                            while (itr != _Tail && _Buffer[itr] != DeviceStreamProcessor.MESSAGE_SYNC_CHAR1)
                            {
                                itr = (itr + 1) % _Buffer.Length;
                            }

                            _Head = itr;
                        }
                    }
                }
            }
        }
        

        public bool GetMessage(out byte messageType, out byte[] messageBody)
        {
            messageType = 0;
            messageBody = null;
            
            lock (_Buffer)
            {
                // Holding the lock across the check and the copy keeps another GetMessage from
                // taking the same frame between them.
                if (!HasCompleteMessage())
                {
                    return false;
                }

                // Ugly copying data manually but it's necessary so we don't touch the queue outside a lock
                int itr = _Head;
                byte[] messageHeader = new byte[DeviceStreamProcessor.MESSAGE_HEADERLENGTH];
                for (int i = 0; i < messageHeader.Length; ++i)
                {
                    messageHeader[i] = _Buffer[itr];
                    itr = (itr + 1) % _Buffer.Length;
                }

                if (messageHeader[0] == DeviceStreamProcessor.MESSAGE_SYNC_CHAR1 && messageHeader[1] == DeviceStreamProcessor.MESSAGE_SYNC_CHAR2)
                {
                    messageType = messageHeader[2];
                    int messageBodyLength = messageHeader[3];
                    messageBody = new byte[messageBodyLength];
                    for (int i = 0; i < messageBodyLength; ++i)
                    {
                        messageBody[i] = _Buffer[itr];
                        itr = (itr + 1) % _Buffer.Length;
                    }

                    // Moves past the header and body, consuming the frame.
                    _Head = itr;
                }
                else
                {
                    throw new Exception("Invalid message header.");
                }
            }

            return true;
        }
    }
}

/*
 * Bridges one USB HID device and a server connection, relaying messages both ways through a single
 * locked queue. A background pump thread runs a state machine: it waits for the device, then for
 * the network, then opens the server and starts a device read thread. While connected, it sends
 * each queued message to the server or to the device. The server handlers, the device read thread
 * and the reply helpers relay messages only by enqueueing them through PostMessage, and only the
 * pump writes _state; other threads wake it through an AutoResetEvent or by pulsing the queue's
 * monitor. Connection status, progress and notices reach the UI through a captured
 * SynchronizationContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DorteNo.Device;
using System.Diagnostics;
using DorteNo.Interface;
using System.Threading;
using DorteNo.MessageProcessing;
using DorteNo.MessageProcessing.SyncMessage;
using System.IO;
using DorteNo.Logging;

namespace DorteNo
{
    /// <summary>
    /// UsbConnect and UsbDisconnect report the device's arrival and removal, and
    /// NetworkAvailabilityChanged reports network changes. All connection work, including server
    /// open, relaying and teardown, runs on the pump thread created in the constructor.
    /// </summary>
    internal class DeviceConnectionManager
    {
        /// <summary>
        /// Milliseconds. It is both the pause before another server open attempt and the longest
        /// Monitor.Wait in the Connected state, so the connection checks there rerun at least this
        /// often.
        /// </summary>
        const int SERVER_RECONNECT_TIMEOUT = 5000;
        /// <summary>
        /// WaitingForReset counts this in seconds and also uses it as the ExpectedSize of the
        /// progress it shows, so the bar advances one unit per elapsed second, up to 10.
        /// </summary>
        const int DEVICE_FIRMWARE_UPDATE_WAIT_TIMER = 10;

        #region Enums
        /// <summary>
        /// Only WaitingForHIDDevice and WaitingForNetwork block on _MessageEventWaitHandle; every
        /// other state loops straight back, sleeps, or waits on the queue monitor. Disconnected is
        /// the default value and so the starting state.
        /// </summary>
        private enum DeviceConnectionStateEnum
        {
            Disconnected,
            Disconnecting,
            ConnectingToServer,
            DisconnectingServer,
            RetryingServerConnection,
            WaitingForNetwork,
            WaitingForHIDDevice,
            Connected,
            WaitingForReset,
        }
        /// <summary>
        /// Types whose high nibble is 0xF are handled here rather than passed through.
        /// ServerConn_MessageReceived answers F1 to F6 itself, while FD to FF carry raw stream
        /// data, which GetTripTrackerStreamEnum maps to device streams.
        /// </summary>
        private enum SyncMessageEnum : byte
        {
            OpenUrl = 0xF1,
            EnableDisableStream = 0xF2,
            SetTransferDetails = 0xF3,
            NotifyIdleState = 0xF4,
            SyncAppVersion = 0xF5,
            SyncAppUpdate = 0xF6,
            DeviceData = 0xFD,          //253
            ReservedData = 0xFE,        //254
            DebugData = 0xFF,           //255
        }
        #endregion

        #region Private Variables
        /// <summary>
        /// Wakes the pump when it is parked at the bottom of its loop; UsbConnect, UsbDisconnect
        /// and NetworkAvailabilityChanged set it. Being auto-reset, one Set releases one wait, and
        /// a Set with no waiter is kept for the next WaitOne.
        /// </summary>
        private AutoResetEvent _MessageEventWaitHandle;
        private AutoResetEvent _DisconnectEventWaitHandle;
        /// <summary>
        /// Progress record for the current transfer. A SetTransferDetails request or a ToServer
        /// message of type 0x13 replaces it, and UpdateTransferDetails only adds to it while stream
        /// and direction match.
        /// </summary>
        private TransferDetail _TransferDetail;
        private string _DevicePath;
        private int _iDeviceMessageCount;
        private int _iServerMessageCount;
        /// <summary>
        /// Written only on the pump thread; volatile so that the event handlers and UsbDisconnect,
        /// running on other threads, read the latest value.
        /// </summary>
        private volatile DeviceConnectionStateEnum _state;
        private ServerConnection _serverConn;
        private TripTrackerHidDeviceLinear _device;
        private IEnvironmentManager _environment;
        private ILog _log;
        /// <summary>
        /// Time the ToServer 0x13 message was sent; WaitingForReset measures its wait from it, and
        /// a successful server open clears it.
        /// </summary>
        private DateTime? _lastFirmwareUpdate = null;
        private Thread _MessagePumpThread;
        private Thread _DeviceReadThread;
        /// <summary>
        /// Shared by the pump, the server callbacks and the device read thread, and also the
        /// monitor object. Every access holds its lock, and PostMessage pulses it to wake the
        /// Connected state's wait.
        /// </summary>
        private Queue<MessageDetail> _MessageQueue = new Queue<MessageDetail>();
        /// <summary>
        /// Target for UI work: status, progress, notices and version updates on _environment are
        /// posted or sent through it.
        /// </summary>
        private SynchronizationContext _SyncContext;
        /// <summary>
        /// Last status pushed to the UI. It is read and written only inside delegates posted to
        /// _SyncContext, so a change is reported once rather than on every pump pass.
        /// </summary>
        private bool _lastConnectionStatusUSB = false;
        private bool _lastConnectionStatusServer = false;
        #endregion

        #region Instance Methods
        /// <summary>
        /// Captures the creating thread's SynchronizationContext, falling back to a plain one that
        /// runs posted work on the thread pool, then wires the server events and starts the pump.
        /// The pump begins in Disconnected, passes straight to WaitingForHIDDevice and blocks there
        /// until UsbConnect signals.
        /// </summary>
        public DeviceConnectionManager(string devicePath, IEnvironmentManager environment, ILog log)
        {
            _environment = environment;
            _DevicePath = devicePath;
            _SyncContext = SynchronizationContext.Current;
            if (_SyncContext == null)
            {
                _SyncContext = new SynchronizationContext();
            }

            _serverConn = new ServerConnection(Settings.TerminalServerHost, Settings.TerminalServerPort, Settings.UseSSL, log);
            _serverConn.ConnectionStatusChanged += ServerConn_ConnectionStatusChanged;
            _serverConn.ExceptionOccured += ServerConn_ExceptionOccured;
            _serverConn.MessageReceived += ServerConn_MessageReceived;
            // _log is set after the event subscriptions; LogFormat and Log check it for null, so a
            // handler running before this line logs nothing instead of failing.
            _log = log;

            _MessageEventWaitHandle = new AutoResetEvent(false);
            _DisconnectEventWaitHandle = new AutoResetEvent(false);

            // Background thread, so it does not keep the process alive; MessagePump's loop has no
            // break or return of its own.
            _MessagePumpThread = new Thread(MessagePump);
            _MessagePumpThread.IsBackground = true;
            _MessagePumpThread.Name = "DeviceConnMessagePump";
            _MessagePumpThread.Start();
        }
        /// <summary>
        /// Runs the connection state machine. Each pass logs the state, queues a UI status refresh,
        /// then acts on _state: most states pick the next state and continue at once, while the two
        /// waiting states fall out of the switch to block. An unplug during a session goes
        /// Connected, DisconnectingServer, ConnectingToServer, WaitingForNetwork, Disconnecting,
        /// Disconnected and back to WaitingForHIDDevice.
        /// </summary>
        private void MessagePump()
        {
            while (true)
            {
                LogFormat(LogLevel.Verbose, "MessagePump: {0:HH:mm:ss.fff} - {1}", DateTime.Now, this._state);

                //Synchronize with the main thread to update the display.
                if (_SyncContext != null && _environment != null)
                {
                    // Posted on every pass. The delegate reads both statuses when it runs on the
                    // context's thread and calls ConnectionStatus only when one differs from the
                    // last reported pair.
                    _SyncContext.Post(delegate
                    {
                        if (_lastConnectionStatusServer != IsServerConnected || _lastConnectionStatusUSB != IsUsbConnected)
                        {
                            _environment.ConnectionStatus(this, IsUsbConnected, IsServerConnected);
                            _lastConnectionStatusServer = IsServerConnected;
                            _lastConnectionStatusUSB = IsUsbConnected;
                        }
                    }, null);
                }

                switch (_state)
                {
                    //Wait to be closed.
                    case DeviceConnectionStateEnum.Disconnected:
                        // The only set of this handle. Nothing waits on it.
                        _DisconnectEventWaitHandle.Set();   //Tell main thread we are disconnected.
                        // Disconnected never blocks; it moves straight on, so UsbDisconnect's wait
                        // loop usually finds WaitingForHIDDevice.
                        _state = DeviceConnectionStateEnum.WaitingForHIDDevice;      //Go to the connecting state.
                        continue;

                    //Try to connect the USB HID Device
                    case DeviceConnectionStateEnum.WaitingForHIDDevice:
                        // With the device already open the pump moves on; otherwise it reaches the
                        // WaitOne below until UsbConnect or UsbDisconnect sets the handle.
                        if (IsUsbConnected)
                        {
                            _state = DeviceConnectionStateEnum.WaitingForNetwork;
                            continue;
                        }
                        break;

                    case DeviceConnectionStateEnum.WaitingForNetwork:
                        if (!IsUsbConnected)
                        {
                            _state = DeviceConnectionStateEnum.Disconnecting;
                            continue;
                        }
                        // Without a network the pump parks here; NetworkAvailabilityChanged(true)
                        // wakes it only while this state is current.
                        if (_environment.IsNetworkAvailable)
                        {
                            _state = DeviceConnectionStateEnum.ConnectingToServer;
                            continue;
                        }

                        break;

                    //Try to connect to the middleware server.
                    case DeviceConnectionStateEnum.ConnectingToServer:
                        if (!_environment.IsNetworkAvailable || !IsUsbConnected)
                        {
                            _state = DeviceConnectionStateEnum.WaitingForNetwork;
                            continue;
                        }
                        try
                        {
                            // Device-to-server messages queued while no server was open are
                            // dropped, while server-to-device messages keep their order.
                            ClearToServerMessagesFromQueue();
                            // Blocking open on the pump thread. Success starts the device reader
                            // and moves to Connected, a false result retries after
                            // SERVER_RECONNECT_TIMEOUT, and an exception goes through
                            // DisconnectingServer so the teardown runs first.
                            if (_serverConn.OpenSynchronously())
                            {
                                SetupDeviceReaders();
                                _state = DeviceConnectionStateEnum.Connected;
                                _lastFirmwareUpdate = null;
                                continue;
                            }
                            _state = DeviceConnectionStateEnum.RetryingServerConnection;
                            continue;
                        }
                        catch (Exception ex)
                        {
                            LogFormat(LogLevel.Error, "MessagePumpError State={0}: {1}", _state, ex.Message);
                            _state = DeviceConnectionStateEnum.DisconnectingServer;
                            continue;
                        }

                    //Failed to connect to server. Retry.
                    case DeviceConnectionStateEnum.RetryingServerConnection:
                        // Blocks the pump for 5 seconds; an unplug or a network change is acted on
                        // only after the sleep ends.
                        Thread.Sleep(SERVER_RECONNECT_TIMEOUT);
                        _state = DeviceConnectionStateEnum.ConnectingToServer;
                        continue;

                    //Close the server connection and clean up.
                    case DeviceConnectionStateEnum.DisconnectingServer:
                        try
                        {
                            // The reset is written only while the device is still open; after an
                            // unplug there is no device to write to.
                            if (IsUsbConnected)
                            {
                                SendDeviceResetMessage();
                            }
                            // Ends the read thread and empties the queue in both directions, so
                            // messages from the old session are not sent on the next one.
                            StopDeviceReaders();
                            ClearMessageQueue();
                        }
                        catch (Exception ex)
                        {
                            LogFormat(LogLevel.Error, "MessagePumpError State={0}: {1}", _state, ex.Message);
                        }
                        finally
                        {
                            // Closing in finally means the server connection is closed even when
                            // the reset or the cleanup throws.
                            _serverConn.Close();
                        }

                        // ConnectingToServer itself falls back to WaitingForNetwork when the
                        // device or the network is gone, so this one target covers every case.
                        _state = DeviceConnectionStateEnum.ConnectingToServer;
                        continue;

                    //Tell the main thread that we are disconnected.
                    case DeviceConnectionStateEnum.Disconnecting: //Disconnect from the HID device and kill the message pump.
                        _state = DeviceConnectionStateEnum.Disconnected;
                        continue;

                    //We are connected to USB and the server.
                    case DeviceConnectionStateEnum.Connected:   //Process messages until device and/or server disconnect.
                        // Checked on every wake or timeout, so an unplug, a lost network or a
                        // server drop ends the session within one wait.
                        if (!_environment.IsNetworkAvailable || !IsServerConnected || !IsUsbConnected)
                        {
                            _state = DeviceConnectionStateEnum.DisconnectingServer;
                            continue;
                        }

                        lock (_MessageQueue)
                        {
                            //Wait for messages to process.
                            if (_MessageQueue.Count == 0)
                            {
                                // Monitor.Wait releases the lock while waiting; PostMessage,
                                // UsbDisconnect and the network and server handlers pulse it. A
                                // false return means 5 seconds passed with nothing posted, and the
                                // loop reruns the connection checks.
                                if (!Monitor.Wait(_MessageQueue, SERVER_RECONNECT_TIMEOUT))
                                {
                                    continue;
                                }
                            }
                            // A pulse with nothing queued also lands here; the next pass then runs
                            // the connection checks above.
                            if (_MessageQueue.Count == 0) //Timed Out.
                                continue;

                            if (!IsServerConnected || !IsUsbConnected)
                            {
                                _state = DeviceConnectionStateEnum.DisconnectingServer;
                                continue;
                            }
                            // Peek rather than Dequeue: a message leaves the queue only after it
                            // was sent. One that throws is not dequeued, and the state moves to
                            // DisconnectingServer, whose cleanup empties the queue.
                            MessageDetail msg = _MessageQueue.Peek();
                            try
                            {
                                switch (msg.Direction)
                                {
                                    case MessageDetail.MessageDirection.ToServer:
                                        _iDeviceMessageCount++;
                                        // A 0x11 message from the device is also parsed into
                                        // VersionInfo before being forwarded unchanged.
                                        if (msg.MessageType == 0x11)
                                        {
                                            GetVersionInformation(msg);
                                        }
                                        // F1, F3 and F4 are excluded outright, and other F types
                                        // such as F5 pass the test but map to NotAStream. So only
                                        // FD, FE and FF bodies reach UpdateTransferDetails. For
                                        // example, a 64-byte FD body adds 64 to a matching Data
                                        // upload record that has room.
                                        if ((msg.MessageType & 0xF0) == 0xF0 && (msg.MessageType != (byte)SyncMessageEnum.SetTransferDetails && msg.MessageType != (byte)SyncMessageEnum.OpenUrl && msg.MessageType != (byte)SyncMessageEnum.NotifyIdleState))
                                        {
                                            TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum stream = GetTripTrackerStreamEnum((SyncMessageEnum)msg.MessageType);
                                            if (stream != TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.NotAStream)
                                            {
                                                UpdateTransferDetails(stream, msg.Body == null ? 0 : msg.Body.Length, true, null);
                                            }
                                        }
                                        _serverConn.SendMessage(msg.MessageType, msg.Body);
                                        // Once a 0x13 message is sent the pump stops relaying and
                                        // switches to WaitingForReset. The new record counts 10
                                        // units as a download on NotAStream, matching the
                                        // per-second updates made there. Messages queued meanwhile
                                        // are dropped by the teardown that follows the wait.
                                        if (msg.MessageType == 0x13)
                                        {
                                            _TransferDetail = new TransferDetail() { BytesTransferred = 0, ExpectedSize = DEVICE_FIRMWARE_UPDATE_WAIT_TIMER, IsUpload = false, Stream = TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.NotAStream };
                                            UpdateTransferDetails(TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.NotAStream, 0, false, "GPS Log Book updated. Waiting for reset...");
                                            _state = DeviceConnectionStateEnum.WaitingForReset;
                                            _lastFirmwareUpdate = DateTime.Now;
                                        }
                                        break;
                                    case MessageDetail.MessageDirection.ToDevice:
                                        _iServerMessageCount++;
                                        if ((msg.MessageType & 0xF0) == 0xF0)// If we are within our message range(it's not sometime else like an RTS packet)
                                        {
                                            TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum stream = GetTripTrackerStreamEnum((SyncMessageEnum)msg.MessageType);
                                            // A ToDevice F type other than FD, FE or FF has no
                                            // device stream, so it fails the message and ends the
                                            // session through DisconnectingServer.
                                            if (stream == TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.None || stream == TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.NotAStream)
                                                throw new Exception("Invalid stream.");
                                            _device.Write(stream, msg.Body, 0, msg.Body.Length);//Application should not have access to send file-system, config, software streams.
                                            // Download progress uses the same record as uploads
                                            // but adds only while its IsUpload is false.
                                            UpdateTransferDetails(stream, msg.Body == null ? 0 : msg.Body.Length, false, null);
                                        }
                                        else
                                        {
                                            // Any other type is framed by CreateMessage and
                                            // written to the Control stream. For example, a 3-byte
                                            // body goes out as the header followed by those 3
                                            // bytes.
                                            SendDeviceMessage(msg.MessageType, msg.Body);
                                        }
                                        break;
                                    default:    //This should never happen
                                        throw new Exception("Invalid Message direction!");
                                }
                                _MessageQueue.Dequeue();
                            }
                            catch (Exception ex)
                            {
                                Log(LogLevel.Error, string.Format("MessagePumpError State={0}: {1}", _state, ex.Message));
                                _state = DeviceConnectionStateEnum.DisconnectingServer;
                            }
                        }
                        continue;

                    case DeviceConnectionStateEnum.WaitingForReset:
                        // Leaves after DEVICE_FIRMWARE_UPDATE_WAIT_TIMER seconds, or at once if no
                        // start time is set. Neither USB nor network is checked in this state, so
                        // an unplug is acted on only when the wait ends.
                        if (!_lastFirmwareUpdate.HasValue || ((DateTime.Now - _lastFirmwareUpdate.Value).TotalSeconds >= DEVICE_FIRMWARE_UPDATE_WAIT_TIMER))
                        {
                            _state = DeviceConnectionStateEnum.DisconnectingServer;
                            continue;
                        }
                        //Update the progress bar every sec
                        if (_TransferDetail.BytesTransferred < (DateTime.Now - _lastFirmwareUpdate.Value).TotalSeconds)
                        { 
                            UpdateTransferDetails(TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.NotAStream, 1, false, "");
                        }
                        // Checking the clock about twice a second keeps each one-unit step within
                        // half a second of its second mark.
                        Thread.Sleep(490);
                        continue;
                }
                // Only WaitingForHIDDevice and WaitingForNetwork reach this wait; every other case
                // continues the loop.
                _MessageEventWaitHandle.WaitOne();
            }
        }
        /// <summary>
        /// Parses only a body of exactly 23 bytes into the shared VersionInfo and then asks the UI
        /// to refresh. A parse exception is swallowed and no UI notice is sent.
        /// </summary>
        private void GetVersionInformation(MessageDetail msg)
        {
            if (msg.Body != null && msg.Body.Length == 23)
            {
                try
                {
                    VersionInfo.FromBuffer(msg.Body, 0);
                    UpdateVersionInfo();    // Notify UI of a change.
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Frames the body and writes it to the Control stream synchronously on the calling thread,
        /// which here is the pump.
        /// </summary>
        private void SendDeviceMessage(byte messageType, byte[] body)
        {
            byte[] message = CreateMessage(messageType, body);
            _device.Write(TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Control, message, 0, message.Length);
        }
        /// <summary>
        /// Lays out sync char 1, sync char 2, type and body length, then the body at offset
        /// MESSAGE_HEADERLENGTH. A null body becomes empty, giving a header-only message. A body
        /// over 251 bytes throws, so Convert.ToByte below never overflows.
        /// </summary>
        private byte[] CreateMessage(byte messageType, byte[] messageBody)
        {
            if (messageBody == null)
                messageBody = new byte[0];
            if (messageBody.Length > 251)
                throw new Exception(string.Format("Messagebody for message[0x{0:X2}] to large.", messageType));

            byte messageBodySize = Convert.ToByte(messageBody.Length);
            byte[] message = new byte[DeviceStreamProcessor.MESSAGE_HEADERLENGTH + messageBodySize];
            message[0] = DeviceStreamProcessor.MESSAGE_SYNC_CHAR1;
            message[1] = DeviceStreamProcessor.MESSAGE_SYNC_CHAR2;
            message[2] = messageType;   //Message Type
            message[3] = messageBodySize;

            //See if there is a body
            if (messageBodySize > 0)
            {
                Array.Copy(messageBody, 0, message, DeviceStreamProcessor.MESSAGE_HEADERLENGTH, messageBodySize);
            }

            return message;
        }
        /// <summary>
        /// Runs when readers start for a new session and when a session is torn down while the
        /// device is still open.
        /// </summary>
        private void SendDeviceResetMessage()
        {
            //Send a message to the firmware timeout until it resets the device and reconnects.
            _device.Reset();
        }
        /// <summary>
        /// Drains the queue under the lock and re-enqueues only non-ToServer messages, in their
        /// original order. For ToServer, ToDevice, ToServer, ToDevice, the queue ends as the two
        /// ToDevice messages and the log reports 2 discarded.
        /// </summary>
        private void ClearToServerMessagesFromQueue()
        {
            lock (_MessageQueue)
            {
                if (_MessageQueue.Count > 0)
                {
                    Queue<MessageDetail> reservedMessages = new Queue<MessageDetail>(_MessageQueue.Count);
                    int iCount = 0;
                    while (_MessageQueue.Count > 0)
                    {
                        MessageDetail msg = _MessageQueue.Dequeue();
                        if (msg.Direction != MessageDetail.MessageDirection.ToServer)
                        {
                            reservedMessages.Enqueue(msg);
                        }
                        else
                        {
                            iCount++;
                        }
                    }
                    while (reservedMessages.Count > 0)
                    {
                        _MessageQueue.Enqueue(reservedMessages.Dequeue());
                    }

                    LogFormat(LogLevel.Verbose, "{0} device messages discarded.", iCount);
                }
            }
        }
        public void Close()
        {
        }

        /// <summary>
        /// Opens the device at _DevicePath, creating the wrapper on first use or after a failed
        /// open or a disconnect. On success it wakes the pump from WaitingForHIDDevice. On failure
        /// the wrapper is dropped so the next call starts fresh. Exceptions are only logged, and
        /// the pump stays where it was.
        /// </summary>
        internal void UsbConnect()  //HID Connect
        {
            LogFormat(LogLevel.Info, "DevConn: Device connected [{0}]", _DevicePath);
            try
            {
                if (_device == null)
                {
                    _device = new TripTrackerHidDeviceLinear();
                    _device.RTSPacketMismatch += Device_RTSPacketMismatch;
                }
                
                if (_device.OpenDevice(_DevicePath))
                {
                    _MessageEventWaitHandle.Set();      //Start state machine.
                }
                else
                {
                    LogFormat(LogLevel.Error, "Failed to open device[{0}].", _DevicePath);
                    _device.RTSPacketMismatch -= Device_RTSPacketMismatch;
                    _device = null;
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "Error on USB connection. " + ex.ToString());
            }
        }
        /// <summary>
        /// Logging only; a mismatch changes neither the state nor the queue.
        /// </summary>
        private void Device_RTSPacketMismatch(TripTrackerHidDeviceLinear sender, int previousPacketCount, int currentPacketCount)
        {
            LogFormat(LogLevel.Warning, "RTS Packet count mismatch. Counted {0} and expected {1}.", currentPacketCount, previousPacketCount);
        }

        /// <summary>
        /// Runs and blocks on the caller's thread. It stops the reader and disconnects and drops
        /// the device, then wakes the pump both ways: a queue pulse for Connected and the event for
        /// the parked states. It then waits for the pump to reach Disconnected or
        /// WaitingForHIDDevice and updates the UI.
        /// </summary>
        internal void UsbDisconnect()   // HID Disconnect
        {
            LogFormat(LogLevel.Info, "DevConn: Device disconnected [{0}]", _DevicePath);
            StopDeviceReaders();

            if (_device != null)
            {
                _device.RTSPacketMismatch -= Device_RTSPacketMismatch;
                _device.DisconnectDevice();
                _device = null;
            }
            lock (_MessageQueue)
            {
                Monitor.PulseAll(_MessageQueue);
            }
            _MessageEventWaitHandle.Set();
            // Polls once a second, up to 1000 times. A pump in WaitingForReset keeps this loop
            // polling until its 10-second wait ends.
            for (int i = 0; i < 1000; i++)
            {
                if (_state == DeviceConnectionStateEnum.Disconnected)
                    break;
                if (_state == DeviceConnectionStateEnum.WaitingForHIDDevice)
                    break;
                Thread.Sleep(1000);
            }

            //Synchronize with the main thread to update the display.
            if (_SyncContext != null && _environment != null)
            {
                // Send runs the delegate synchronously, so this method returns only after the UI
                // has the new status and the disconnect notice.
                _SyncContext.Send(delegate
                {
                    _environment.ConnectionStatus(this, IsUsbConnected, IsServerConnected);
                    _environment.PostMessage("Connection", string.Format("{0} Disconnected.", Settings.DeviceName));
                }, null);
            }
        }
        /// <summary>
        /// True only while a wrapper exists and reports the device connected; the pump checks it in
        /// almost every state.
        /// </summary>
        public bool IsUsbConnected
        { 
            get { return (_device != null && _device.IsDeviceConnected);} 
        }
        public bool IsServerConnected
        {
            get { return _serverConn != null && _serverConn.Connected; }
        }

        #endregion
        #region Non-Member Methods
        /// <summary>
        /// Maps only FD, FE and FF to device streams and throws for every other type, where
        /// GetTripTrackerStreamEnum returns NotAStream instead.
        /// </summary>
        TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum GetTripTrackerStream(SyncMessageEnum streamType)
        {
            switch (streamType)
            {
                case SyncMessageEnum.DeviceData: return TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Data;
                case SyncMessageEnum.ReservedData: return TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Reserved;
                case SyncMessageEnum.DebugData: return TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Debug;
            }
            throw new Exception(string.Format("Invalid Stream[{0}].", streamType));
        }
        #endregion

        #region Declarations - Objects
        /// <summary>
        /// Filled in place by GetVersionInformation, so it holds the last 23-byte version body the
        /// device sent.
        /// </summary>
        public VersionDataMessage VersionInfo { get; } = new VersionDataMessage();
        #endregion
        #region Private Methods

        private class DeviceStreamBuffer
        {
            public SyncMessageEnum StreamType { get; set; }
            public byte[] Buffer { get; set; }
            public Stream Stream { get; set; }
        }

        /// <summary>
        /// Called right after the server opens. It resets the device, enables its Data stream,
        /// starts input report reading and creates the read thread. A new thread is made only when
        /// _DeviceReadThread is null, which StopDeviceReaders ensures on teardown.
        /// </summary>
        private void SetupDeviceReaders()
        {
            SendDeviceResetMessage();
            _device.SetStreamEnabled(TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Data, true);
            _device.StartReadingInputReports();
            if (_DeviceReadThread == null)
            {
                _DeviceReadThread = new Thread(ReadDeviceStream);
                _DeviceReadThread.IsBackground = true;
                _DeviceReadThread.Name = "DeviceConnManagerDeviceReadThread";
                _DeviceReadThread.Start();
            }
        }

        private void StopDeviceReaders()
        {
            // Taken and cleared in one step, as the pump and an unplug can both get here at once.
            Thread readThread = Interlocked.Exchange(ref _DeviceReadThread, null);
            if (readThread != null)
            {
                // ReadDeviceStream rethrows the resulting ThreadAbortException rather than logging
                // it as a read error.
                readThread.Abort();
            }
        }

        /// <summary>
        /// Gaining the network wakes a pump parked in WaitingForNetwork. Losing it pulses the queue
        /// so a Connected pump leaves its wait and sees IsNetworkAvailable false. Other states
        /// notice on their own next check.
        /// </summary>
        internal void NetworkAvailabilityChanged(bool isAvailable)
        {
            if (isAvailable)
            {
                if (_state == DeviceConnectionStateEnum.WaitingForNetwork)
                {
                    _MessageEventWaitHandle.Set();      //Start state machine.
                }
            }
            else
            {
                if (_state == DeviceConnectionStateEnum.Connected)
                {
                    //Wake it up so it can disconnect.
                    lock (_MessageQueue)
                    {
                        Monitor.PulseAll(_MessageQueue);
                    }
                }
            }

        }
        /// <summary>
        /// Only a drop matters. It wakes a Connected pump so its IsServerConnected check moves it
        /// to DisconnectingServer, and the pump drives any reconnect itself.
        /// </summary>
        private void ServerConn_ConnectionStatusChanged(bool connected)
        {
            if (!connected)
            {
                if (_state == DeviceConnectionStateEnum.Connected)
                {
                    //Wake it up so it can disconnect.
                    lock (_MessageQueue)
                    {
                        Monitor.PulseAll(_MessageQueue);
                    }
                }
            }
        }
        /// <summary>
        /// Logging only; the pump learns of server failures through its IsServerConnected checks
        /// and OpenSynchronously.
        /// </summary>
        private void ServerConn_ExceptionOccured(string source, string message, Exception ex)
        {
            LogFormat(LogLevel.Error, "{3}:ServerConnectionError[{0}] - {1} = {2}", source, message, ex.Message, Thread.CurrentThread.Name);
        }
        /// <summary>
        /// Dispatches a server message. F types are handled here, mostly by queuing a reply of the
        /// same type whose one-byte body is 0x00 on success, 0x01 on error or no support, and 0x02
        /// for rejected or unknown requests. FD to FF bodies and all non-F types are queued for the
        /// device. Everything is only queued, and the pump sends it only in Connected.
        /// </summary>
        private void ServerConn_MessageReceived(byte messageType, int bodyStartIndex, int bodyLength, byte[] buffer)
        {
            if ((messageType & 0xF0) == 0xF0)
            {
                try
                {
                    switch ((SyncMessageEnum)messageType)
                    {
                        case SyncMessageEnum.OpenUrl:
                            //Open the url with system process.
                            string url = null;
                            // If decoding or Process.Start throws, the URL, when decoded, is shown
                            // to the user instead, and the server gets 0x01.
                            try
                            {
                                // The body is read as ASCII and opened only when it parses as an
                                // absolute http or https URI. A mailto link, for example, is
                                // answered 0x02 and not opened.
                                url = ASCIIEncoding.ASCII.GetString(buffer, bodyStartIndex, bodyLength);
                                LogFormat(LogLevel.Info, "Got URL: {0}", url);
                                Uri uri;
                                if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                                {
                                    Process.Start(uri.AbsoluteUri);
                                    SendMessageToServer(messageType, 0x00);
                                }
                                else
                                {
                                    SendMessageToServer(messageType, 0x02);
                                }
                            }
                            catch { if (url != null) { PresentURL("Could not automatically open URL.\r\nPlease copy the following link into your browser and open it.", url); } SendMessageToServer(messageType, 0x01); }
                            break;
                        case SyncMessageEnum.SyncAppVersion:
                            string syncAppVersion = "WIN" + AutoUpdate.CurrentVersion.ToString();
                            byte[] responseBody = new byte[syncAppVersion.Length + 1];
                            ASCIIEncoding.ASCII.GetBytes(syncAppVersion, 0, syncAppVersion.Length, responseBody, 1);
                            responseBody[0] = 0x00;//Ack

                            SendMessageToServer(messageType, responseBody);
                            break;
                        case SyncMessageEnum.SyncAppUpdate:
                            string download = ASCIIEncoding.ASCII.GetString(buffer, bodyStartIndex, bodyLength);
                            // The body is treated as a download link. It is shown to the user only
                            // when the last auto-update failed and the last check is more than 2
                            // days old; otherwise a new check runs. Either way the server gets
                            // 0x00.
                            if (AutoUpdate.AutoUpdateRecentlyFailed && (DateTime.Now - AutoUpdate.LastCheckedForUpdate).TotalDays > 2)
                            {
                                PresentURL("A newer version of the sync application is available.\r\nPlease download it from the link below.", download);
                            }
                            else
                            {
                                AutoUpdate.Check(true);
                            }
                            SendMessageToServer(messageType, 0x00);
                            break;
                        case SyncMessageEnum.EnableDisableStream: //To support streams other than[Data(4), Debug(5)]. And possible additional args 
                            SendMessageToServer(messageType, 0x01);//It is not supported at this time.
                            break;
                        case SyncMessageEnum.SetTransferDetails:
                            SetTransferDetailsRequest request = new SetTransferDetailsRequest();
                            // IsUpload is true when the request's direction is ToServer. The
                            // record starts at zero bytes, and the zero-length update below only
                            // pushes the request's message to the progress display.
                            request.FromBuffer(buffer, bodyStartIndex, bodyLength);
                            _TransferDetail = new TransferDetail() { BytesTransferred = 0, ExpectedSize = request.DataLength, IsUpload = request.Direction == SetTransferDetailsRequest.DirectionEnum.ToServer, Stream = request.GetTripTrackerStream() };
                            SendMessageToServer(messageType, 0x00);
                            UpdateTransferDetails(request.GetTripTrackerStream(), 0, request.Direction == SetTransferDetailsRequest.DirectionEnum.ToServer, request.Message);
                            break;
                        case SyncMessageEnum.NotifyIdleState:
                            // The acknowledgement is queued first; NotifyIdle only posts the
                            // notice to the UI context.
                            SendMessageToServer(messageType, 0x00);
                            NotifyIdle();
                            break;
                        case SyncMessageEnum.DeviceData:
                            // Stream data is queued for the device only while the session is
                            // Connected and the device is open; otherwise it is dropped without a
                            // reply.
                            if (IsUsbConnected && _device != null && (_state == DeviceConnectionStateEnum.Connected))
                            {
                                SendMessageToDevice(messageType, buffer, bodyStartIndex, bodyLength);
                            }
                            break;
                        case SyncMessageEnum.ReservedData:
                            if (IsUsbConnected && _device != null && (_state == DeviceConnectionStateEnum.Connected))
                            {
                                SendMessageToDevice(messageType, buffer, bodyStartIndex, bodyLength);
                            }
                            break;
                        case SyncMessageEnum.DebugData:
                            if (IsUsbConnected && _device != null && (_state == DeviceConnectionStateEnum.Connected))
                            {
                                SendMessageToDevice(messageType, buffer, bodyStartIndex, bodyLength);
                            }
                            break;
                        default:
                            // Unknown F types get 0x02 and an error log entry.
                            SendMessageToServer(messageType, 0x02);
                            LogFormat(LogLevel.Error, "Unknown Sync message detected = 0x{0:X2}", messageType);
                            break;
                    }
                }
                catch (Exception ex)
                { 
                    // Any exception in the handlers above is answered with 0x01.
                    SendMessageToServer(messageType, 0x01);
                    LogFormat(LogLevel.Error, "Error processing sync message[0x{0:X2}] from server. {1}", messageType, ex);
                }
            }
            else
            {
                try
                {
                    // Non-F types are relayed when the device is open and dropped otherwise.
                    // Failures are only logged, with no reply to the server.
                    if (_device != null && IsUsbConnected)
                    {
                        SendMessageToDevice(messageType, buffer, bodyStartIndex, bodyLength);
                    }
                }
                catch (Exception ex)
                {
                    LogFormat(LogLevel.Error, "Error processing device message[0x{0:X2}] from server. {1}", messageType, ex);
                }
            }
        }
        /// <summary>
        /// Adds length only when a record exists, its direction and stream match, and the new total
        /// stays within ExpectedSize; otherwise nothing changes and nothing is posted. With
        /// ExpectedSize 1000 and 900 counted, a 200-byte chunk is ignored and the count stays 900.
        /// The posted delegate reads _TransferDetail when it runs, so it shows the values current
        /// at that moment.
        /// </summary>
        private void UpdateTransferDetails(TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum stream, int length, bool isUpload, string displayMessage)
        {
            if (_TransferDetail != null && _TransferDetail.IsUpload == isUpload && _TransferDetail.Stream == stream  && _TransferDetail.ExpectedSize >= _TransferDetail.BytesTransferred + length)
            {
                _TransferDetail.BytesTransferred += length;
                if (_SyncContext != null && _environment != null)
                {
                    _SyncContext.Post((state) =>
                    {
                        _environment.UpdateProgressBar(this, _TransferDetail.IsUpload, _TransferDetail.BytesTransferred, _TransferDetail.ExpectedSize, displayMessage);
                    }, null);
                }
            }
        }

        /// <summary>
        /// Posts a message and a URL to the user through the UI context; used when a link or an
        /// update is not opened automatically.
        /// </summary>
        private void PresentURL(string message, string url)
        {
            if (_SyncContext != null)
            {
                _SyncContext.Post((state) =>
                {
                    _environment.PostMessage(message, url);
                }, null);
            }
        }
        /// <summary>
        /// Posts a version-change notice; GetVersionInformation calls it after VersionInfo is
        /// refreshed.
        /// </summary>
        private void UpdateVersionInfo()
        {
            if (_SyncContext != null && _environment != null)
            {
                _SyncContext.Post((state) =>
                {
                    _environment.NotifyVersionUpdate(this);
                }, null);
            }
        }
        /// <summary>
        /// Mutable progress for one stream and direction; BytesTransferred grows through
        /// UpdateTransferDetails up to ExpectedSize.
        /// </summary>
        private class TransferDetail
        {
            public TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum Stream { get; set; }
            public int ExpectedSize { get; set; }
            public int BytesTransferred { get; set; }
            public bool IsUpload { get; set; }
        }
        private void NotifyIdle()
        {
            if (_SyncContext != null && _environment != null)
            {
                _SyncContext.Post((state) =>
                {
                    _environment.NotifyIdle(this);
                }, null);
            }
        }
        /// <summary>
        /// Queues a reply whose body is the single status byte.
        /// </summary>
        private void SendMessageToServer(byte messageType, byte data)
        {
            SendMessageToServer(messageType, new byte[] { data });
        }
        /// <summary>
        /// Copies the slice so the queued message owns its own array, independent of later writes
        /// to the source buffer.
        /// </summary>
        private void SendMessageToServer(byte messageType, byte[] buffer, int offset, int length)
        {
            byte[] body = new byte[length];
            Array.Copy(buffer, offset, body, 0, length);
            SendMessageToServer(messageType, body);
        }
        private void SendMessageToServer(byte messageType, byte[] body)
        {
            PostMessage(MessageDetail.MessageDirection.ToServer, messageType, body);
        }
        private void SendMessageToDevice(byte messageType, byte data)
        {
            SendMessageToDevice(messageType, new byte[] { data });
        }
        private void SendMessageToDevice(byte messageType, byte[] buffer, int offset, int length)
        {
            byte[] body = new byte[length];
            Array.Copy(buffer, offset, body, 0, length);
            SendMessageToDevice(messageType, body);
        }
        private void SendMessageToDevice(byte messageType, byte[] body)
        {
            PostMessage(MessageDetail.MessageDirection.ToDevice, messageType, body);
        }
        /// <summary>
        /// The single entry point to the queue: it enqueues under the lock, then PulseAll wakes a
        /// Connected pump waiting in Monitor.Wait at once.
        /// </summary>
        private void PostMessage(MessageDetail.MessageDirection messageDirection, byte messageType, byte[] body)
        {
            lock (_MessageQueue)
            {
                MessageDetail msg = new MessageDetail() { Direction = messageDirection, MessageType = messageType, Body = body };
                _MessageQueue.Enqueue(msg);
                LogFormat(LogLevel.Verbose, "POSTING:{0}", msg);
                Monitor.PulseAll(_MessageQueue);
            }
        }
        /// <summary>
        /// Drops queued messages in both directions; DisconnectingServer calls it when a session is
        /// torn down.
        /// </summary>
        private void ClearMessageQueue()
        {
            lock (_MessageQueue)
            {
                _MessageQueue.Clear();
            }
        }
        /// <summary>
        /// Forwards one device message to the server queue, logging any failure rather than
        /// rethrowing it.
        /// </summary>
        private void DeviceMessageReceived(byte messageType, int bodyStartIndex, int bodyLength, byte[] buffer)
        {
            try
            {
                SendMessageToServer(messageType, buffer, bodyStartIndex, bodyLength);
            }
            catch (Exception ex)
            {
                LogFormat(LogLevel.Error, "{2}:Error processing message[0x{0:X2}] from device. {1}", messageType, ex.Message, Thread.CurrentThread.Name);
            }
        }

        /// <summary>
        /// Body of the device read thread, which loops on _device.Read. Control-stream bytes are
        /// fed to a MessageStreamBuffer that reassembles framed messages, and each complete one is
        /// queued for the server under its own type. Data, Reserved and Debug chunks are queued
        /// raw, tagged FD, FE or FF. An unknown stream or any read error ends the thread with a log
        /// entry.
        /// </summary>
        private void ReadDeviceStream()
        {
            try
            {

                var buffer = new MessageStreamBuffer(4096);
                byte[] deviceBuffer = new byte[2000]; //Single device connection, only one listening thread.

                while(true)
                {
                    TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum stream;
                    // Read reports the stream and fills deviceBuffer; a zero length queues
                    // nothing, and the loop reads again.
                    int length = _device.Read(out stream, out deviceBuffer, 0, deviceBuffer.Length);
                    if (length != 0)
                    {
                        switch (stream)
                        {
                            case TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Control: //Control
                                buffer.Write(deviceBuffer, 0, length);
                                // One write can complete more than one message, so the buffer is
                                // drained until it holds no complete message.
                                while (buffer.HasCompleteMessage())    //Process current messages in the buffer.
                                {
                                    byte messageType;
                                    byte[] messageBody;
                                    if (buffer.GetMessage(out messageType, out messageBody))
                                    {
                                        SendMessageToServer(messageType, messageBody);
                                    }
                                }
                                break;
                            case TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Data: //Data
                                SendMessageToServer((byte)SyncMessageEnum.DeviceData, deviceBuffer, 0, length);
                                break;
                            case TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Reserved: //Reserved
                                SendMessageToServer((byte)SyncMessageEnum.ReservedData, deviceBuffer, 0, length);
                                break;
                            case TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Debug: //Debug
                                SendMessageToServer((byte)SyncMessageEnum.DebugData, deviceBuffer, 0, length);
                                break;
                            default:
                                throw new Exception("Unknown stream encountered. " + stream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // ThreadAbortException comes from StopDeviceReaders and is rethrown instead of
                // being logged as an error.
                if (ex is ThreadAbortException)
                    throw;
                LogFormat(LogLevel.Error, "Error on device reader thread:{0}", ex.Message);
            }
        }
        /// <summary>
        /// Formats the message and logs it at the given level; with no logger, it neither formats
        /// nor logs.
        /// </summary>
        private void LogFormat(LogLevel logLevel, string message, params object[] data)
        {
            if (_log != null)
                _log.Log(logLevel, string.Format(message, data));
        }
        private void Log(LogLevel logLevel, string message)
        {
            if (_log != null)
                _log.Log(logLevel, message);
        }
        /// <summary>
        /// Maps the three stream-carrying sync types to device streams and every other type to
        /// NotAStream, so callers test the result instead of catching an exception.
        /// </summary>
        private static TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum GetTripTrackerStreamEnum(SyncMessageEnum syncMessage)
        {
            switch (syncMessage)
            {
                case SyncMessageEnum.DeviceData: return TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Data;
                case SyncMessageEnum.ReservedData: return TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Reserved;
                case SyncMessageEnum.DebugData: return TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Debug;
                default: return TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.NotAStream;//All we care about here are the streams.
            }
        }
        #endregion
    }

}

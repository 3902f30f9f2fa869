/*
 * Runs a background worker thread that takes device commands from a queue one at a time, turns
 * each into one or more framed request packets, waits for the device's reply and reports every
 * outcome on the UI dispatcher. Callers queue work with AddCommand, ForceCommand and
 * DeleteCommand, all under the list's SyncRoot lock, and a ManualResetEvent wakes ComProcess while
 * the queue has items. Every framed exchange goes through SendDataDescriptor. It stamps a CRC,
 * sends, reads a header and then a payload, resyncs and retries, and hands console or status
 * packets it did not ask for straight to listeners. A HELO has to run first, because it derives
 * sessionId and stores the random bytes that CHANGE_PASSWORD reuses; every later packet carries
 * that sessionId and a fresh packet id. Data moves between the UI and the worker through plain
 * fields and properties such as ConfigBuilder, FileBuilder and the console buffers, which the
 * worker reads or replaces while it handles a command.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using System.Diagnostics;

namespace Remoter
{
    /// <summary>
    /// Owns one worker thread for its whole life. The constructor starts the thread, and the thread
    /// returns only after COM_CMD_EXIT has been taken from the queue and handled.
    /// </summary>
    public class CommunicationHandler
    {
        /// <summary>
        /// Outcome passed to CommandFinishedEvent. Most values mirror an AckPayload status sent by
        /// the device. The rest are raised here when a reply is missing, has the wrong type or ids,
        /// or fails its own CRC check.
        /// </summary>
        public enum CommandStatus
        {
            OK,
            /// <summary>
            /// Reported once for each received page of GET_CONFIG, GET_EVENTLIST, GET_FILELIST or
            /// GET_FILE, and once for each accepted piece of a CONFIG or FILE upload, before the
            /// final OK.
            /// </summary>
            OK_PARTIALLY,
            /// <summary>
            /// Raised in two cases: the device acks with ACK_STATUS_CRC_ERROR, or the reply
            /// received here fails IsValidCrc.
            /// </summary>
            CRC_ERROR,
            /// <summary>
            /// Used when a reply has the wrong type, does not echo the request's session and packet
            /// id, or holds an unexpected payload class. CSD_CONNECT also uses it when any AT step
            /// fails.
            /// </summary>
            RESPONSE_ERROR,
            /// <summary>
            /// Reported when SendDataDescriptor returns null after using up its tries without
            /// flagging isConnectionError. AT_CHECK also uses it when the modem does not answer as
            /// expected.
            /// </summary>
            CONNECTION_ERROR,
            /// <summary>
            /// Reported when SendDataDescriptor flagged isConnectionError, which happens only when
            /// a header read from the connector returned null.
            /// </summary>
            DEVICE_CONNECTION_ERROR,
            MISSING_AUTHENTATION,
            INVALID_SESSION_ID,
            DATA_ERROR,
            /// <summary>
            /// Produced only by GET_CONFIG and COMPARE_CONFIG, from an ack that carries
            /// ACK_STATUS_NO_CONFIG.
            /// </summary>
            NO_CONFIG,
            /// <summary>
            /// Produced only by CHECK_GPRS_PW and SIMPIN, from an ack that carries
            /// ACK_STATUS_WRONG_PW.
            /// </summary>
            WRONG_PW
        }

        /// <summary>
        /// Selects the base reply timeout in SendDataDescriptor: ComTimeoutMS for USB,
        /// ModemTimeoutMS for MODEM and InternetTimeoutMS for INTERNET.
        /// </summary>
        public enum ConnectionTypes
        {
            USB,
            MODEM,
            INTERNET
        }

        /// <summary>
        /// Items of the work queue. The switch in ComProcess turns each into a request. Some values
        /// also serve just to label a result in CommandFinishedEvent, as COM_CMD_PASSWORD_HASH does
        /// for the second step of HELO.
        /// </summary>
        public enum ComCommand
        {
            /// <summary>
            /// Makes ComProcess leave both of its loops. ForceCommand accepts it even when the
            /// connector reports not connected, so the worker can still be stopped then.
            /// </summary>
            COM_CMD_EXIT,
            /// <summary>
            /// Starts authentication: sessionId is reset to 0, a random-number reply is requested,
            /// and then the password hash is sent under a newly derived session id.
            /// </summary>
            COM_CMD_HELO,
            /// <summary>
            /// The outcome of HELO's password step is reported under this value, not under
            /// COM_CMD_HELO.
            /// </summary>
            COM_CMD_PASSWORD_HASH,
            COM_CMD_CHANGE_PASSWORD,
            COM_CMD_NEED_REMOTER_UPDATE,
            COM_CMD_CONFIG,
            COM_CMD_GET_CONFIG,
            COM_CMD_COMPARE_CONFIG,
            /// <summary>
            /// Writes a fixed string straight to the connector, with no framing, no reply read and
            /// no CommandFinished report.
            /// </summary>
            COM_CMD_FAKE_PACKET,
            COM_CMD_KEEP_ALIVE,
            COM_CMD_GET_CONSOLE,
            COM_CMD_CONSOLE,
            COM_CMD_GET_EVENTLIST,
            /// <summary>
            /// Runs the same paging exchange as COM_CMD_GET_EVENTLIST but asks for MaxEvents items
            /// per request instead of 10.
            /// </summary>
            COM_CMD_GET_EVENTLIST2,
            COM_CMD_GET_FILELIST,
            COM_CMD_GET_FILE,
            COM_CMD_FILE,
            COM_CMD_GET_STATUS,
            COM_CMD_STOP_ALARMS,
            /// <summary>
            /// Handled in the same case as STOP_ALARMS. It only sets the erase flag of
            /// StopAlarmPayload, and its result is reported as COM_CMD_STOP_ALARMS.
            /// </summary>
            COM_CMD_ERASE_EVENT_LIST,
            COM_CMD_SYNC_DATETIME,
            COM_CMD_CSD_CONNECT,
            COM_CMD_CSD_DISCONNECT,
            COM_CMD_INVERT_RELAY,
            /// <summary>
            /// Plain modem probe with AT. AddCommand accepts it even when the connector reports not
            /// connected.
            /// </summary>
            COM_CMD_AT_CHECK,
            COM_CMD_CHECK_GPRS_PW,
            /// <summary>
            /// Batched form of COM_CMD_FILE that sends up to 8 packets per round; its results are
            /// reported under COM_CMD_FILE.
            /// </summary>
            COM_CMD_BULK_FILE,
            COM_CMD_SIMPIN,
        }

        /// <summary>
        /// Signature of CommandFinishedEvent. packetId is the id of the request or of the reply
        /// involved. It is 0 for AT-level commands that send no framed packet, and for a CONFIG
        /// upload with no payloads.
        /// </summary>
        public delegate void CommandFinishedEventHandler(ComCommand cmd, CommandStatus cmdStatus, byte packetId);
        public delegate void CommunicationLogEventHandler(string log);

        /// <summary>
        /// Raised on the dispatcher thread through CommandFinished. Dispatcher.Invoke is
        /// synchronous, so the worker thread blocks until every handler has returned.
        /// </summary>
        public event CommandFinishedEventHandler CommandFinishedEvent;
        /// <summary>
        /// Raised on the dispatcher thread through Log, with the resync and timeout messages that
        /// SendDataDescriptor produces.
        /// </summary>
        public event CommunicationLogEventHandler CommunicationLogEvent;

        /// <summary>
        /// Base reply timeout in milliseconds for USB. SendDataDescriptor raises it to the larger
        /// of this value and any per-command minimum. AT_CHECK also passes it as its AT timeout.
        /// </summary>
        const int ComTimeoutMS = 1000;
        /// <summary>
        /// Base reply timeout for MODEM connections, and the default timeout of SendAtCommand.
        /// </summary>
        const int ModemTimeoutMS = 8000;
        /// <summary>
        /// Base reply timeout for INTERNET connections, so one try over the internet can wait up to
        /// a minute for a header.
        /// </summary>
        const int InternetTimeoutMS = 60000;

        /// <summary>
        /// Written to the connector whenever a reply header or payload cannot be read or parsed,
        /// before the next try is made.
        /// </summary>
        Byte[] RemoteSyncBytes = { 0x55, 0xAA, 0x7E, 0xA5, 0x5A, 0x7E, 0xAA, 0x55 };
        Random random = new Random(0);
        /// <summary>
        /// Set by AddCommand and ForceCommand. ComProcess resets it when it takes the last queued
        /// command, so the worker blocks in WaitOne only while the queue is empty.
        /// </summary>
        ManualResetEvent comWait = new ManualResetEvent(false);
        /// <summary>
        /// Session id written into every request header and compared against every reply. HELO
        /// resets it to 0 and then sets it to the XOR of the random bytes and the password hash. A
        /// rejected password leaves the computed value in place.
        /// </summary>
        Byte sessionId = 0;
        /// <summary>
        /// Next id handed out by GetNextPacketId. Each request gets its own id, and a reply is
        /// matched to its request by that id.
        /// </summary>
        Byte nextPacketId = 1;
        /// <summary>
        /// Password that HELO hashes with the device's random bytes. It is set through the
        /// write-only Password property.
        /// </summary>
        String password = "1111";
        /// <summary>
        /// PIN sent by COM_CMD_SIMPIN; it is null until SimPin is set.
        /// </summary>
        String simPin = null;
        /// <summary>
        /// The worker only clears this flag, once a SIMPIN exchange ends, whatever its outcome. It
        /// is set only from outside, through IsWaitingForSimCheck.
        /// </summary>
        Boolean isWaitingForSimCheck = false;
        String gprsModuleSerial = String.Empty;
        String gprsPassword = String.Empty;
        /// <summary>
        /// Inputs of COM_CMD_CHANGE_PASSWORD. The old password is hashed with randomArray, and the
        /// new one is passed as given to ChangePasswordHashPayload.
        /// </summary>
        String oldPassword = String.Empty;
        String newPassword = String.Empty;
        /// <summary>
        /// Transport used for every send, read, purge and DTR change. It can be replaced through
        /// DeviceConnector.
        /// </summary>
        DeviceConnector deviceConnector;
        /// <summary>
        /// Holds configuration payloads. GET_CONFIG and COMPARE_CONFIG fill a fresh builder. CONFIG
        /// sends its payloads and then rebuilds it from the ones the device accepted.
        /// </summary>
        ConfigBuilder configBuilder = new ConfigBuilder();
        EventListBuilder eventListBuilder = new EventListBuilder();
        FileListBuilder fileListBuilder = new FileListBuilder();
        FileBuilder fileBuilder = new FileBuilder();
        /// <summary>
        /// Bytes that COM_CMD_CONSOLE sends as a single GENERAL console entry.
        /// </summary>
        Byte[] consoleInData = new Byte[0];
        /// <summary>
        /// Console entries from the latest console reply. GET_CONSOLE and any console packet that
        /// arrives unasked replace the whole list; nothing is appended to it.
        /// </summary>
        List<ConsolePayload.ConsoleData> consoleOutDatas = new List<ConsolePayload.ConsoleData>();
        /// <summary>
        /// Set by AddCommand when a command is queued, and cleared after each command finishes in
        /// ComProcess. ForceCommand does not set it.
        /// </summary>
        Boolean isBusy = false;
        /// <summary>
        /// File name used by GET_FILE, FILE and BULK_FILE.
        /// </summary>
        String fileOpFilename = String.Empty;
        /// <summary>
        /// Byte offset of the next upload chunk. It is reset to 0 when FILE or BULK_FILE starts and
        /// advances only after an OK ack.
        /// </summary>
        int sendFilePos = 0;
        /// <summary>
        /// Random bytes from the latest HELO random-number reply. CHANGE_PASSWORD reuses them to
        /// hash the old password.
        /// </summary>
        Byte[] randomArray;
        /// <summary>
        /// Latest status received, either as the reply to GET_STATUS or as a status packet that
        /// arrived during another request.
        /// </summary>
        StatusPayload statusPayload = null;
        /// <summary>
        /// Work queue shared between caller threads and the worker; every access locks its
        /// SyncRoot. AddCommand and ForceCommand keep each command in it at most once.
        /// </summary>
        LinkedList<ComCommand> commandList = new LinkedList<ComCommand>();
        /// <summary>
        /// Dispatcher whose thread runs every event handler.
        /// </summary>
        Dispatcher dispatcher;
        /// <summary>
        /// Worker thread that runs ComProcess; the constructor starts it.
        /// </summary>
        Thread comThread;
        /// <summary>
        /// Items per request for GET_EVENTLIST2. It starts at 0 and is only set from outside.
        /// </summary>
        int maxEvents = 0;
        String csdPhoneNumber = String.Empty;
        /// <summary>
        /// Chooses the base timeout. The default of USB gives ComTimeoutMS.
        /// </summary>
        ConnectionTypes connectionType = ConnectionTypes.USB;
        int relayIndex = 0;
        /// <summary>
        /// Filled from the HELO random-number reply only after the password is accepted; it stays
        /// null until then.
        /// </summary>
        int[] requiredRemoterVersionForFw = null;
        /// <summary>
        /// Filled from the same HELO reply as requiredRemoterVersionForFw, and under the same
        /// condition.
        /// </summary>
        Boolean isGprsSupport = false;

        /// <summary>
        /// Starts the worker thread right away, so commands can be queued as soon as construction
        /// returns; until then the thread waits on comWait. The thread is not marked as a
        /// background thread, so it keeps the process alive until COM_CMD_EXIT is handled.
        /// </summary>
        public CommunicationHandler(DeviceConnector deviceConnector, Dispatcher dispatcher)
        {
            this.deviceConnector = deviceConnector;
            this.dispatcher = dispatcher;

            comThread = new Thread(new ThreadStart(ComProcess));
            comThread.Start();
        }

        /// <summary>
        /// Appends a command to the tail of the queue unless it is already queued, so repeated
        /// requests for the same pending command collapse into one. While the connector reports not
        /// connected, every command except AT_CHECK is dropped without any report.
        /// </summary>
        public void AddCommand(ComCommand comCommand)
        {
            if (deviceConnector.IsConnected || comCommand == ComCommand.COM_CMD_AT_CHECK)
            {
                lock (((ICollection)commandList).SyncRoot)
                {
                    // A duplicate keeps its existing place in the queue, and neither isBusy nor
                    // comWait is touched.
                    if (!commandList.Contains(comCommand))
                    {
                        isBusy = true;
                        commandList.AddLast(comCommand);
                        // Wakes ComProcess if it is blocked waiting for work.
                        comWait.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Puts the command at the head of the queue, moving it there if it was already queued, and
        /// returns true. When the connector reports not connected it queues nothing and returns
        /// false, except for COM_CMD_EXIT. The command the worker is running is not interrupted, so
        /// the forced one runs next.
        /// </summary>
        public Boolean ForceCommand(ComCommand comCommand, Boolean isHighPriority)
        {
            Boolean result = false;

            if (deviceConnector.IsConnected || comCommand == ComCommand.COM_CMD_EXIT)
            {
                lock (((ICollection)commandList).SyncRoot)
                {
                    // Removing the existing entry first keeps each command in the queue at most
                    // once.
                    if (commandList.Contains(comCommand))
                    {
                        commandList.Remove(comCommand);
                    }

                    commandList.AddFirst(comCommand);
                    // Wakes the worker in case the queue was empty and it is blocked in WaitOne.
                    comWait.Set();

                    result = true;
                }
            }

            return result;
        }

        public Boolean ForceCommand(ComCommand comCommand)
        {
            return ForceCommand(comCommand, false);
        }

        /// <summary>
        /// Removes a queued command if it is present. A command the worker has already taken keeps
        /// running. HELO calls this after a successful login to drop a second HELO queued in the
        /// meantime.
        /// </summary>
        public void DeleteCommand(ComCommand comCommand)
        {
            lock (((ICollection)commandList).SyncRoot)
            {
                if (commandList.Contains(comCommand))
                {
                    commandList.Remove(comCommand);
                }
            }
        }

        /// <summary>
        /// Runs CommandFinishedEvent synchronously on the dispatcher thread through
        /// Dispatcher.Invoke. The worker does not move to its next step or packet until every
        /// handler has returned, so handlers must not wait on the worker.
        /// </summary>
        public void CommandFinished(ComCommand cmd, CommandStatus cmdStatus, byte packetId)
        {
            dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(delegate
            {
                if (CommandFinishedEvent != null)
                {
                    CommandFinishedEvent(cmd, cmdStatus, packetId);
                }

                return null;
            }), new Object[] { });
        }

        /// <summary>
        /// Forwards one log line to CommunicationLogEvent on the dispatcher thread, synchronously
        /// like CommandFinished.
        /// </summary>
        public void Log(String log)
        {
            dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(delegate
            {
                if (CommunicationLogEvent != null)
                {
                    CommunicationLogEvent(log);
                }

                return null;
            }), new Object[] { });
        }

        /// <summary>
        /// Sends with the base timeout of the current connection type and passes that same value as
        /// the minimum, so the effective timeout is just the base. For MODEM that is 8000 ms.
        /// </summary>
        private DataDescriptor SendDataDescriptor(Byte[] existingData, DataDescriptor dataDescriptor, out Boolean isConnectionError)
        {
            int timeOutMs = ComTimeoutMS;

            switch (connectionType)
            {
                case ConnectionTypes.MODEM:
                    timeOutMs = ModemTimeoutMS;
                    break;

                case ConnectionTypes.INTERNET:
                    timeOutMs = InternetTimeoutMS;
                    break;
            }

            return SendDataDescriptor(existingData, dataDescriptor, timeOutMs, out isConnectionError);
        }

        /// <summary>
        /// Sends one request, optionally preceded by bytes framed earlier, and returns the first
        /// reply whose payload parses, or null. At most three sends are made, with a 500 ms pause
        /// and a purge before each resend. A null header read sets isConnectionError and stops at
        /// once. An unparsable header or payload, a missing payload or a CRC-error ack sends the
        /// resync bytes and uses up a try. Console or status packets that arrive for another
        /// request go to listeners, and reading goes on without using a try.
        /// </summary>
        private DataDescriptor SendDataDescriptor(Byte[] existingData, DataDescriptor dataDescriptor, int minTimeOut, out Boolean isConnectionError)
        {
            // Same base-timeout choice as the shorter overload, repeated here so callers that pass
            // their own minimum still get the connection's base.
            int timeOutMs = ComTimeoutMS;

            switch (connectionType)
            {
                case ConnectionTypes.MODEM:
                    timeOutMs = ModemTimeoutMS;
                    break;

                case ConnectionTypes.INTERNET:
                    timeOutMs = InternetTimeoutMS;
                    break;
            }

            // Effective timeout for each header read: the larger of the base and the caller's
            // minimum. A USB base of 1000 with a minimum of 4000 gives 4000; a MODEM base of 8000
            // with a minimum of 2000 gives 8000.
            int ctoms = Math.Max(timeOutMs, minTimeOut);
            // Counts sends. The loop test post-decrements, so the first pass sees 2 and the resend
            // branch runs only on the second and third passes.
            int tryCounter = 3;
            DataDescriptor returnValue = null;

            // Reset before any send, so a caller only sees true when this call's own header read
            // failed.
            isConnectionError = false;
            // MakeCrc runs before ToArray, so the serialized bytes carry the CRC. The same bytes
            // are reused on every try.
            dataDescriptor.MakeCrc();
            Byte[] txBuffer = dataDescriptor.ToArray();
            List<Byte> sendBuffer = new List<Byte>();

            // existingData is what BULK_FILE passes for the earlier packets of its batch. It is
            // written ahead of the request and sent again in full on every try.
            if (existingData != null)
            {
                sendBuffer.AddRange(existingData);
            }

            sendBuffer.AddRange(txBuffer);

            while (tryCounter-- > 0 && returnValue == null)
            {
                // Only resends, not the first send, pause and purge stale input first.
                if (tryCounter != 2)
                {
                    Debug.WriteLine("Message resent!");
                    Thread.Sleep(500);
                    deviceConnector.Purge();
                    returnValue = null;
                }

                // The whole buffer, including any existingData, goes out in one Send call.
                deviceConnector.Send(sendBuffer.ToArray());

                Boolean readHeader = false;

                // Loops only to skip console or status packets that were not asked for. Every
                // other path leaves readHeader true, so the inner loop ends after a single header.
                while (!readHeader)
                {
                    // The clock starts just before the header read, so the payload read can be
                    // given the unspent part of the budget.
                    DateTime readStarted = DateTime.Now;
                    readHeader = true;

                    // A null result counts as the connection itself failing, not as a timeout that
                    // may be retried.
                    Byte[] rxBuffer = deviceConnector.Read(DataHeader.GetStructSize(), ctoms);

                    if (rxBuffer != null)
                    {
                        // A header that does not parse is handled further down as no response.
                        DataHeader recvHeader = DataHeader.FromArray(rxBuffer);

                        if (recvHeader != null)
                        {
                            // Time spent waiting for the header, subtracted from ctoms to budget
                            // the payload read.
                            int readInterval = (int)(DateTime.Now - readStarted).TotalMilliseconds;
                            // The payload read gets the unspent part of ctoms but never less than
                            // the base timeout. With ctoms 4000, a base of 1000 and 1500 ms spent
                            // on the header, it gets 2500 ms; after 3600 ms it still gets 1000 ms.
                            int readTime = Math.Max(ctoms - readInterval, timeOutMs);
                            // The payload parser is chosen by the type in the reply header, not by
                            // the type of the request.
                            DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)recvHeader.Type;
                            // The header's Size gives the exact payload length to read.
                            rxBuffer = deviceConnector.Read(recvHeader.Size, readTime);

                            if (rxBuffer != null)
                            {
                                Payload recvPayload = null;

                                // Acks are parsed here. Only an ACK_STATUS_CRC_ERROR ack is
                                // dropped so the request is sent again; an ack with any other
                                // status is returned for the caller to map.
                                if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_ACK)
                                {
                                AckPayload ackPayload = AckPayload.FromArray(rxBuffer);

                                    if (ackPayload != null)
                                    {
                                        recvPayload = ackPayload;

                                        if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                        {
                                            // nothing to do
                                        }
                                        else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                        {
                                            // Dropping the payload sends this reply down the
                                            // unknown-payload path below, which resyncs and ends
                                            // this try.
                                            recvPayload = null;
                                        }
                                        else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                        {
                                            // nothing to do
                                        }
                                        else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                        {
                                            // nothing to do
                                        }
                                        else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_DATA_ERROR)
                                        {
                                            // nothing to do
                                        }
                                    }
                                }
                                else if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_CONFIG)
                                {
                                    recvPayload = ConfigPayload.FromArray(rxBuffer);
                                }
                                else if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_RANDOM_NUMBER)
                                {
                                    recvPayload = RandomNumberPayload.FromArray(rxBuffer);
                                }
                                else if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_CONSOLE)
                                {
                                    // Console packets are returned only when the request itself
                                    // was GET_CONSOLE.
                                    recvPayload = ConsolePayload.FromArray(rxBuffer);

                                    // A console packet that arrives for any other request is
                                    // stored in consoleOutDatas and reported as a GET_CONSOLE
                                    // result. Then the next header is read without resending the
                                    // request and without using a try.
                                    if (recvPayload != null && (DataHeader.RemoterDataType)dataDescriptor.Header.Type != DataHeader.RemoterDataType.REMOTER_DATA_TYPE_GET_CONSOLE)
                                    {
                                        readHeader = false;
                                        ConsolePayload consolePayload = (ConsolePayload)recvPayload;
                                        consoleOutDatas = consolePayload.ConsoleDatas;
                                        CommandFinished(ComCommand.COM_CMD_GET_CONSOLE, CommandStatus.OK, recvHeader.PacketId);
                                        recvPayload = null;
                                        continue;
                                    }
                                }
                                else if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_EVENTLIST)
                                {
                                    recvPayload = EventListPayload.FromArray(rxBuffer);
                                }
                                else if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_FILELIST)
                                {
                                    recvPayload = FileListPayload.FromArray(rxBuffer);
                                }
                                else if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_FILE)
                                {
                                    recvPayload = FilePayload.FromArray(rxBuffer);
                                }
                                else if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_STATUS)
                                {
                                    // Status packets get the same treatment as console packets.
                                    recvPayload = StatusPayload.FromArray(rxBuffer);

                                    // A status packet that arrives for any other request replaces
                                    // statusPayload and is reported as GET_STATUS OK, and reading
                                    // goes on for the real reply.
                                    if (recvPayload != null && (DataHeader.RemoterDataType)dataDescriptor.Header.Type != DataHeader.RemoterDataType.REMOTER_DATA_TYPE_GET_STATUS)
                                    {
                                        readHeader = false;
                                        statusPayload = (StatusPayload)recvPayload;
                                        CommandFinished(ComCommand.COM_CMD_GET_STATUS, CommandStatus.OK, recvHeader.PacketId);
                                        recvPayload = null;
                                        continue;
                                    }
                                }

                                // Any parsed payload is returned whatever its type or ids; each
                                // caller checks type, session id and packet id itself.
                                if (recvPayload != null)
                                {
                                    returnValue = new DataDescriptor(recvHeader, recvPayload);
                                    break;
                                }
                                else
                                {
                                    // An unknown type, or a payload whose parser returned null,
                                    // ends this try with a resync.
                                    Log("Unknown payload, resync.\r\n");
                                    recvPayload = ConfigPayload.FromArray(rxBuffer);
                                    deviceConnector.Send(RemoteSyncBytes);
                                }
                            }
                            else
                            {
                                // Timeouts while polling the console are not logged, but the
                                // resync bytes are still sent.
                                if (dataDescriptor.Header.Type != (Byte)DataHeader.RemoterDataType.REMOTER_DATA_TYPE_GET_CONSOLE)
                                {
                                    Log("Communication timeout, resync.\r\n");
                                }

                                deviceConnector.Send(RemoteSyncBytes);
                            }
                        }
                        else
                        {
                            // A header that does not parse is logged the same way, again except
                            // during GET_CONSOLE.
                            if (dataDescriptor.Header.Type != (Byte)DataHeader.RemoterDataType.REMOTER_DATA_TYPE_GET_CONSOLE)
                            {
                                Log("No response, resync.\r\n");
                            }

                            deviceConnector.Send(RemoteSyncBytes);
                        }
                    }
                    else
                    {
                        // A connection error leaves the inner loop, and the check below leaves the
                        // outer loop, with no further tries.
                        isConnectionError = true;
                        break;
                    }
                }

                if (isConnectionError)
                {
                    break;
                }
            }

            // Null when every try failed or the connection failed; otherwise a reply that the
            // caller still has to validate.
            return returnValue;
        }

        /// <summary>
        /// Returns nextPacketId and advances it. In the default unchecked context the byte wraps
        /// from 255 to 0, so ids repeat after 256 requests. Only the worker thread calls it.
        /// </summary>
        private byte GetNextPacketId()
        {
            byte currentPacketId = nextPacketId;
            nextPacketId++;

            return currentPacketId;
        }

        /// <summary>
        /// Builds the password proof. Each random byte becomes two upper-case hex digits, then a
        /// colon and the password follow, and the text is ASCII-encoded and then Base64-encoded.
        /// For random bytes 0x0A, 0xFF and password abc the text is 0AFF:abc and the result is
        /// MEFGRjphYmM=. Encoding.ASCII turns characters outside ASCII into question marks first.
        /// </summary>
        private String GeneratePasswordHash(Byte[] randomArray, String password)
        {
            String randomHex = String.Empty;

            foreach (Byte b in randomArray)
            {
                randomHex += string.Format("{0:X2}", b);
            }

            // The colon separates the hex digits from the password, so the hex part always has
            // twice as many characters as there are random bytes.
            randomHex += string.Format(":{0}", password);

            return Convert.ToBase64String(Encoding.ASCII.GetBytes(randomHex));
        }

        /// <summary>
        /// Worker loop. It waits on comWait, then takes commands from the head of the queue one at
        /// a time, purging the connector before each one and clearing isBusy after each. A handler
        /// reports through CommandFinished, often several times for multi-packet transfers. The
        /// loop ends only after COM_CMD_EXIT has been taken from the queue.
        /// </summary>
        private void ComProcess()
        {
            Boolean exit = false;
            ComCommand currentCommand = ComCommand.COM_CMD_KEEP_ALIVE;

            // The inner loop drains the queue; once it finds the queue empty it goes back to
            // WaitOne.
            while (!exit && comWait.WaitOne())
            {
                while (!exit)
                {
                    Boolean isNonEmpty = false;

                    lock (((ICollection)commandList).SyncRoot)
                    {
                        if (commandList.Count > 0)
                        {
                            currentCommand = commandList.First.Value;
                            // Commands leave the queue before they run, so ForceCommand and
                            // DeleteCommand only affect commands still waiting.
                            commandList.RemoveFirst();

                            // Reset happens inside the same lock as the removal, so the Set from a
                            // command added right afterwards cannot be lost.
                            if (commandList.Count == 0)
                            {
                                comWait.Reset();
                            }

                            isNonEmpty = true;
                        }
                    }

                    if (!isNonEmpty)
                    {
                        break;
                    }

                    // Throws away bytes left from an earlier exchange, so the first read of this
                    // command sees only its own reply.
                    deviceConnector.Purge();

                    switch (currentCommand)
                    {
                        // Both loops stop once this pass ends and isBusy is cleared. Commands
                        // still queued are never run.
                        case ComCommand.COM_CMD_EXIT:
                            {
                                exit = true;
                            }
                            break;

                        case ComCommand.COM_CMD_HELO:
                            {
                                // HELO always starts from session 0, so its first packet does not
                                // depend on any earlier login.
                                sessionId = 0;
                                Boolean isConnectionError;

                                HeloPayload heloPayload = new HeloPayload();
                                // FLAG_FIRST together with FLAG_LAST marks a message that fits in
                                // one packet; every single-packet request below uses the same
                                // pair.
                                DataDescriptor heloNopDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), heloPayload);

                                Debug.WriteLine("HELO request...");
                                DataDescriptor heloNopRv = SendDataDescriptor(null, heloNopDataDescriptor, out isConnectionError);

                                if (heloNopRv != null)
                                {
                                    if (heloNopRv.IsValidCrc())
                                    {
                                        DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)heloNopRv.Header.Type;

                                        // The reply must be a random-number packet that echoes the
                                        // request's session and packet id. Anything else is
                                        // reported as a HELO RESPONSE_ERROR and no hash is sent.
                                        if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_RANDOM_NUMBER &&
                                            heloNopDataDescriptor.Header.SessionId == heloNopRv.Header.SessionId &&
                                            heloNopDataDescriptor.Header.PacketId == heloNopRv.Header.PacketId)
                                        {
                                            RandomNumberPayload randomNumberPayload = (RandomNumberPayload)heloNopRv.Data;
                                            // Kept for later CHANGE_PASSWORD requests, which hash
                                            // the old password with these same bytes.
                                            randomArray = randomNumberPayload.RandomNumbers;
                                            // The hash is built from the current password field,
                                            // so a Password set after this point takes effect only
                                            // at the next HELO.
                                            String passwordHash = GeneratePasswordHash(randomArray, password);
                                            Byte[] passwordHashArray = Encoding.ASCII.GetBytes(passwordHash);

                                            // The new session id is the XOR of every random byte
                                            // and every character of the Base64 hash. For random
                                            // bytes 0x0A and 0xFF with password abc, 0x0A ^ 0xFF =
                                            // 0xF5, and folding in MEFGRjphYmM= gives 0x98.
                                            foreach (Byte b in randomArray)
                                            {
                                                sessionId ^= b;
                                            }

                                            foreach (Byte b in passwordHashArray)
                                            {
                                                sessionId ^= b;
                                            }

                                            PasswordHashPayload passwordHashPayload = new PasswordHashPayload(passwordHash);
                                            // The hash packet already carries the new session id,
                                            // and the ack is matched against that id.
                                            DataDescriptor passwordHashDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), passwordHashPayload);

                                            Debug.WriteLine("HELO request OK");
                                            Debug.WriteLine("Password check...");
                                            DataDescriptor passwordHashRv = SendDataDescriptor(null, passwordHashDataDescriptor, out isConnectionError);

                                            if (passwordHashRv != null)
                                            {
                                                if (passwordHashRv.IsValidCrc())
                                                {
                                                    remoterDataType = (DataHeader.RemoterDataType)passwordHashRv.Header.Type;

                                                    if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_ACK &&
                                                        passwordHashDataDescriptor.Header.SessionId == passwordHashRv.Header.SessionId &&
                                                        passwordHashDataDescriptor.Header.PacketId == passwordHashRv.Header.PacketId)
                                                    {
                                                        if (passwordHashRv.Data is AckPayload)
                                                        {
                                                            AckPayload ackPayload = (AckPayload)passwordHashRv.Data;

                                                            if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                            {
                                                                // Firmware data from the HELO reply is stored only
                                                                // after the password is accepted.
                                                                requiredRemoterVersionForFw = randomNumberPayload.RequiredRemoterVersion;
                                                                isGprsSupport = randomNumberPayload.IsGprsSupport;
                                                                CommandFinished(ComCommand.COM_CMD_PASSWORD_HASH, CommandStatus.OK, passwordHashRv.Header.PacketId);
                                                                // Drops a HELO that was queued while this one ran,
                                                                // so the login is not repeated.
                                                                DeleteCommand(ComCommand.COM_CMD_HELO);
                                                                Debug.WriteLine("Password check OK");
                                                            }
                                                            else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                            {
                                                                CommandFinished(ComCommand.COM_CMD_PASSWORD_HASH, CommandStatus.CRC_ERROR, passwordHashRv.Header.PacketId);
                                                            }
                                                            else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                            {
                                                                CommandFinished(ComCommand.COM_CMD_PASSWORD_HASH, CommandStatus.MISSING_AUTHENTATION, passwordHashRv.Header.PacketId);
                                                            }
                                                            else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                            {
                                                                CommandFinished(ComCommand.COM_CMD_PASSWORD_HASH, CommandStatus.INVALID_SESSION_ID, passwordHashRv.Header.PacketId);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            CommandFinished(ComCommand.COM_CMD_PASSWORD_HASH, CommandStatus.RESPONSE_ERROR, passwordHashRv.Header.PacketId);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        CommandFinished(ComCommand.COM_CMD_PASSWORD_HASH, CommandStatus.RESPONSE_ERROR, passwordHashRv.Header.PacketId);
                                                    }
                                                }
                                                else
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_PASSWORD_HASH, CommandStatus.CRC_ERROR, passwordHashDataDescriptor.Header.PacketId);
                                                }
                                            }
                                            else
                                            {
                                                // Null from SendDataDescriptor gives
                                                // DEVICE_CONNECTION_ERROR when the connector read
                                                // failed and CONNECTION_ERROR when the tries ran
                                                // out. Every other command maps a null reply the
                                                // same way.
                                                CommandFinished(ComCommand.COM_CMD_PASSWORD_HASH, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, passwordHashDataDescriptor.Header.PacketId);
                                            }
                                        }
                                        else
                                        {
                                            // Failures before the hash is sent are reported as
                                            // COM_CMD_HELO; failures after it are reported as
                                            // COM_CMD_PASSWORD_HASH.
                                            CommandFinished(ComCommand.COM_CMD_HELO, CommandStatus.RESPONSE_ERROR, heloNopDataDescriptor.Header.PacketId);
                                        }
                                    }
                                    else
                                    {
                                        CommandFinished(ComCommand.COM_CMD_HELO, CommandStatus.CRC_ERROR, heloNopDataDescriptor.Header.PacketId);
                                    }
                                }
                                else
                                {
                                    CommandFinished(ComCommand.COM_CMD_HELO, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, heloNopDataDescriptor.Header.PacketId);
                                }
                            }
                            break;

                        // Proves the old password with the random bytes of the last HELO and sends
                        // the new password. randomArray is set only by HELO, so a HELO must have
                        // run in this session first. The session id is used as it stands and is
                        // not changed here.
                        case ComCommand.COM_CMD_CHANGE_PASSWORD:
                            {
                                ChangePasswordHashPayload changePasswordHashPayload = new ChangePasswordHashPayload(GeneratePasswordHash(randomArray, oldPassword), newPassword);
                                DataDescriptor changePasswordHashDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), changePasswordHashPayload);
                                Boolean isConnectionError;

                                // The 4000 ms is a floor; over MODEM or INTERNET the larger base
                                // timeout applies instead.
                                DataDescriptor changePasswordHashRv = SendDataDescriptor(null, changePasswordHashDataDescriptor, 4000, out isConnectionError);

                                if (changePasswordHashRv != null)
                                {
                                    if (changePasswordHashRv.IsValidCrc())
                                    {
                                        DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)changePasswordHashRv.Header.Type;

                                        // The ack must echo the request's session and packet id. A
                                        // mismatch is a RESPONSE_ERROR even when the ack status is
                                        // OK.
                                        if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_ACK &&
                                            changePasswordHashDataDescriptor.Header.SessionId == changePasswordHashRv.Header.SessionId &&
                                            changePasswordHashDataDescriptor.Header.PacketId == changePasswordHashRv.Header.PacketId)
                                        {
                                            if (changePasswordHashRv.Data is AckPayload)
                                            {
                                                AckPayload ackPayload = (AckPayload)changePasswordHashRv.Data;

                                                if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_CHANGE_PASSWORD, CommandStatus.OK, changePasswordHashRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_CHANGE_PASSWORD, CommandStatus.CRC_ERROR, changePasswordHashRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_CHANGE_PASSWORD, CommandStatus.MISSING_AUTHENTATION, changePasswordHashRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_CHANGE_PASSWORD, CommandStatus.INVALID_SESSION_ID, changePasswordHashRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_DATA_ERROR)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_CHANGE_PASSWORD, CommandStatus.DATA_ERROR, changePasswordHashRv.Header.PacketId);
                                                }
                                            }
                                            else
                                            {
                                                CommandFinished(ComCommand.COM_CMD_CHANGE_PASSWORD, CommandStatus.RESPONSE_ERROR, changePasswordHashRv.Header.PacketId);
                                            }
                                        }
                                        else
                                        {
                                            CommandFinished(ComCommand.COM_CMD_CHANGE_PASSWORD, CommandStatus.RESPONSE_ERROR, changePasswordHashRv.Header.PacketId);
                                        }
                                    }
                                    else
                                    {
                                        CommandFinished(ComCommand.COM_CMD_CHANGE_PASSWORD, CommandStatus.CRC_ERROR, changePasswordHashDataDescriptor.Header.PacketId);
                                    }
                                }
                                else
                                {
                                    CommandFinished(ComCommand.COM_CMD_CHANGE_PASSWORD, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, changePasswordHashDataDescriptor.Header.PacketId);
                                }
                            }
                            break;

                        // Sends an empty keep-alive and maps the ack. It does not change the
                        // session, so an INVALID_SESSION_ID or MISSING_AUTHENTATION result is only
                        // reported.
                        case ComCommand.COM_CMD_KEEP_ALIVE:
                            {
                                Boolean isConnectionError;

                                KeepAlivePayload keepAlivePayload = new KeepAlivePayload();
                                DataDescriptor keepAliveDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), keepAlivePayload);

                                DataDescriptor keepAliveRv = SendDataDescriptor(null, keepAliveDataDescriptor, out isConnectionError);

                                if (keepAliveRv != null)
                                {
                                    if (keepAliveRv.IsValidCrc())
                                    {
                                        DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)keepAliveRv.Header.Type;

                                        if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_ACK &&
                                            keepAliveDataDescriptor.Header.SessionId == keepAliveRv.Header.SessionId &&
                                            keepAliveDataDescriptor.Header.PacketId == keepAliveRv.Header.PacketId)
                                        {
                                            if (keepAliveRv.Data is AckPayload)
                                            {
                                                AckPayload ackPayload = (AckPayload)keepAliveRv.Data;

                                                if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_KEEP_ALIVE, CommandStatus.OK, keepAliveRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_KEEP_ALIVE, CommandStatus.CRC_ERROR, keepAliveRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_KEEP_ALIVE, CommandStatus.MISSING_AUTHENTATION, keepAliveRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_KEEP_ALIVE, CommandStatus.INVALID_SESSION_ID, keepAliveRv.Header.PacketId);
                                                }
                                            }
                                            else
                                            {
                                                // An unexpected payload class is reported with the
                                                // request's packet id, because the reply's ids were
                                                // not trusted.
                                                CommandFinished(ComCommand.COM_CMD_KEEP_ALIVE, CommandStatus.RESPONSE_ERROR, keepAliveDataDescriptor.Header.PacketId);
                                            }
                                        }
                                        else
                                        {
                                            CommandFinished(ComCommand.COM_CMD_KEEP_ALIVE, CommandStatus.RESPONSE_ERROR, keepAliveDataDescriptor.Header.PacketId);
                                        }
                                    }
                                    else
                                    {
                                        CommandFinished(ComCommand.COM_CMD_KEEP_ALIVE, CommandStatus.CRC_ERROR, keepAliveDataDescriptor.Header.PacketId);
                                    }
                                }
                                else
                                {
                                    CommandFinished(ComCommand.COM_CMD_KEEP_ALIVE, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, keepAliveDataDescriptor.Header.PacketId);
                                }
                            }
                            break;

                        // Reads the configuration in pages. Each request carries recvOffset, and
                        // each CONFIG reply is added to a fresh configBuilder and moves recvOffset
                        // on by its Count, until a reply has FLAG_LAST. For example, 50 items
                        // without FLAG_LAST give OK_PARTIALLY and offset 50; a next reply of 20
                        // with FLAG_LAST gives OK with 70 items held. COMPARE_CONFIG runs the same
                        // exchange and differs only in the command reported.
                        case ComCommand.COM_CMD_GET_CONFIG:
                        case ComCommand.COM_CMD_COMPARE_CONFIG:
                            {
                                Boolean isRecvDone = false;
                                Int32 recvOffset = 0;
                                Boolean isConnectionError;

                                // Earlier pages are discarded; callers that kept the old
                                // ConfigBuilder object do not see the new data.
                                configBuilder = new ConfigBuilder();

                                while (!isRecvDone)
                                {
                                    // Any failure leaves isRecvDone true, so the loop ends and
                                    // keeps whatever pages were already added.
                                    isRecvDone = true;
                                    GetConfigPayload getConfigPayload = new GetConfigPayload(recvOffset);
                                    DataDescriptor getConfigDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), getConfigPayload);

                                    DataDescriptor getConfigRv = SendDataDescriptor(null, getConfigDataDescriptor, out isConnectionError);

                                    if (getConfigRv != null)
                                    {
                                        if (getConfigRv.IsValidCrc())
                                        {
                                            DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)getConfigRv.Header.Type;

                                            if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_CONFIG &&
                                                getConfigDataDescriptor.Header.SessionId == getConfigRv.Header.SessionId &&
                                                getConfigDataDescriptor.Header.PacketId == getConfigRv.Header.PacketId)
                                            {
                                                if (getConfigRv.Data is ConfigPayload)
                                                {
                                                    ConfigPayload configPayload = (ConfigPayload)getConfigRv.Data;
                                                    configBuilder.Add(configPayload);
                                                    // The offset counts items given by the payload's
                                                    // Count, so the next request starts right after the
                                                    // last item received.
                                                    recvOffset += configPayload.Count;

                                                    if ((getConfigRv.Header.Flags & DataHeader.FLAG_LAST) != 0)
                                                    {
                                                        // Reported under whichever command was queued,
                                                        // GET_CONFIG or COMPARE_CONFIG.
                                                        CommandFinished(currentCommand, CommandStatus.OK, getConfigRv.Header.PacketId);
                                                    }
                                                    else
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.OK_PARTIALLY, getConfigRv.Header.PacketId);
                                                        isRecvDone = false;
                                                    }
                                                }
                                                else
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, getConfigDataDescriptor.Header.PacketId);
                                                }
                                            }
                                            else
                                            {
                                                // A reply that is not a matching CONFIG packet is
                                                // examined as an ack without checking its ids. An OK
                                                // ack is still an error here, because data was
                                                // expected.
                                                if (getConfigRv.Data is AckPayload)
                                                {
                                                    AckPayload ackPayload = (AckPayload)getConfigRv.Data;

                                                    if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_NO_CONFIG)
                                                    {
                                                        // NO_CONFIG reaches listeners as a status of its
                                                        // own, not as RESPONSE_ERROR.
                                                        CommandFinished(currentCommand, CommandStatus.NO_CONFIG, getConfigDataDescriptor.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, getConfigDataDescriptor.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.CRC_ERROR, getConfigRv.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.MISSING_AUTHENTATION, getConfigRv.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.INVALID_SESSION_ID, getConfigRv.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_DATA_ERROR)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.DATA_ERROR, getConfigRv.Header.PacketId);
                                                    }
                                                }
                                                else
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, getConfigDataDescriptor.Header.PacketId);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            CommandFinished(currentCommand, CommandStatus.CRC_ERROR, getConfigDataDescriptor.Header.PacketId);
                                        }
                                    }
                                    else
                                    {
                                        CommandFinished(currentCommand, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, getConfigDataDescriptor.Header.PacketId);
                                    }
                                }
                            }
                            break;

                        // Uploads the payloads held in configBuilder, one packet each, and re-adds
                        // each payload to a new builder only after its ack is OK, so after a
                        // failure the builder holds the accepted prefix. For three payloads the
                        // flags are FIRST, none, LAST; a single payload gets both. Each accepted
                        // payload except the last reports OK_PARTIALLY, and the final OK carries
                        // the last ack's packet id. With no payloads nothing is sent and OK is
                        // reported with packet id 0.
                        case ComCommand.COM_CMD_CONFIG:
                            {
                                ConfigPayload[] configPayloads = configBuilder.Payloads;
                                Boolean isOk = true;
                                Byte packetId = 0;
                                Boolean isConnectionError;
                                // The new builder fills as acks arrive; callers holding the
                                // previous ConfigBuilder reference keep the old object with every
                                // payload.
                                configBuilder = new ConfigBuilder();

                                for (int i = 0; i < configPayloads.Length; i++)
                                {
                                    ConfigPayload cp = configPayloads[i];
                                    // Flags are built per position so the device can tell where
                                    // the sequence starts and ends.
                                    byte flags = (byte)(i == 0 ? DataHeader.FLAG_FIRST : 0);
                                    flags |= (byte)(i == configPayloads.Length - 1 ? DataHeader.FLAG_LAST : 0);
                                    DataDescriptor configDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), flags, cp);

                                    DataDescriptor configRv = SendDataDescriptor(null, configDataDescriptor, out isConnectionError);

                                    if (configRv != null)
                                    {
                                        if (configRv.IsValidCrc())
                                        {
                                            DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)configRv.Header.Type;

                                            if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_ACK &&
                                                configDataDescriptor.Header.SessionId == configRv.Header.SessionId &&
                                                configDataDescriptor.Header.PacketId == configRv.Header.PacketId)
                                            {
                                                if (configRv.Data is AckPayload)
                                                {
                                                    AckPayload ackPayload = (AckPayload)configRv.Data;

                                                    if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                    {
                                                        // Only payloads the device accepted end up in the
                                                        // new builder.
                                                        configBuilder.Add(cp);

                                                        if (i + 1 != configPayloads.Length)
                                                        {
                                                            CommandFinished(ComCommand.COM_CMD_CONFIG, CommandStatus.OK_PARTIALLY, configRv.Header.PacketId);
                                                        }

                                                        // Remembered for the final OK report after the loop.
                                                        packetId = configRv.Header.PacketId;
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                    {
                                                        // Any failed packet stops the upload at once, and
                                                        // later payloads are neither sent nor kept.
                                                        CommandFinished(ComCommand.COM_CMD_CONFIG, CommandStatus.CRC_ERROR, configRv.Header.PacketId);
                                                        isOk = false;
                                                        break;
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                    {
                                                        CommandFinished(ComCommand.COM_CMD_CONFIG, CommandStatus.MISSING_AUTHENTATION, configRv.Header.PacketId);
                                                        isOk = false;
                                                        break;
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                    {
                                                        CommandFinished(ComCommand.COM_CMD_CONFIG, CommandStatus.INVALID_SESSION_ID, configRv.Header.PacketId);
                                                        isOk = false;
                                                        break;
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_DATA_ERROR)
                                                    {
                                                        CommandFinished(ComCommand.COM_CMD_CONFIG, CommandStatus.DATA_ERROR, configRv.Header.PacketId);
                                                        isOk = false;
                                                        break;
                                                    }
                                                }
                                                else
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_CONFIG, CommandStatus.RESPONSE_ERROR, configRv.Header.PacketId);
                                                    isOk = false;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                isOk = false;
                                                CommandFinished(ComCommand.COM_CMD_CONFIG, CommandStatus.RESPONSE_ERROR, configDataDescriptor.Header.PacketId);
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            isOk = false;
                                            CommandFinished(ComCommand.COM_CMD_CONFIG, CommandStatus.CRC_ERROR, configDataDescriptor.Header.PacketId);
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        isOk = false;
                                        CommandFinished(ComCommand.COM_CMD_CONFIG, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, configDataDescriptor.Header.PacketId);
                                        break;
                                    }
                                }

                                // isOk is still true only when no failure broke out of the loop.
                                if (isOk)
                                {
                                    CommandFinished(ComCommand.COM_CMD_CONFIG, CommandStatus.OK, packetId);
                                }
                            }
                            break;

                        // Polls the console until a reply carries no entries. Each CONSOLE reply
                        // replaces consoleOutDatas and is reported as OK, so listeners read
                        // ConsoleOutDatas once per report. Because the request type is
                        // GET_CONSOLE, SendDataDescriptor returns console packets here instead of
                        // treating them as unasked.
                        case ComCommand.COM_CMD_GET_CONSOLE:
                            {
                                Boolean isRecvDone;

                                do
                                {
                                    Boolean isConnectionError;
                                    GetConsolePayload getConsolePayload = new GetConsolePayload();
                                    // Each poll is a new request with a new packet id, and the
                                    // reply has to echo that id.
                                    DataDescriptor getConsoleDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), getConsolePayload);
                                    // Reset on each pass, so only a non-empty console batch asks
                                    // again.
                                    isRecvDone = true;

                                    DataDescriptor getConsoleRv = SendDataDescriptor(null, getConsoleDataDescriptor, out isConnectionError);

                                    if (getConsoleRv != null)
                                    {
                                        if (getConsoleRv.IsValidCrc())
                                        {
                                            DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)getConsoleRv.Header.Type;

                                            if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_CONSOLE &&
                                                getConsoleDataDescriptor.Header.SessionId == getConsoleRv.Header.SessionId &&
                                                getConsoleDataDescriptor.Header.PacketId == getConsoleRv.Header.PacketId)
                                            {
                                                if (getConsoleRv.Data is ConsolePayload)
                                                {
                                                    ConsolePayload consolePayload = (ConsolePayload)getConsoleRv.Data;
                                                    consoleOutDatas = consolePayload.ConsoleDatas;
                                                    CommandFinished(ComCommand.COM_CMD_GET_CONSOLE, CommandStatus.OK, getConsoleRv.Header.PacketId);

                                                    // A non-empty batch sends another poll at once; an
                                                    // empty batch, an ack or any error ends the loop.
                                                    if (consoleOutDatas.Count > 0)
                                                    {
                                                        isRecvDone = false;
                                                    }
                                                }
                                                else
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_GET_CONSOLE, CommandStatus.RESPONSE_ERROR, getConsoleDataDescriptor.Header.PacketId);
                                                }
                                            }
                                            else
                                            {
                                                // An ack that echoes the request's ids counts as a
                                                // console reply. With status OK it is reported as OK
                                                // and nothing is stored.
                                                if ((DataHeader.RemoterDataType)getConsoleRv.Header.Type == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_ACK &&
                                                    getConsoleDataDescriptor.Header.SessionId == getConsoleRv.Header.SessionId &&
                                                    getConsoleDataDescriptor.Header.PacketId == getConsoleRv.Header.PacketId)
                                                {
                                                    if (getConsoleRv.Data is AckPayload)
                                                    {
                                                        AckPayload ackPayload = (AckPayload)getConsoleRv.Data;

                                                        if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                        {
                                                            CommandFinished(ComCommand.COM_CMD_GET_CONSOLE, CommandStatus.OK, getConsoleRv.Header.PacketId);
                                                        }
                                                        else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                        {
                                                            CommandFinished(ComCommand.COM_CMD_GET_CONSOLE, CommandStatus.CRC_ERROR, getConsoleRv.Header.PacketId);
                                                        }
                                                        else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                        {
                                                            CommandFinished(ComCommand.COM_CMD_GET_CONSOLE, CommandStatus.MISSING_AUTHENTATION, getConsoleRv.Header.PacketId);
                                                        }
                                                        else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                        {
                                                            CommandFinished(ComCommand.COM_CMD_GET_CONSOLE, CommandStatus.INVALID_SESSION_ID, getConsoleRv.Header.PacketId);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        CommandFinished(ComCommand.COM_CMD_GET_CONSOLE, CommandStatus.RESPONSE_ERROR, getConsoleDataDescriptor.Header.PacketId);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            CommandFinished(ComCommand.COM_CMD_GET_CONSOLE, CommandStatus.CRC_ERROR, getConsoleDataDescriptor.Header.PacketId);
                                        }
                                    }
                                    else
                                    {
                                        CommandFinished(ComCommand.COM_CMD_GET_CONSOLE, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, getConsoleDataDescriptor.Header.PacketId);
                                    }
                                } while (!isRecvDone);
                            }
                            break;

                        // Sends consoleInData as one GENERAL console entry and maps the ack. The
                        // bytes are read when the command runs, so ConsoleInData has to be set
                        // before that.
                        case ComCommand.COM_CMD_CONSOLE:
                            {
                                Boolean isConnectionError;
                                ConsolePayload consolePayload = new ConsolePayload();
                                consolePayload.Add(ConsolePayload.ConsoleType.GENERAL, consoleInData);
                                DataDescriptor consoleDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), consolePayload);

                                DataDescriptor consoleRv = SendDataDescriptor(null, consoleDataDescriptor, out isConnectionError);

                                if (consoleRv != null)
                                {
                                    if (consoleRv.IsValidCrc())
                                    {
                                        DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)consoleRv.Header.Type;

                                        if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_ACK &&
                                            consoleDataDescriptor.Header.SessionId == consoleRv.Header.SessionId &&
                                            consoleDataDescriptor.Header.PacketId == consoleRv.Header.PacketId)
                                        {
                                            if (consoleRv.Data is AckPayload)
                                            {
                                                AckPayload ackPayload = (AckPayload)consoleRv.Data;

                                                if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_CONSOLE, CommandStatus.OK, consoleRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_CONSOLE, CommandStatus.CRC_ERROR, consoleRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_CONSOLE, CommandStatus.MISSING_AUTHENTATION, consoleRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_CONSOLE, CommandStatus.INVALID_SESSION_ID, consoleRv.Header.PacketId);
                                                }
                                            }
                                            else
                                            {
                                                CommandFinished(ComCommand.COM_CMD_CONSOLE, CommandStatus.RESPONSE_ERROR, consoleDataDescriptor.Header.PacketId);
                                            }
                                        }
                                        else
                                        {
                                            CommandFinished(ComCommand.COM_CMD_CONSOLE, CommandStatus.RESPONSE_ERROR, consoleDataDescriptor.Header.PacketId);
                                        }
                                    }
                                    else
                                    {
                                        CommandFinished(ComCommand.COM_CMD_CONSOLE, CommandStatus.CRC_ERROR, consoleDataDescriptor.Header.PacketId);
                                    }
                                }
                                else
                                {
                                    CommandFinished(ComCommand.COM_CMD_CONSOLE, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, consoleDataDescriptor.Header.PacketId);
                                }
                            }
                            break;

                        // Pages through the event list like GET_CONFIG, asking for at most 10
                        // items per request for GET_EVENTLIST and MaxEvents for GET_EVENTLIST2.
                        // Each EVENTLIST payload is serialized again and parsed by
                        // EventListBuilder.FromArray, and its item count moves recvOffset on. A
                        // payload that does not parse ends the transfer with RESPONSE_ERROR and
                        // keeps the earlier pages.
                        case ComCommand.COM_CMD_GET_EVENTLIST:
                        case ComCommand.COM_CMD_GET_EVENTLIST2:
                            {
                                Boolean isRecvDone = false;
                                Int32 recvOffset = 0;
                                Boolean isConnectionError;
                                // maxEvents is only set from outside, so GET_EVENTLIST2 sends
                                // whatever MaxEvents holds at that moment, 0 by default.
                                int maxCount = currentCommand == ComCommand.COM_CMD_GET_EVENTLIST ? 10 : maxEvents;

                                // A fresh builder for each run, so EventListBuilder afterwards
                                // holds only this run's events.
                                eventListBuilder = new EventListBuilder();
                                Debug.WriteLine("GET_EVENTLIST request...");

                                while (!isRecvDone)
                                {
                                    isRecvDone = true;
                                    GetEventListPayload getEventListPayload = new GetEventListPayload(recvOffset, maxCount);
                                    DataDescriptor getEventListDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), getEventListPayload);

                                    DataDescriptor getEventListRv = SendDataDescriptor(null, getEventListDataDescriptor, out isConnectionError);

                                    if (getEventListRv != null)
                                    {
                                        if (getEventListRv.IsValidCrc())
                                        {
                                            DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)getEventListRv.Header.Type;

                                            if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_EVENTLIST &&
                                                getEventListDataDescriptor.Header.SessionId == getEventListRv.Header.SessionId &&
                                                getEventListDataDescriptor.Header.PacketId == getEventListRv.Header.PacketId)
                                            {
                                                if (getEventListRv.Data is EventListPayload)
                                                {
                                                    EventListPayload eventListPayload = (EventListPayload)getEventListRv.Data;
                                                    // The payload is turned back into bytes and parsed
                                                    // as a list; a null result is treated as a bad
                                                    // response.
                                                    EventListBuilder eventListRv = EventListBuilder.FromArray(eventListPayload.ToArray());

                                                    if (eventListRv != null)
                                                    {
                                                        eventListBuilder.AddRange(eventListRv);
                                                        // The offset counts items, not bytes. After two
                                                        // pages of 10 the third request asks from item 20.
                                                        recvOffset += eventListRv.EventListItems.Count;

                                                        if ((getEventListRv.Header.Flags & DataHeader.FLAG_LAST) != 0)
                                                        {
                                                            CommandFinished(currentCommand, CommandStatus.OK, getEventListRv.Header.PacketId);
                                                            Debug.WriteLine("GET_EVENTLIST request OK");
                                                        }
                                                        else
                                                        {
                                                            CommandFinished(currentCommand, CommandStatus.OK_PARTIALLY, getEventListRv.Header.PacketId);
                                                            isRecvDone = false;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, getEventListDataDescriptor.Header.PacketId);
                                                    }
                                                }
                                                else
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, getEventListDataDescriptor.Header.PacketId);
                                                }
                                            }
                                            else
                                            {
                                                if (getEventListRv.Data is AckPayload)
                                                {
                                                    AckPayload ackPayload = (AckPayload)getEventListRv.Data;

                                                    if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                    {
                                                        // An OK ack where list data was expected is an
                                                        // error.
                                                        CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, getEventListDataDescriptor.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.CRC_ERROR, getEventListRv.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.MISSING_AUTHENTATION, getEventListRv.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.INVALID_SESSION_ID, getEventListRv.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_DATA_ERROR)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.DATA_ERROR, getEventListRv.Header.PacketId);
                                                    }
                                                }
                                                else
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, getEventListDataDescriptor.Header.PacketId);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            CommandFinished(currentCommand, CommandStatus.CRC_ERROR, getEventListDataDescriptor.Header.PacketId);
                                        }
                                    }
                                    else
                                    {
                                        CommandFinished(currentCommand, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, getEventListDataDescriptor.Header.PacketId);
                                    }
                                }
                            }
                            break;

                        // Pages through the device's file list the same way. recvOffset counts
                        // list items, and each run starts with a fresh fileListBuilder.
                        case ComCommand.COM_CMD_GET_FILELIST:
                            {
                                Boolean isRecvDone = false;
                                Int32 recvOffset = 0;
                                Boolean isConnectionError;
                                fileListBuilder = new FileListBuilder();

                                while (!isRecvDone)
                                {
                                    isRecvDone = true;
                                    GetFileListPayload getFileListPayload = new GetFileListPayload(recvOffset);
                                    DataDescriptor getFileListDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), getFileListPayload);

                                    DataDescriptor getFileListRv = SendDataDescriptor(null, getFileListDataDescriptor, out isConnectionError);

                                    if (getFileListRv != null)
                                    {
                                        if (getFileListRv.IsValidCrc())
                                        {
                                            DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)getFileListRv.Header.Type;

                                            if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_FILELIST &&
                                                getFileListDataDescriptor.Header.SessionId == getFileListRv.Header.SessionId &&
                                                getFileListDataDescriptor.Header.PacketId == getFileListRv.Header.PacketId)
                                            {
                                                if (getFileListRv.Data is FileListPayload)
                                                {
                                                    FileListPayload fileListPayload = (FileListPayload)getFileListRv.Data;
                                                    // The payload is turned back into bytes and parsed
                                                    // as a list; null from FromArray is a
                                                    // RESPONSE_ERROR.
                                                    FileListBuilder fileListRv = FileListBuilder.FromArray(fileListPayload.ToArray());

                                                    if (fileListRv != null)
                                                    {
                                                        fileListBuilder.AddRange(fileListRv);
                                                        // The next request starts after the items already
                                                        // received.
                                                        recvOffset += fileListRv.FileListItems.Count;

                                                        if ((getFileListRv.Header.Flags & DataHeader.FLAG_LAST) != 0)
                                                        {
                                                            CommandFinished(currentCommand, CommandStatus.OK, getFileListRv.Header.PacketId);
                                                        }
                                                        else
                                                        {
                                                            CommandFinished(currentCommand, CommandStatus.OK_PARTIALLY, getFileListRv.Header.PacketId);
                                                            isRecvDone = false;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, getFileListDataDescriptor.Header.PacketId);
                                                    }
                                                }
                                                else
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, getFileListDataDescriptor.Header.PacketId);
                                                }
                                            }
                                            else
                                            {
                                                if (getFileListRv.Data is AckPayload)
                                                {
                                                    AckPayload ackPayload = (AckPayload)getFileListRv.Data;

                                                    if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, getFileListDataDescriptor.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.CRC_ERROR, getFileListRv.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.MISSING_AUTHENTATION, getFileListRv.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.INVALID_SESSION_ID, getFileListRv.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_DATA_ERROR)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.DATA_ERROR, getFileListRv.Header.PacketId);
                                                    }
                                                }
                                                else
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, getFileListDataDescriptor.Header.PacketId);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            CommandFinished(currentCommand, CommandStatus.CRC_ERROR, getFileListDataDescriptor.Header.PacketId);
                                        }
                                    }
                                    else
                                    {
                                        CommandFinished(currentCommand, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, getFileListDataDescriptor.Header.PacketId);
                                    }
                                }
                            }
                            break;

                        // Downloads the file named by fileOpFilename in pieces into a fresh
                        // fileBuilder. recvOffset counts bytes, so a first piece of 512 bytes
                        // makes the next request start at byte 512. fileOpFilename is read for
                        // every request, so changing it mid-transfer changes the later requests.
                        case ComCommand.COM_CMD_GET_FILE:
                            {
                                Boolean isRecvDone = false;
                                Int32 recvOffset = 0;
                                Boolean isConnectionError;
                                Debug.WriteLine("GET_FILE request...");
                                // FILE and BULK_FILE upload from this same fileBuilder, so a
                                // download replaces any data set for upload.
                                fileBuilder = new FileBuilder();

                                while (!isRecvDone)
                                {
                                    isRecvDone = true;
                                    GetFilePayload getFilePayload = new GetFilePayload(fileOpFilename, recvOffset);
                                    DataDescriptor getFileDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), getFilePayload);

                                    DataDescriptor getFileRv = SendDataDescriptor(null, getFileDataDescriptor, out isConnectionError);

                                    if (getFileRv != null)
                                    {
                                        if (getFileRv.IsValidCrc())
                                        {
                                            DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)getFileRv.Header.Type;

                                            if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_FILE &&
                                                getFileDataDescriptor.Header.SessionId == getFileRv.Header.SessionId &&
                                                getFileDataDescriptor.Header.PacketId == getFileRv.Header.PacketId)
                                            {
                                                if (getFileRv.Data is FilePayload)
                                                {
                                                    FilePayload filePayload = (FilePayload)getFileRv.Data;
                                                    // The payload is turned back into bytes and parsed
                                                    // into a FileBuilder; null ends the download with
                                                    // RESPONSE_ERROR.
                                                    FileBuilder fileRv = FileBuilder.FromArray(filePayload.ToArray());

                                                    if (fileRv != null)
                                                    {
                                                        fileBuilder.AddRange(fileRv.FileArray);
                                                        // The offset advances by the bytes in this piece,
                                                        // not by a packet count.
                                                        recvOffset += fileRv.FileArray.Count;

                                                        if ((getFileRv.Header.Flags & DataHeader.FLAG_LAST) != 0)
                                                        {
                                                            CommandFinished(currentCommand, CommandStatus.OK, getFileRv.Header.PacketId);
                                                        }
                                                        else
                                                        {
                                                            CommandFinished(currentCommand, CommandStatus.OK_PARTIALLY, getFileRv.Header.PacketId);
                                                            isRecvDone = false;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, getFileDataDescriptor.Header.PacketId);
                                                    }
                                                }
                                                else
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, getFileDataDescriptor.Header.PacketId);
                                                }
                                            }
                                            else
                                            {
                                                if (getFileRv.Data is AckPayload)
                                                {
                                                    AckPayload ackPayload = (AckPayload)getFileRv.Data;

                                                    if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, getFileDataDescriptor.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.CRC_ERROR, getFileRv.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.MISSING_AUTHENTATION, getFileRv.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.INVALID_SESSION_ID, getFileRv.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_DATA_ERROR)
                                                    {
                                                        CommandFinished(currentCommand, CommandStatus.DATA_ERROR, getFileRv.Header.PacketId);
                                                    }
                                                }
                                                else
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, getFileDataDescriptor.Header.PacketId);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            CommandFinished(currentCommand, CommandStatus.CRC_ERROR, getFileDataDescriptor.Header.PacketId);
                                        }
                                    }
                                    else
                                    {
                                        CommandFinished(currentCommand, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, getFileDataDescriptor.Header.PacketId);
                                    }
                                }
                            }
                            break;

                        // Uploads fileBuilder's bytes to fileOpFilename, starting at offset 0.
                        // Each round sends one chunk (FILE) or a batch of up to 8 packets
                        // (BULK_FILE) and waits for one ack. An OK ack advances sendFilePos and
                        // resets the retry count. A failed round waits 4000 ms and repeats from
                        // the same offset, and after 10 failed rounds in a row the error is
                        // reported and the upload stops. All results are reported as COM_CMD_FILE.
                        case ComCommand.COM_CMD_FILE:
                        case ComCommand.COM_CMD_BULK_FILE:
                            {
                                Boolean isLast = false;
                                int retryCount = 0;
                                // Counts failed rounds at the current offset. The loop test
                                // increments it before each round, so each chunk gets 10 tries and
                                // the error is reported only on the tenth.
                                int maxRetry = 10;
                                sendFilePos = 0;
                                Boolean isConnectionError = false;

                                // Snapshot taken once, so later changes to FileBuilder do not
                                // affect this upload.
                                Byte[] fileData = fileBuilder.FileArray.ToArray();

                                // The loop ends on the last OK ack, or after the tenth failed
                                // round in a row.
                                while (!isLast && retryCount++ < maxRetry)
                                {
                                    int sendFileDataSize = 0;
                                    DataDescriptor dataDescriptorTransmit = null;
                                    DataDescriptor dataDescriptorReceive = null;

                                    // The pause comes only before a retry. After an OK ack
                                    // retryCount is back to 0 and the next round starts at once.
                                    if (retryCount > 1)
                                    {
                                        Thread.Sleep(4000);
                                    }

                                    if (currentCommand == ComCommand.COM_CMD_BULK_FILE)
                                    {
                                        int packetSize = BulkFilePayload.GetPacketSize(fileOpFilename);
                                        // Ceiling of the remaining bytes over packetSize, capped
                                        // at 8. With 10000 bytes left and packets of 1024, (10000
                                        // + 1023) / 1024 = 10, which the cap lowers to 8.
                                        int packetCount = (fileData.Length - sendFilePos + (packetSize - 1)) / packetSize;
                                        packetCount = Math.Min(packetCount, 8);

                                        // Only the reply to the batch's last packet is read, so
                                        // stale input is cleared before the batch.
                                        deviceConnector.Purge();

                                        List<byte> sendBuffer = new List<byte>();

                                        int sendFilePosTemp = 0;

                                        for (int i = 0; i < packetCount; i++)
                                        {
                                            int sendFileDataSizeTemp;
                                            // Each packet starts where the previous one ended. Its
                                            // out size is added to sendFilePosTemp, and the
                                            // batch's bytes count toward sendFilePos only after
                                            // the ack.
                                            BulkFilePayload bulkFilePayload = BulkFilePayload.FromParams(i, packetCount - 1, sendFilePos + sendFilePosTemp, fileOpFilename, fileData.Length, fileData, out sendFileDataSizeTemp);
                                            sendFilePosTemp += sendFileDataSizeTemp;
                                            // Every packet gets its own packet id, and the ack has
                                            // to match the id of the last one.
                                            dataDescriptorTransmit = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), bulkFilePayload);
                                            Debug.WriteLine(string.Format("Send [{0}]: {1:X2}", DateTime.Now, dataDescriptorTransmit.Header.PacketId));

                                            // All but the last packet are given their CRC and
                                            // collected. SendDataDescriptor then sends the last
                                            // one with the collected bytes ahead of it in a single
                                            // write.
                                            if (i < packetCount - 1)
                                            {
                                                dataDescriptorTransmit.MakeCrc();
                                                sendBuffer.AddRange(dataDescriptorTransmit.ToArray());
                                            }
                                            else
                                            {
                                                // The minimum timeout grows with the whole file
                                                // size, 300 ms per 4096 bytes plus 500 ms. A
                                                // 40960-byte file gives 10 * 300 + 500 = 3500 ms,
                                                // raised to the base timeout if that is larger.
                                                dataDescriptorReceive = SendDataDescriptor(sendBuffer.ToArray(), dataDescriptorTransmit, Convert.ToInt32((double)fileData.Length / 4096 * 0.3 * 1000) + 500, out isConnectionError);
                                            }
                                        }

                                        // Total file bytes in the batch; sendFilePos moves by this
                                        // amount only on an OK ack.
                                        sendFileDataSize += sendFilePosTemp;
                                    }
                                    else
                                    {
                                        // FILE sends one chunk per round, sized by
                                        // FilePayload.FromParams through its out value.
                                        FilePayload filePayload = FilePayload.FromParams(sendFilePos, fileOpFilename, fileData.Length, fileData, out sendFileDataSize);
                                        dataDescriptorTransmit = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), filePayload);
                                        // The same size-based minimum timeout as the batched path.
                                        dataDescriptorReceive = SendDataDescriptor(null, dataDescriptorTransmit, Convert.ToInt32((double)fileData.Length / 4096 * 0.3 * 1000) + 500, out isConnectionError);
                                    }

                                    if (dataDescriptorReceive != null)
                                    {
                                        if (dataDescriptorReceive.IsValidCrc())
                                        {
                                            DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)dataDescriptorReceive.Header.Type;

                                            if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_ACK &&
                                                dataDescriptorTransmit.Header.SessionId == dataDescriptorReceive.Header.SessionId &&
                                                dataDescriptorTransmit.Header.PacketId == dataDescriptorReceive.Header.PacketId)
                                            {
                                                if (dataDescriptorReceive.Data is AckPayload)
                                                {
                                                    AckPayload ackPayload = (AckPayload)dataDescriptorReceive.Data;

                                                    if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                    {
                                                        // The offset advances only on OK. Any other status
                                                        // leaves sendFilePos as it is, and the next round
                                                        // sends the same data again.
                                                        sendFilePos += sendFileDataSize;
                                                        retryCount = 0;

                                                        // The upload ends once every byte has been
                                                        // acknowledged. Each earlier chunk reports
                                                        // OK_PARTIALLY, and listeners can read SendFilePos
                                                        // as progress.
                                                        if (fileData.Length == sendFilePos)
                                                        {
                                                            isLast = true;
                                                            CommandFinished(ComCommand.COM_CMD_FILE, CommandStatus.OK, dataDescriptorTransmit.Header.PacketId);
                                                        }
                                                        else
                                                        {
                                                            CommandFinished(ComCommand.COM_CMD_FILE, CommandStatus.OK_PARTIALLY, dataDescriptorTransmit.Header.PacketId);
                                                        }
                                                    }

                                                    // Non-OK acks are reported only on the tenth try;
                                                    // earlier ones are retried without any report.
                                                    if (retryCount == maxRetry)
                                                    {
                                                        if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                        {
                                                            CommandFinished(ComCommand.COM_CMD_FILE, CommandStatus.CRC_ERROR, dataDescriptorReceive.Header.PacketId);
                                                        }
                                                        else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                        {
                                                            CommandFinished(ComCommand.COM_CMD_FILE, CommandStatus.MISSING_AUTHENTATION, dataDescriptorReceive.Header.PacketId);
                                                        }
                                                        else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                        {
                                                            CommandFinished(ComCommand.COM_CMD_FILE, CommandStatus.INVALID_SESSION_ID, dataDescriptorReceive.Header.PacketId);
                                                        }
                                                        else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_DATA_ERROR)
                                                        {
                                                            CommandFinished(ComCommand.COM_CMD_FILE, CommandStatus.DATA_ERROR, dataDescriptorReceive.Header.PacketId);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Unexpected payloads, id mismatches, bad CRCs and
                                                    // missing replies are also retried silently until
                                                    // the tenth try.
                                                    if (retryCount == maxRetry)
                                                    {
                                                        CommandFinished(ComCommand.COM_CMD_FILE, CommandStatus.RESPONSE_ERROR, dataDescriptorTransmit.Header.PacketId);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                if (retryCount == maxRetry)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_FILE, CommandStatus.RESPONSE_ERROR, dataDescriptorTransmit.Header.PacketId);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (retryCount == maxRetry)
                                            {
                                                CommandFinished(ComCommand.COM_CMD_FILE, CommandStatus.CRC_ERROR, dataDescriptorTransmit.Header.PacketId);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (retryCount == maxRetry)
                                        {
                                            CommandFinished(ComCommand.COM_CMD_FILE, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, dataDescriptorTransmit.Header.PacketId);
                                        }
                                    }
                                }
                            }
                            break;

                        // Requests a status packet, stores it in statusPayload and reports OK. An
                        // ack that echoes the request's ids with status OK is also reported as OK,
                        // but statusPayload is left as it was.
                        case ComCommand.COM_CMD_GET_STATUS:
                            {
                                Boolean isConnectionError;
                                GetStatusPayload getStatusPayload = new GetStatusPayload();
                                DataDescriptor getStatusDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), getStatusPayload);

                                Debug.WriteLine("GET_STATUS request...");
                                DataDescriptor getStatusRv = SendDataDescriptor(null, getStatusDataDescriptor, out isConnectionError);

                                if (getStatusRv != null)
                                {
                                    if (getStatusRv.IsValidCrc())
                                    {
                                        DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)getStatusRv.Header.Type;

                                        if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_STATUS &&
                                            getStatusDataDescriptor.Header.SessionId == getStatusRv.Header.SessionId &&
                                            getStatusDataDescriptor.Header.PacketId == getStatusRv.Header.PacketId)
                                        {
                                            if (getStatusRv.Data is StatusPayload)
                                            {
                                                // The stored status is what StatusPayload returns to
                                                // listeners once they get the OK.
                                                statusPayload = (StatusPayload)getStatusRv.Data;
                                                CommandFinished(ComCommand.COM_CMD_GET_STATUS, CommandStatus.OK, getStatusRv.Header.PacketId);
                                                Debug.WriteLine("GET_STATUS request OK");
                                            }
                                            else
                                            {
                                                CommandFinished(ComCommand.COM_CMD_GET_STATUS, CommandStatus.RESPONSE_ERROR, getStatusDataDescriptor.Header.PacketId);
                                            }
                                        }
                                        else
                                        {
                                            if ((DataHeader.RemoterDataType)getStatusRv.Header.Type == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_ACK &&
                                                getStatusDataDescriptor.Header.SessionId == getStatusRv.Header.SessionId &&
                                                getStatusDataDescriptor.Header.PacketId == getStatusRv.Header.PacketId)
                                            {
                                                if (getStatusRv.Data is AckPayload)
                                                {
                                                    AckPayload ackPayload = (AckPayload)getStatusRv.Data;

                                                    if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                    {
                                                        CommandFinished(ComCommand.COM_CMD_GET_STATUS, CommandStatus.OK, getStatusRv.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                    {
                                                        CommandFinished(ComCommand.COM_CMD_GET_STATUS, CommandStatus.CRC_ERROR, getStatusRv.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                    {
                                                        CommandFinished(ComCommand.COM_CMD_GET_STATUS, CommandStatus.MISSING_AUTHENTATION, getStatusRv.Header.PacketId);
                                                    }
                                                    else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                    {
                                                        CommandFinished(ComCommand.COM_CMD_GET_STATUS, CommandStatus.INVALID_SESSION_ID, getStatusRv.Header.PacketId);
                                                    }
                                                }
                                                else
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_GET_STATUS, CommandStatus.RESPONSE_ERROR, getStatusDataDescriptor.Header.PacketId);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        CommandFinished(ComCommand.COM_CMD_GET_STATUS, CommandStatus.CRC_ERROR, getStatusDataDescriptor.Header.PacketId);
                                    }
                                }
                                else
                                {
                                    CommandFinished(ComCommand.COM_CMD_GET_STATUS, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, getStatusDataDescriptor.Header.PacketId);
                                }
                            }
                            break;

                        // Both commands send a StopAlarmPayload whose flag is true only for
                        // ERASE_EVENT_LIST, wait at least 2000 ms for the ack, and report every
                        // result as COM_CMD_STOP_ALARMS.
                        case ComCommand.COM_CMD_STOP_ALARMS:
                        case ComCommand.COM_CMD_ERASE_EVENT_LIST:
                            {
                                Boolean isConnectionError;
                                StopAlarmPayload stopAlarmPayload = new StopAlarmPayload(currentCommand == ComCommand.COM_CMD_ERASE_EVENT_LIST);
                                DataDescriptor stopAlarmDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), stopAlarmPayload);

                                DataDescriptor stopAlarmRv = SendDataDescriptor(null, stopAlarmDataDescriptor, 2000, out isConnectionError);

                                if (stopAlarmRv != null)
                                {
                                    if (stopAlarmRv.IsValidCrc())
                                    {
                                        DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)stopAlarmRv.Header.Type;

                                        if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_ACK &&
                                            stopAlarmDataDescriptor.Header.SessionId == stopAlarmRv.Header.SessionId &&
                                            stopAlarmDataDescriptor.Header.PacketId == stopAlarmRv.Header.PacketId)
                                        {
                                            if (stopAlarmRv.Data is AckPayload)
                                            {
                                                AckPayload ackPayload = (AckPayload)stopAlarmRv.Data;

                                                if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_STOP_ALARMS, CommandStatus.OK, stopAlarmRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_STOP_ALARMS, CommandStatus.CRC_ERROR, stopAlarmRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_STOP_ALARMS, CommandStatus.MISSING_AUTHENTATION, stopAlarmRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_STOP_ALARMS, CommandStatus.INVALID_SESSION_ID, stopAlarmRv.Header.PacketId);
                                                }
                                            }
                                            else
                                            {
                                                CommandFinished(ComCommand.COM_CMD_STOP_ALARMS, CommandStatus.RESPONSE_ERROR, stopAlarmDataDescriptor.Header.PacketId);
                                            }
                                        }
                                        else
                                        {
                                            CommandFinished(ComCommand.COM_CMD_STOP_ALARMS, CommandStatus.RESPONSE_ERROR, stopAlarmDataDescriptor.Header.PacketId);
                                        }
                                    }
                                    else
                                    {
                                        CommandFinished(ComCommand.COM_CMD_STOP_ALARMS, CommandStatus.CRC_ERROR, stopAlarmDataDescriptor.Header.PacketId);
                                    }
                                }
                                else
                                {
                                    CommandFinished(ComCommand.COM_CMD_STOP_ALARMS, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, stopAlarmDataDescriptor.Header.PacketId);
                                }
                            }
                            break;

                        // Sends this machine's local clock, read when the command runs, and waits
                        // at least 2000 ms for the ack.
                        case ComCommand.COM_CMD_SYNC_DATETIME:
                            {
                                Boolean isConnectionError;
                                SyncDateTimePayload syncDateTimePayload = new SyncDateTimePayload(DateTime.Now);
                                DataDescriptor syncDateTimeDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), syncDateTimePayload);

                                DataDescriptor syncDateTimeRv = SendDataDescriptor(null, syncDateTimeDataDescriptor, 2000, out isConnectionError);

                                if (syncDateTimeRv != null)
                                {
                                    if (syncDateTimeRv.IsValidCrc())
                                    {
                                        DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)syncDateTimeRv.Header.Type;

                                        if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_ACK &&
                                            syncDateTimeDataDescriptor.Header.SessionId == syncDateTimeRv.Header.SessionId &&
                                            syncDateTimeDataDescriptor.Header.PacketId == syncDateTimeRv.Header.PacketId)
                                        {
                                            if (syncDateTimeRv.Data is AckPayload)
                                            {
                                                AckPayload ackPayload = (AckPayload)syncDateTimeRv.Data;

                                                if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_SYNC_DATETIME, CommandStatus.OK, syncDateTimeRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_SYNC_DATETIME, CommandStatus.CRC_ERROR, syncDateTimeRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_SYNC_DATETIME, CommandStatus.MISSING_AUTHENTATION, syncDateTimeRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                {
                                                    CommandFinished(ComCommand.COM_CMD_SYNC_DATETIME, CommandStatus.INVALID_SESSION_ID, syncDateTimeRv.Header.PacketId);
                                                }
                                            }
                                            else
                                            {
                                                CommandFinished(ComCommand.COM_CMD_SYNC_DATETIME, CommandStatus.RESPONSE_ERROR, syncDateTimeDataDescriptor.Header.PacketId);
                                            }
                                        }
                                        else
                                        {
                                            CommandFinished(ComCommand.COM_CMD_SYNC_DATETIME, CommandStatus.RESPONSE_ERROR, syncDateTimeDataDescriptor.Header.PacketId);
                                        }
                                    }
                                    else
                                    {
                                        CommandFinished(ComCommand.COM_CMD_SYNC_DATETIME, CommandStatus.CRC_ERROR, syncDateTimeDataDescriptor.Header.PacketId);
                                    }
                                }
                                else
                                {
                                    CommandFinished(ComCommand.COM_CMD_SYNC_DATETIME, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, syncDateTimeDataDescriptor.Header.PacketId);
                                }
                            }
                            break;

                        // Dials the device over a modem with plain AT commands, not framed
                        // packets. DTR is raised for 100 ms and then dropped for 100 ms. AT,
                        // AT+CPIN? and AT+CREG? must each give their exact expected reply before
                        // ATD dials CsdPhoneNumber with 30 s for CONNECT 9600. The first failing
                        // step stops the chain, and the result is reported with packet id 0.
                        case ComCommand.COM_CMD_CSD_CONNECT:
                            {
                                Boolean isOk = false;

                                // DTR is pulsed before the first AT command, with a 100 ms settle
                                // after each change.
                                deviceConnector.EnableDTR(true);
                                Thread.Sleep(100);
                                deviceConnector.EnableDTR(false);
                                Thread.Sleep(100);
                                
                                if (SendAtCommand("AT", "OK"))
                                {
                                    if (SendAtCommand("AT+CPIN?", "+CPIN: READY\r\n\r\nOK"))
                                    {
                                        if (SendAtCommand("AT+CREG?", "+CREG: 0,1\r\n\r\nOK"))
                                        {
                                            // Only this step overrides the 8000 ms ModemTimeoutMS
                                            // default.
                                            if (SendAtCommand(String.Format("ATD{0}", CsdPhoneNumber), "CONNECT 9600", 30000))
                                            {
                                                isOk = true;
                                            }
                                        }
                                    }
                                }

                                if (isOk)
                                {
                                    CommandFinished(ComCommand.COM_CMD_CSD_CONNECT, CommandStatus.OK, 0);
                                }
                                else
                                {
                                    CommandFinished(ComCommand.COM_CMD_CSD_CONNECT, CommandStatus.RESPONSE_ERROR, 0);
                                }
                            }
                            break;

                        // Pulses DTR for 100 ms and reports OK without checking any reply.
                        case ComCommand.COM_CMD_CSD_DISCONNECT:
                            {
                                deviceConnector.EnableDTR(true);
                                Thread.Sleep(100);
                                deviceConnector.EnableDTR(false);
                                CommandFinished(ComCommand.COM_CMD_CSD_DISCONNECT, CommandStatus.OK, 0);
                            }
                            break;

                        // Checks that a modem echoes AT and answers OK within ComTimeoutMS instead
                        // of the longer modem default.
                        case ComCommand.COM_CMD_AT_CHECK:
                            {
                                if (SendAtCommand("AT", "OK", ComTimeoutMS))
                                {
                                    CommandFinished(currentCommand, CommandStatus.OK, 0);
                                }
                                else
                                {
                                    CommandFinished(currentCommand, CommandStatus.CONNECTION_ERROR, 0);
                                }
                            }
                            break;

                        // Sends RelayIndex as it stands when the command runs, and waits at least
                        // 2000 ms for the ack.
                        case ComCommand.COM_CMD_INVERT_RELAY:
                            {
                                Boolean isConnectionError;
                                InvertRelayPayload invertRelayPayload = new InvertRelayPayload(RelayIndex);
                                DataDescriptor invertRelayDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), invertRelayPayload);

                                DataDescriptor invertRelayRv = SendDataDescriptor(null, invertRelayDataDescriptor, 2000, out isConnectionError);

                                if (invertRelayRv != null)
                                {
                                    if (invertRelayRv.IsValidCrc())
                                    {
                                        DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)invertRelayRv.Header.Type;

                                        if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_ACK &&
                                            invertRelayDataDescriptor.Header.SessionId == invertRelayRv.Header.SessionId &&
                                            invertRelayDataDescriptor.Header.PacketId == invertRelayRv.Header.PacketId)
                                        {
                                            if (invertRelayRv.Data is AckPayload)
                                            {
                                                AckPayload ackPayload = (AckPayload)invertRelayRv.Data;

                                                if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.OK, invertRelayRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.CRC_ERROR, invertRelayRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.MISSING_AUTHENTATION, invertRelayRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.INVALID_SESSION_ID, invertRelayRv.Header.PacketId);
                                                }
                                            }
                                            else
                                            {
                                                CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, invertRelayDataDescriptor.Header.PacketId);
                                            }
                                        }
                                        else
                                        {
                                            CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, invertRelayDataDescriptor.Header.PacketId);
                                        }
                                    }
                                    else
                                    {
                                        CommandFinished(currentCommand, CommandStatus.CRC_ERROR, invertRelayDataDescriptor.Header.PacketId);
                                    }
                                }
                                else
                                {
                                    CommandFinished(currentCommand, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, invertRelayDataDescriptor.Header.PacketId);
                                }
                            }
                            break;

                        // Sends the module serial and password from the GprsModuleSerial and
                        // GprsPassword properties. A WRONG_PW ack is passed on as WRONG_PW.
                        case ComCommand.COM_CMD_CHECK_GPRS_PW:
                            {
                                Boolean isConnectionError;
                                GprsPasswordPayload gprsPasswordPayload = new GprsPasswordPayload(GprsModuleSerial, GprsPassword);
                                DataDescriptor gprsPasswordDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), gprsPasswordPayload);

                                DataDescriptor gprsPasswordRv = SendDataDescriptor(null, gprsPasswordDataDescriptor, out isConnectionError);

                                if (gprsPasswordRv != null)
                                {
                                    if (gprsPasswordRv.IsValidCrc())
                                    {
                                        DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)gprsPasswordRv.Header.Type;

                                        if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_ACK &&
                                            gprsPasswordDataDescriptor.Header.SessionId == gprsPasswordRv.Header.SessionId &&
                                            gprsPasswordDataDescriptor.Header.PacketId == gprsPasswordRv.Header.PacketId)
                                        {
                                            if (gprsPasswordRv.Data is AckPayload)
                                            {
                                                AckPayload ackPayload = (AckPayload)gprsPasswordRv.Data;

                                                if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.OK, gprsPasswordRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.CRC_ERROR, gprsPasswordRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.MISSING_AUTHENTATION, gprsPasswordRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.INVALID_SESSION_ID, gprsPasswordRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_WRONG_PW)
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.WRONG_PW, gprsPasswordRv.Header.PacketId);
                                                }
                                            }
                                            else
                                            {
                                                CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, gprsPasswordDataDescriptor.Header.PacketId);
                                            }
                                        }
                                        else
                                        {
                                            CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, gprsPasswordDataDescriptor.Header.PacketId);
                                        }
                                    }
                                    else
                                    {
                                        CommandFinished(currentCommand, CommandStatus.CRC_ERROR, gprsPasswordDataDescriptor.Header.PacketId);
                                    }
                                }
                                else
                                {
                                    CommandFinished(currentCommand, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, gprsPasswordDataDescriptor.Header.PacketId);
                                }
                            }
                            break;

                        // Sends simPin and maps the ack the same way as CHECK_GPRS_PW. Whatever
                        // the outcome, isWaitingForSimCheck is cleared afterwards.
                        case ComCommand.COM_CMD_SIMPIN:
                            {
                                Boolean isConnectionError;
                                SimPinPayload simPinPayload = new SimPinPayload(simPin);
                                DataDescriptor simPinDataDescriptor = new DataDescriptor(sessionId, GetNextPacketId(), (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), simPinPayload);

                                DataDescriptor simPinRv = SendDataDescriptor(null, simPinDataDescriptor, out isConnectionError);

                                if (simPinRv != null)
                                {
                                    if (simPinRv.IsValidCrc())
                                    {
                                        DataHeader.RemoterDataType remoterDataType = (DataHeader.RemoterDataType)simPinRv.Header.Type;

                                        if (remoterDataType == DataHeader.RemoterDataType.REMOTER_DATA_TYPE_ACK &&
                                            simPinDataDescriptor.Header.SessionId == simPinRv.Header.SessionId &&
                                            simPinDataDescriptor.Header.PacketId == simPinRv.Header.PacketId)
                                        {
                                            if (simPinRv.Data is AckPayload)
                                            {
                                                AckPayload ackPayload = (AckPayload)simPinRv.Data;

                                                if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_OK)
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.OK, simPinRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_CRC_ERROR)
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.CRC_ERROR, simPinRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_MISSING_AUTHENTATION)
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.MISSING_AUTHENTATION, simPinRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_INVALID_SESSION_ID)
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.INVALID_SESSION_ID, simPinRv.Header.PacketId);
                                                }
                                                else if (ackPayload.Status == AckPayload.AckStatus.ACK_STATUS_WRONG_PW)
                                                {
                                                    CommandFinished(currentCommand, CommandStatus.WRONG_PW, simPinRv.Header.PacketId);
                                                }
                                            }
                                            else
                                            {
                                                CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, simPinDataDescriptor.Header.PacketId);
                                            }
                                        }
                                        else
                                        {
                                            CommandFinished(currentCommand, CommandStatus.RESPONSE_ERROR, simPinDataDescriptor.Header.PacketId);
                                        }
                                    }
                                    else
                                    {
                                        CommandFinished(currentCommand, CommandStatus.CRC_ERROR, simPinDataDescriptor.Header.PacketId);
                                    }
                                }
                                else
                                {
                                    CommandFinished(currentCommand, isConnectionError ? CommandStatus.DEVICE_CONNECTION_ERROR : CommandStatus.CONNECTION_ERROR, simPinDataDescriptor.Header.PacketId);
                                }

                                // Cleared only after CommandFinished has returned, so handlers
                                // still see the flag set.
                                isWaitingForSimCheck = false;
                            }
                            break;

                        // Writes a fixed string straight to the connector; no reply is read and
                        // nothing is reported.
                        case ComCommand.COM_CMD_FAKE_PACKET:
                            {
                                deviceConnector.Send("12345");
                            }
                            break;
                    }

                    // Cleared after every command, even while more are queued; AddCommand sets it
                    // again for each new command.
                    isBusy = false;
                }
            }
        }


        /// <summary>
        /// Uses the modem default of 8000 ms for each read.
        /// </summary>
        private Boolean SendAtCommand(String cmdText, String responseText)
        {
            return SendAtCommand(cmdText, responseText, ModemTimeoutMS);
        }

        /// <summary>
        /// Sends an AT command and checks the modem's echo and answer byte for byte. The echo must
        /// be the command followed by CR CR LF or by CR LF CR LF, and then exactly the expected
        /// text plus CR LF. For AT and OK it reads 5 bytes expecting AT\r\r\n, then 4 bytes
        /// expecting OK\r\n. With responseText null only the send is checked. Any extra, missing or
        /// different byte gives false.
        /// </summary>
        private Boolean SendAtCommand(String cmdText, String responseText, int timeOut)
        {
            Boolean isOk = false;
            // A short pause and a purge keep leftover modem output from being read as the echo.
            Thread.Sleep(100);
            deviceConnector.Purge();

            // A failed send returns false without reading anything.
            if (deviceConnector.Send(String.Format("{0}\r\n", cmdText)))
            {
                if (responseText != null)
                {
                    // Reads the length of the CR CR LF echo first, which is one byte short of the
                    // CR LF CR LF form.
                    Byte[] readBuf = deviceConnector.Read(cmdText.Length + 3, timeOut);

                    if (readBuf != null)
                    {
                        bool isResult = false;

                        // Echo form with CR CR LF after the command.
                        if (Encoding.ASCII.GetString(readBuf).Equals(String.Format("{0}\r\r\n", cmdText)))
                        {
                            isResult = true;
                        }

                        if (!isResult)
                        {
                            // One more byte completes the CR LF CR LF echo. The first read held
                            // the command, CR, LF and CR, and this read adds the final LF.
                            Byte[] readBuf2 = deviceConnector.Read(1, timeOut);

                            if (readBuf2 != null)
                            {
                                byte[] buffer = new byte[readBuf.Length + readBuf2.Length];
                                Array.Copy(readBuf, buffer, readBuf.Length);
                                Array.Copy(readBuf2, 0, buffer, readBuf.Length, readBuf2.Length);

                                // Echo form with CR LF CR LF after the command, checked over both
                                // reads together.
                                if (Encoding.ASCII.GetString(buffer).Equals(String.Format("{0}\r\n\r\n", cmdText)))
                                {
                                    isResult = true;
                                }
                            }
                        }

                        if (isResult)
                        {
                            // Reads exactly the expected reply plus CR LF. For +CPIN:
                            // READY\r\n\r\nOK, which is 18 characters, that means 20 bytes.
                            readBuf = deviceConnector.Read(responseText.Length + 2, timeOut);

                            if (readBuf != null)
                            {
                                // The whole reply must match exactly; nothing is trimmed and no
                                // partial match is accepted.
                                if (Encoding.ASCII.GetString(readBuf).Equals(String.Format("{0}\r\n", responseText)))
                                {
                                    isOk = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // With nothing expected, a successful send counts as success.
                    isOk = true;
                }
            }


            return isOk;
        }

        /// <summary>
        /// Replaces the transport the worker uses. The worker reads the field on every call, so a
        /// swap while a command runs takes effect partway through it.
        /// </summary>
        public DeviceConnector DeviceConnector
        {
            get
            {
                return deviceConnector;
            }
            set
            {
                deviceConnector = value;
            }
        }

        /// <summary>
        /// GET_CONFIG, COMPARE_CONFIG and CONFIG replace the builder behind this property, so read
        /// it again after they report instead of keeping an old reference. CONFIG uploads whatever
        /// builder is set here when it runs.
        /// </summary>
        public ConfigBuilder ConfigBuilder
        {
            get
            {
                return configBuilder;
            }
            set
            {
                configBuilder = value;
            }
        }

        /// <summary>
        /// Replaced by each GET_EVENTLIST or GET_EVENTLIST2 run.
        /// </summary>
        public EventListBuilder EventListBuilder
        {
            get
            {
                return eventListBuilder;
            }
            set
            {
                eventListBuilder = value;
            }
        }

        /// <summary>
        /// Replaced by each GET_FILELIST run.
        /// </summary>
        public FileListBuilder FileListBuilder
        {
            get
            {
                return fileListBuilder;
            }
            set
            {
                fileListBuilder = value;
            }
        }

        /// <summary>
        /// Both the target of GET_FILE and the source for FILE and BULK_FILE uploads; set it before
        /// queuing an upload.
        /// </summary>
        public FileBuilder FileBuilder
        {
            get
            {
                return fileBuilder;
            }
            set
            {
                fileBuilder = value;
            }
        }

        /// <summary>
        /// Read when COM_CMD_CONSOLE runs, not when it is queued.
        /// </summary>
        public Byte[] ConsoleInData
        {
            get
            {
                return consoleInData;
            }
            set
            {
                consoleInData = value;
            }
        }

        /// <summary>
        /// Replaced as a whole by every console reply, including console packets that arrive during
        /// other requests.
        /// </summary>
        public List<ConsolePayload.ConsoleData> ConsoleOutDatas
        {
            get
            {
                return consoleOutDatas;
            }
            set
            {
                consoleOutDatas = value;
            }
        }

        /// <summary>
        /// True from AddCommand until the worker finishes its next command; ForceCommand leaves it
        /// unchanged.
        /// </summary>
        public Boolean IsBusy
        {
            get
            {
                return isBusy;
            }
            set
            {
                isBusy = value;
            }
        }

        /// <summary>
        /// Read by GET_FILE on every page request and by both upload commands.
        /// </summary>
        public String FileOpFilename
        {
            get
            {
                return fileOpFilename;
            }
            set
            {
                fileOpFilename = value;
            }
        }

        /// <summary>
        /// Upload progress in bytes. The worker resets it to 0 at the start of FILE or BULK_FILE
        /// and advances it on each OK ack.
        /// </summary>
        public int SendFilePos
        {
            get
            {
                return sendFilePos;
            }
            set
            {
                sendFilePos = value;
            }
        }

        /// <summary>
        /// Updated by GET_STATUS replies and by status packets that arrive during other requests.
        /// </summary>
        public StatusPayload StatusPayload
        {
            get
            {
                return statusPayload;
            }
            set
            {
                statusPayload = value;
            }
        }

        /// <summary>
        /// Items per request for GET_EVENTLIST2; GET_EVENTLIST always asks for 10.
        /// </summary>
        public int MaxEvents
        {
            get
            {
                return maxEvents;
            }
            set
            {
                maxEvents = value;
            }
        }

        /// <summary>
        /// Write-only; it takes effect at the next HELO.
        /// </summary>
        public String Password
        {
            set
            {
                password = value;
            }
        }

        /// <summary>
        /// Write-only PIN used when COM_CMD_SIMPIN runs.
        /// </summary>
        public String SimPin
        {
            set
            {
                simPin = value;
            }
        }

        /// <summary>
        /// Set from outside; the worker only clears it, after a SIMPIN exchange.
        /// </summary>
        public Boolean IsWaitingForSimCheck
        {
            get
            {
                return isWaitingForSimCheck;
            }
            set
            {
                isWaitingForSimCheck = value;
            }
        }

        /// <summary>
        /// Sent by CHECK_GPRS_PW together with GprsPassword, both read when that command runs.
        /// </summary>
        public String GprsModuleSerial
        {
            get
            {
                return gprsModuleSerial;
            }
            set
            {
                gprsModuleSerial = value;
            }
        }

        public String GprsPassword
        {
            get
            {
                return gprsPassword;
            }
            set
            {
                gprsPassword = value;
            }
        }

        /// <summary>
        /// Write-only; CHANGE_PASSWORD hashes it with the random bytes of the last HELO.
        /// </summary>
        public String OldPassword
        {
            set
            {
                oldPassword = value;
            }
        }

        /// <summary>
        /// Write-only; CHANGE_PASSWORD sends it as given. The worker does not copy it into
        /// password, so a later HELO still uses the value set through Password.
        /// </summary>
        public String NewPassword
        {
            set
            {
                newPassword = value;
            }
        }

        /// <summary>
        /// Dialled by CSD_CONNECT as ATD followed by this text.
        /// </summary>
        public String CsdPhoneNumber
        {
            get
            {
                return csdPhoneNumber;
            }
            set
            {
                csdPhoneNumber = value;
            }
        }

        /// <summary>
        /// Read when INVERT_RELAY runs.
        /// </summary>
        public int RelayIndex
        {
            get
            {
                return relayIndex;
            }
            set
            {
                relayIndex = value;
            }
        }

        /// <summary>
        /// Set by a successful HELO from its random-number reply; null before that.
        /// </summary>
        public int[] RequiredRemoterVersionForFw
        {
            get
            {
                return requiredRemoterVersionForFw;
            }
            set
            {
                requiredRemoterVersionForFw = value;
            }
        }

        /// <summary>
        /// Set by a successful HELO from the same reply; false before that.
        /// </summary>
        public Boolean IsGprsSupport
        {
            get
            {
                return isGprsSupport;
            }
            set
            {
                isGprsSupport = value;
            }
        }

        /// <summary>
        /// Read by SendDataDescriptor on every call, so a change applies from the next exchange on.
        /// </summary>
        public ConnectionTypes ConnectionType
        {
            get
            {
                return connectionType;
            }
            set
            {
                connectionType = value;
            }
        }
    }
}

/*
 * Sends hex-encoded commands over one serial port and can wait for a fixed-length hex reply,
 * writing a corrective command when the reply differs. SendCommand opens the port through
 * OpenPort, writes the bytes, then blocks on commandDone. ReceiveData sets it once enough bytes
 * are buffered and checked, and ReceiveError sets it on a port error. A second wait on
 * secondCommandDone holds the caller through the screen's processing time after a corrective
 * command.
 */
using System;
using System.Linq;
using System.Reflection;
using TorroRen.Common;
using System.Threading;
using Elnero.Playback;
using Elnero.Playback.Client.Shared.Logging;
using TorroRen.ServiceStack;
using TorroRen.EventLog;
using System.IO.Ports;
using Elnero.Splash.Player.ScreenCommands;

namespace Elnero.Splash.Player.ScreenCommands
{   
    /// <summary>
    /// Wraps one SerialPort. The port is opened on the first send and closed whenever the serial
    /// settings or timeouts change. Responses arrive on the SerialPort event thread (under Mono, on the
    /// reading thread of PollPort), so any state shared with that thread is guarded by responseLock.
    /// </summary>
    public class DotNetRS232Port : IRS232Port
    {
        private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private SerialPort port;
        private RS232Command currentCommand;
        private ScreenRS232CommandConfiguration config;
        private bool isDisposed = false;
        private object responseLock = new object();
        /// <summary>
        /// Reply buffer with a fixed capacity of 1024 bytes; nbBytesReceived is its fill level and
        /// ReceiveData never reads past the end.
        /// </summary>
        private byte[] receivedBytes = new byte[1024];
        private bool waitingForData = false;
        /// <summary>
        /// Set by ReceiveData, ReceiveError or SendCommandForWrongResponse to end SendCommand's
        /// first wait; being auto-reset, each Set releases one wait.
        /// </summary>
        private AutoResetEvent commandDone = new AutoResetEvent(false);
        /// <summary>
        /// Starts signalled so SendCommand's second wait passes at once; only
        /// SendCommandForWrongResponse resets it.
        /// </summary>
        private ManualResetEvent secondCommandDone = new ManualResetEvent(true);
        private int nbBytesReceived = 0;
        /// <summary>
        /// Number of reply bytes that completes a response, taken from the expected hex string.
        /// </summary>
        private int nbExpectedBytes = 0;

        /// <summary>
        /// Wait in milliseconds used for a reply or for processing time when the command supplies
        /// no timeout.
        /// </summary>
        public static readonly int DEFAULT_TIMEOUT = 180000;              //3 minutes

        /// <summary>
        /// The first call only stores the configuration, as no port exists yet. Later calls replace
        /// it and close the port only when a field other than the command list differs, so the next
        /// send reopens with the new settings; otherwise the open port is kept.
        /// </summary>
        public void Initialize(ScreenRS232CommandConfiguration config)
        {
            if (this.config == null)
            {
                this.config = config;
                return;
            }
            if (this.config.AreNonCommandsFieldsEquals(config) == false)
            {
                this.config = config;
                StopPort();
            }
        }

        /// <summary>
        /// Unhooks the handlers before closing so the old port raises nothing into this instance,
        /// and nulls the field, which also ends a Mono PollPort loop. It then blocks the calling
        /// thread for 3 seconds.
        /// </summary>
        private void StopPort()
        {
            if (port == null)
                return;
            port.DataReceived -= ReceiveData;
            port.ErrorReceived -= ReceiveError;
            port.Close();
            port.Dispose();
            port = null;
            Thread.Sleep(3000);
        }

        public void SendCommand(RS232Command command)
        {
            if (isDisposed)
            {
                return;
            }
            lock (responseLock) //!\ must lock this from serial port callbacks thread /!\
            {
                // An empty or null expected response means no reply is awaited, so ReceiveData
                // discards any bytes that arrive. Two hex characters make one byte, e.g. "AA0102"
                // expects 3 bytes.
                waitingForData = string.IsNullOrEmpty(command.ExpectedResponse) == false;
                currentCommand = command;
                // Reset under the lock so a late Set left over from the previous command cannot
                // release this command's wait.
                commandDone.Reset();
                secondCommandDone.Set();

                if (command.ExpectedResponse != null)
                {
                    nbExpectedBytes = command.ExpectedResponse.Length / 2;
                    nbBytesReceived = 0;
                }
            }
            try
            {
                OpenPort(command.WriteTimeOut, command.ReadTimeOut);
                byte[] toSend = StringToByteArray(command.HexCommand);
                logger.InfoFormat("Writing command {0} to port {1}", command.HexCommand, port.PortName);
                port.Write(toSend, 0, toSend.Length);

                // Example: WriteTimeOut 2000 and ReadTimeOut 5000 give 7000 ms; WriteTimeOut 2000
                // without ReadTimeOut and with no expected response gives 2000 ms; with no
                // WriteTimeOut, or with an expected response but no ReadTimeOut, the 180000 ms
                // default stays.
                int timeOut = DEFAULT_TIMEOUT;
                if (command.WriteTimeOut.HasValue && command.ExpectedResponse == null)
                {
                    timeOut = command.WriteTimeOut.Value;
                }
                if (command.WriteTimeOut.HasValue && command.ReadTimeOut.HasValue)  //readtimeout only matters if there is an expected response
                {
                    timeOut = command.WriteTimeOut.Value + command.ReadTimeOut.Value;
                }
                // A timeout with no expected response is normal and goes straight on to the
                // processing-time wait.
                if (commandDone.WaitOne(timeOut) == false && command.ExpectedResponse != null) //commandDone not set but we expected a response
                {
                    var eventLog = ServiceManager.Get<EventLogService>();
                    lock (responseLock)
                    {
                        // Rechecked under the lock because ReceiveData may have completed the
                        // response between the timeout and taking the lock.
                        if (waitingForData)     //we did not receive our answer
                        {
                            waitingForData = false;
                            // A partial reply is logged with the bytes received so far; no bytes
                            // at all gets a separate message.
                            if (nbBytesReceived > 0)
                            {
                                string receivedHex = String.Empty;
                                try
                                {
                                    receivedHex = GetHexFromReceivedBytes();
                                }
                                catch (Exception ex)
                                {
                                    logger.Debug("Error reading received bytes from our buffer. Command " + command.Name, ex);
                                }
                                string message = string.Format("Response received is still too short after wait time of {0} ms, for command {1} via port {2}. Received {3}. Expected {4}", timeOut, command.Name, config.PortName, receivedHex, command.ExpectedResponse);
                                logger.Info(message);
                                eventLog.WriteEntry(ScreenCommandsService.EventSourceID, Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType.SPLASH_OPERATIONAL, Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Error, 1, string.Format(message), null);
                            }
                            else
                            {
                                string message = string.Format("Did not receive response from serial port {0} for command {1} after : {2}", config.PortName, currentCommand.Name, timeOut);
                                logger.Info(message);
                                eventLog.WriteEntry(ScreenCommandsService.EventSourceID, Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType.SPLASH_OPERATIONAL, Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Error, 1, message, null);
                            }
                            if (currentCommand.CommandIfNotExpectedResponse != null)
                            {
                                // Sends the corrective command while still holding responseLock;
                                // it resets secondCommandDone, so the wait below runs its full
                                // length.
                                SendCommandForWrongResponse();
                            }
                        }
                    }
                }
                // Nothing in this class sets secondCommandDone again before the next SendCommand,
                // so after a corrective command this wait lasts the full WriteTimeOut or 180000
                // ms; otherwise it returns at once.
                timeOut = DEFAULT_TIMEOUT;
                if (command.WriteTimeOut.HasValue)  //we need to wait until the processing time is over because some screens answer before they are done processing the command and ignore other commands until done.
                {
                    timeOut = command.WriteTimeOut.Value;
                }
                secondCommandDone.WaitOne(timeOut);
            }
            catch
            {
                // Any failure while opening, writing or waiting closes the port so the next
                // command reopens it; the exception is still rethrown to the caller.
                if (!isDisposed && port != null)
                {
                    try
                    {
                        StopPort();
                    }
                    catch (ObjectDisposedException)
                    { }
                }
                throw;
            }
        }

        /// <summary>
        /// Reuses the open port only when its timeouts match the requested ones, a null request
        /// matching -1, the value SerialPort uses for an infinite timeout; otherwise it closes it
        /// and builds a new port from the current configuration.
        /// </summary>
        private void OpenPort(int? writeTimeOut, int? readTimeOut)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(string.Format("DotNetRS232CommandSender {0}", config.PortName));
            }
            if (port != null)
            {
                // Example: a port opened with WriteTimeout 2000 and ReadTimeout -1 is kept for a
                // command with WriteTimeOut 2000 and no ReadTimeOut, but reopened for WriteTimeOut
                // 3000 or for ReadTimeOut 500.
                if (writeTimeOut.HasValue == false && port.WriteTimeout != -1 || (writeTimeOut.HasValue && writeTimeOut.Equals(port.WriteTimeout)==false) || readTimeOut.HasValue == false && port.ReadTimeout != -1 || (readTimeOut.HasValue && readTimeOut.Equals(port.ReadTimeout) == false))
                {
                    StopPort();   //force the port to be reset if writeTimeout has changed since the creation of the port
                }
                else
                {
                    return;
                }
            }
            // Values other than OnePointFive and Two map to one stop bit; parity and handshake
            // below likewise fall back to None.
            StopBits myStopBits;
            if (config.NbStopBits == Elnero.Splash.Player.ScreenCommands.Enumerations.RS232NbStopBits.OnePointFive)
            {
                myStopBits = StopBits.OnePointFive;
            }
            else if (config.NbStopBits == Elnero.Splash.Player.ScreenCommands.Enumerations.RS232NbStopBits.Two)
            {
                myStopBits = StopBits.Two;
            }
            else
            {
                myStopBits = StopBits.One;
            }
            Parity myParity;
            if (config.Parity == Elnero.Splash.Player.ScreenCommands.Enumerations.RS232Parity.Even)
            {
                myParity = Parity.Even;
            }
            else if (config.Parity == Elnero.Splash.Player.ScreenCommands.Enumerations.RS232Parity.Mark)
            {
                myParity = Parity.Mark;
            }
            else if (config.Parity == Elnero.Splash.Player.ScreenCommands.Enumerations.RS232Parity.Odd)
            {
                myParity = Parity.Odd;
            }
            else if (config.Parity == Elnero.Splash.Player.ScreenCommands.Enumerations.RS232Parity.Space)
            {
                myParity = Parity.Space;
            }
            else
            {
                myParity = Parity.None;
            }
            Handshake myHandshake;
            if (config.Handshake == Elnero.Splash.Player.ScreenCommands.Enumerations.RS232Handshake.RequestToSend)
            {
                myHandshake = Handshake.RequestToSend;
            }
            else if (config.Handshake == Elnero.Splash.Player.ScreenCommands.Enumerations.RS232Handshake.RequestToSendXOnXOff)
            {
                myHandshake = Handshake.RequestToSendXOnXOff;
            }
            else if (config.Handshake == Elnero.Splash.Player.ScreenCommands.Enumerations.RS232Handshake.XOnXOff)
            {
                myHandshake = Handshake.XOnXOff;
            }
            else
            {
                myHandshake = Handshake.None;
            }
            port = new SerialPort();
            port.DataReceived += ReceiveData;
            port.ErrorReceived += ReceiveError;
            port.BaudRate = config.BaudRate;
            port.PortName = config.PortName;
            port.DataBits = config.BitsPerByte;
            port.StopBits = myStopBits;
            port.WriteTimeout = writeTimeOut.HasValue ? writeTimeOut.Value : -1; //infinite timeout if null
            port.ReadTimeout = readTimeOut.HasValue ? readTimeOut.Value : -1; //infinite timeout if null
            port.Parity = myParity;
            port.Handshake = myHandshake;
            logger.InfoFormat("Opening port {0}", port.PortName);
            port.Open();
            // Mono does not raise DataReceived, so under Mono a reading thread hands every arrival
            // to the same handler.
            if (Type.GetType("Mono.Runtime") != null)
            {
                // The thread is given this port instance so it can stop once StopPort replaces or
                // clears the field.
                new Thread(PollPort) { IsBackground = true, Name = "RS232 reader " + port.PortName }.Start(port);
            }
        }

        /// <summary>
        /// Polls every 20 ms while this port is still the current one and open, passing null event
        /// args to ReceiveData, which does not use them. Any exception, such as reading a port
        /// closed by StopPort, ends the thread with a debug log.
        /// </summary>
        private void PollPort(object openedPort)
        {
            var polled = (SerialPort)openedPort;
            try
            {
                while (polled == port && polled.IsOpen)
                {
                    if (polled.BytesToRead > 0)
                        ReceiveData(polled, null);
                    else
                        Thread.Sleep(20);
                }
            }
            catch (Exception ex)
            {
                logger.Debug(string.Format("Stopped reading serial port {0}", polled.PortName), ex);
            }
        }

        /// <summary>
        /// Appends arriving bytes to the buffer and, once at least nbExpectedBytes have come in,
        /// compares the whole buffer with the expected hex and releases SendCommand.
        /// </summary>
        private void ReceiveData(object sender, SerialDataReceivedEventArgs e)
        {
            if (isDisposed)
            {
                return;
            }
            try
            {
                lock (responseLock)
                {
                    if (waitingForData == false || currentCommand == null)
                    {
                        // Bytes arriving when no reply is awaited are drained so they do not
                        // become the start of the next command's reply.
                        port.ReadExisting();//make sure the port is empty
                        return;
                    }
                    int bytesToRead = port.BytesToRead;
                    // Clamps the read to the space left: with 1000 bytes stored and 50 available,
                    // only 24 are read.
                    if (bytesToRead > receivedBytes.Length - nbBytesReceived)
                    {
                        bytesToRead = receivedBytes.Length - nbBytesReceived;
                    }
                    int bytesRead = port.Read(this.receivedBytes, nbBytesReceived, bytesToRead);
                    nbBytesReceived += bytesRead;

                    // Bytes beyond the expected count stay in the buffer, so the received hex
                    // becomes longer than the expected string and CheckResponse reports a
                    // mismatch.
                    if (nbBytesReceived >= nbExpectedBytes)
                    {
                        waitingForData = false;
                        // A mismatch with no corrective command also takes the else branch,
                        // releasing SendCommand the same way as a match.
                        if (CheckResponse() == false && currentCommand.CommandIfNotExpectedResponse != null)
                        {
                            SendCommandForWrongResponse();
                        }
                        else
                        {
                            logger.DebugFormat("Received expected response for command {0}", currentCommand.Name);
                            nbBytesReceived = 0;
                            commandDone.Set();
                        }
                    }
                }
            }
            catch (ObjectDisposedException ex)
            {
                string logMessage = string.Format("Reception of data from Serial Port '{0}' was aborted whilst listening for command {1}. This can be normal during shutdown, if the port had to be closed or if this port is no longer part of the command configuration for this screen.", config.PortName, currentCommand.Name);
                logger.Info(logMessage, ex);
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error reading from Serial Port '{0}' for command {1}. Exception: {2}", config.PortName, currentCommand.Name, ex.Message);
                ServiceManager.Get<EventLogService>().WriteEntry(ScreenCommandsService.EventSourceID, Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType.SPLASH_OPERATIONAL, Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Error, 1, string.Format("Error reading from serial port {0} for command : {1}", config.PortName, currentCommand.Name), ex);
            }
        }

        /// <summary>
        /// Called only with responseLock held. Clears the byte count, writes the corrective
        /// command, then resets secondCommandDone so SendCommand keeps waiting; commandDone is set
        /// in finally so the first wait ends even if the write throws.
        /// </summary>
        private void SendCommandForWrongResponse()
        {
            logger.DebugFormat("Responding to unexpected response by writing {0}", currentCommand.CommandIfNotExpectedResponse);
            byte[] toSend = StringToByteArray(currentCommand.CommandIfNotExpectedResponse);
            try
            {
                nbBytesReceived = 0;
                port.Write(toSend, 0, toSend.Length);   //immediately send the command if the expected response is different from received response
                //must wait until command is processed
                secondCommandDone.Reset();
            }
            finally
            {
                commandDone.Set();
            }
        }

        /// <summary>
        /// Compares case-insensitively because GetHexFromReceivedBytes yields uppercase hex: bytes
        /// 0xAA 0x01 give "AA01", which matches an expected "aa01".
        /// </summary>
        private bool CheckResponse()
        {
            string expected = currentCommand.ExpectedResponse;
            string received = GetHexFromReceivedBytes();
            if (expected.ToLower().Equals(received.ToLower()) == false)
            {
                logger.WarnFormat("Received wrong answer from Serial Port '{0}' for command {1}. Received: {2}, Expected {3}", config.PortName, currentCommand.Name, received, currentCommand.ExpectedResponse);
                ServiceManager.Get<EventLogService>().WriteEntry(ScreenCommandsService.EventSourceID, Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType.SPLASH_OPERATIONAL, Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Error, 1, string.Format("Received wrong answer from Serial Port '{0}' for command {1}. Received: {2}, Expected {3}", config.PortName, currentCommand.Name, received, currentCommand.ExpectedResponse), null);
                return false;
            }
            else
            {
                logger.InfoFormat("Received expected answer from Serial Port for command {0} on port {1}", currentCommand.Name, config.PortName);
                return true;
            }
        }

        /// <summary>
        /// Releases SendCommand's first wait at once, so its timeout logging is skipped;
        /// waitingForData stays set, so later bytes are still buffered for this command until the
        /// next SendCommand.
        /// </summary>
        private void ReceiveError(object sender, SerialErrorReceivedEventArgs e)
        {
            logger.ErrorFormat("Error received from Serial Port '{0}' for command {1}. ErrorType: {2}", config.PortName, currentCommand.Name, e.EventType.ToString());
            ServiceManager.Get<EventLogService>().WriteEntry(ScreenCommandsService.EventSourceID, Elnero.Playback.Client.Shared.EventLog.Enumerations.LogType.SPLASH_OPERATIONAL, Elnero.Playback.Client.Shared.EventLog.Enumerations.Level.Error, 1, string.Format("Error received from Serial Port {0} for command : {1}. Details : {2}", config.PortName, currentCommand.Name, e.EventType.ToString()), null);
            commandDone.Set();
        }

        /// <summary>
        /// Parses each pair of characters as one hex byte: "0A1B" gives 0x0A, 0x1B. An odd length
        /// makes the last Substring throw ArgumentOutOfRangeException, and a non-hex character
        /// makes Convert throw FormatException.
        /// </summary>
        public static byte[] StringToByteArray(String hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        /// <summary>
        /// Only a disposing call closes the port; once isDisposed is set, SendCommand returns
        /// without sending and ReceiveData ignores arrivals.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
                return;
            if (disposing && port != null)
            {
                StopPort();
            }
            isDisposed = true;
        }

        public void Dispose()
        {
            if (isDisposed)
                return;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns the buffered bytes as uppercase hex without separators, or an empty string when
        /// none have arrived. Monitor locks are re-entrant, so callers already holding responseLock
        /// can call it.
        /// </summary>
        public string GetHexFromReceivedBytes()
        {
            lock (responseLock)
            {
                if (nbBytesReceived == 0)
                    return "";
                byte[] toPrint = new byte[nbBytesReceived];
                Buffer.BlockCopy(receivedBytes, 0, toPrint, 0, nbBytesReceived);
                return BitConverter.ToString(toPrint).Replace("-", string.Empty);
            }
        }
    }
}

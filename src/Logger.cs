/*
 * Sends and receives log packets over UDP and frames them with a four-byte TPKT header.
 * LoggerUdpClient connects one UDP socket to a receiver and sends byte arrays through it. It
 * counts failures in static counters that every client instance shares, and once any counter
 * passes maximumFails, sending stops for the whole process. LoggerUdpServer binds a port and runs
 * a background thread that receives datagrams, keeps only those whose source address matches the
 * configured sender, and raises PacketReceived with a PacketEventArgs. Start must be called before
 * anything is received, and Stop or Dispose ends the thread and closes the socket. TpktPacket
 * reads and writes the header (version 3, reserved 0, total length) in front of an optional
 * payload.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading;

namespace Logger
{
    /// <summary>
    /// Each instance targets one address and port, but the failure counters and the stop flag are
    /// static. Failures in one instance can therefore silence every other instance in the same
    /// process.
    /// </summary>
    public class LoggerUdpClient : IDisposable
    {
        #region --- Variables ----------------------------------------------------------------------

        /// <summary>
        /// Null when InitSender failed early or after Dispose; Send checks for null and returns
        /// without sending.
        /// </summary>
        protected UdpClient sendingUdpClient;
        protected IPAddress receivingIpAddress;
        /// <summary>
        /// Incremented after the inner try ends without an escaping exception. That includes a
        /// caught ObjectDisposedException or SocketException that is past the limit, where no retry
        /// is made.
        /// </summary>
        protected long sentPackets                             = 0;
        protected int receivingPort;

        /// <summary>
        /// Shared failure counters. Each is compared with maximumFails using "&gt;", so with the
        /// value 10 the eleventh failure of one kind makes the next Send set stoppedSending.
        /// </summary>
        protected static long expectedFails                    = 0;
        protected static long raisedExceptions                 = 0;
        protected static long raisedSocketExceptions           = 0;
        protected static long raisedObjectDisposedExceptions   = 0;
        protected static long unsentPackets                    = 0;
        /// <summary>
        /// Once true it is never reset in this class, so every later Send on any instance returns
        /// at once.
        /// </summary>
        protected static bool stoppedSending                   = false;
        protected static long maximumFails                     = 10;

        /// <summary>
        /// Serializes socket sends across threads and guards the close-and-replace of
        /// sendingUdpClient in the recovery paths.
        /// </summary>
        private object lockObject                              = null;
        private bool disposed                                  = false;

        #endregion Variables

        #region --- Constructors -------------------------------------------------------------------
        
        /// <summary>
        /// Socket errors are not thrown from here: InitSender logs them and may return null. If it
        /// does, each Send only counts an expected failure.
        /// </summary>
        public LoggerUdpClient(IPAddress ipAddress, int port)
        {
            receivingIpAddress                     = ipAddress;
            receivingPort                          = port;

            this.lockObject                        = new Object();

            // combined access to the udp socket is not considered thread safe
            this.sendingUdpClient                  = InitSender(ipAddress, receivingPort);
        }

        #endregion Constructors

        #region --- Finalization -------------------------------------------------------------------
        
        /// <summary>
        /// Called only by the finalizer. Dispose(false) marks the object disposed without touching
        /// the UdpClient, which is itself a finalizable managed object.
        /// </summary>
        ~LoggerUdpClient()
        {
            this.Dispose(false);
        }
        #endregion Finalization

        #region --- Public Methods -----------------------------------------------------------------

        /// <summary>
        /// Closes the socket and suppresses the finalizer, which then has nothing left to do.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        #endregion Public Methods

        #region --- Protected Methods --------------------------------------------------------------

        /// <summary>
        /// Internal cleanup function, called by interface functions and destructor
        /// </summary>
        /// <param name="disposeManagedResources">true for interface (Dispose()) functions, false for destructor</param>
        private void Dispose(bool disposeManagedResources)
        {
            // Makes repeated Dispose calls harmless; only the first one closes the socket.
            if (!this.disposed)
            {
                Common.LogDebugMessage("LoggerUdpClient.Dispose() Closing UDP Client");
                if (disposeManagedResources)
                {
                    //
                    //  Free other state (managed objects).
                    //  App code should always call this with true!
                    //
                    if (this.sendingUdpClient != null)
                    {
                        // Setting the field to null after closing makes later Send calls take the
                        // null-check path instead of using a closed socket.
                        this.sendingUdpClient.Close();
                        this.sendingUdpClient = null;
                    }
                }
                this.disposed = true;
                Common.LogDebugMessage("LoggerUdpClient.Dispose() UDP Client Closed");
            }
        }
        
        /// <summary>
        /// Initialize the UDP sender socket. Is needed at startup as well as at runtime to recover from a socket error.
        /// </summary>
        private UdpClient InitSender(IPAddress receivingIp, int port)
        {
            Common.LogDebugMessage("LoggerUdpClient.InitSender()");
            // Stays null if anything before the UdpClient is created throws. A null receivingIp,
            // for example, fails in the ToString call on the next line and returns null.
            UdpClient newSendingUdpClient = null;
            try
            {
                Common.LogDebugMessage("LoggerUdpClient.InitSender(" + receivingIp.ToString() + ":" + port.ToString());

                IPEndPoint endPoint = new IPEndPoint(receivingIp, port);
                // The client is assigned before Connect, so if Connect throws, an unconnected
                // UdpClient is returned rather than null.
                newSendingUdpClient = new UdpClient();
                // A 1 MB send buffer, so bursts of log packets queue in the socket instead of
                // failing immediately.
                newSendingUdpClient.Client.SendBufferSize = 1024 * 1024;

                // Connecting a UDP socket only fixes the default remote endpoint. That is what
                // lets Send call UdpClient.Send without an endpoint argument.
                newSendingUdpClient.Connect(endPoint);
            }
            catch (Exception e)
            {
                Common.LogDebugMessage("LoggerUdpClient.InitSender(): " + e.ToString());
            }
            Common.LogDebugMessage("LoggerUdpClient.InitSender() UDP Client Init Complete");

            return newSendingUdpClient;
        }

        /// <summary>
        /// Checks run in a fixed order: the global stop flag, then the four failure limits, then
        /// shutdown, disposed state and a missing socket. Only after these is a send attempted
        /// under the lock. Exceptions from the send and retry paths are counted and logged, not
        /// rethrown.
        /// </summary>
        public void Send(byte[] bytes, int bytesLength)
        {
            if (stoppedSending)
            {
                return;
            }
            // Worked case with maximumFails 10: after eleven expected failures, this call logs
            // once, sets stoppedSending and returns. Every later call returns at the first check.
            if (LoggerUdpClient.expectedFails > LoggerUdpClient.maximumFails)
            {
                Common.LogDebugMessage("LoggerUdpClient.Send(), (expectedFails > MaximumFails), not sending any more logs");
                LoggerUdpClient.stoppedSending                 = true;
                return;
            }
            if (LoggerUdpClient.raisedObjectDisposedExceptions > LoggerUdpClient.maximumFails)
            {
                Common.LogDebugMessage("LoggerUdpClient.Send(), many ObjectDisposedExceptions, will not send any more logs");
                LoggerUdpClient.stoppedSending                 = true;
                return;
            }
            if (LoggerUdpClient.raisedExceptions > LoggerUdpClient.maximumFails)
            {
                Common.LogDebugMessage("LoggerUdpClient.Send(), many Exceptions, will not send any more logs");
                LoggerUdpClient.stoppedSending                 = true;
                return;
            }
            if (LoggerUdpClient.raisedSocketExceptions > LoggerUdpClient.maximumFails)
            {
                Common.LogDebugMessage("LoggerUdpClient.Send(), many SocketExceptions, will not send any more logs");
                LoggerUdpClient.stoppedSending                 = true;
                return;
            }
            // Shutdown is counted as an expected failure, but the send is still attempted because
            // this branch does not return.
            if (Environment.HasShutdownStarted)
            {
                LoggerUdpClient.expectedFails++;
                Common.LogDebugMessage("LoggerUdpClient.Send(), Environment.HasShutdownStarted");
            }
            if (this.disposed)
            {
                LoggerUdpClient.expectedFails++;
                Common.LogDebugMessage("LoggerUdpClient.Send(), this.disposed");
                return;
            }
            if (this.sendingUdpClient == null)
            {
                LoggerUdpClient.expectedFails++;
                Common.LogDebugMessage("LoggerUdpClient.Send(), this.sendingUdpClient == null");
                return;
            }
            try
            {
                try
                {
                    // UdpClient sends are not treated as thread safe here, so all sends on this
                    // instance go through lockObject.
                    lock (lockObject)
                    {
                        this.sendingUdpClient.Send(bytes, bytesLength);
                    }
                }
                catch (ObjectDisposedException e)
                {
                    // The first maximumFails disposed-object errors are logged, and each one
                    // rebuilds the socket and retries the send once. Past that limit the error is
                    // swallowed without a retry. An exception thrown by the retry itself reaches
                    // the outer catch and counts as a general exception.
                    raisedObjectDisposedExceptions++;
                    if (raisedObjectDisposedExceptions <= LoggerUdpClient.maximumFails)
                    {
                        Common.LogDebugMessage("LoggerUdpClient.Send() ObjectDisposedException: " + e.ToString());
                        if (e.InnerException != null)
                            Common.LogDebugMessage("              InnerException: " + e.InnerException.ToString());

                        // Logs the silencing note exactly once, when the counter reaches the
                        // limit; later failures are not logged.
                        if (raisedObjectDisposedExceptions == maximumFails)
                            Common.LogDebugMessage("LoggerUdpClient.Send() We have reached maximumFails, silencing future exception reports");

                        lock (lockObject)
                        {
                            Common.LogDebugMessage("  Trying to re-init UDP client in lock");
                            this.sendingUdpClient.Close();

                            Common.LogDebugMessage("  this.sendingUdpClient.Close() OK");
                            // InitSender can return null. In that case the retry Send throws, and
                            // the outer catch counts it in raisedExceptions.
                            this.sendingUdpClient = InitSender(receivingIpAddress, receivingPort);
                            Common.LogDebugMessage("  UDP client re-init OK");
                            this.sendingUdpClient.Send(bytes, bytesLength);
                            Common.LogDebugMessage("  UDP sending retry OK");
                        }
                    }
                }
                catch (SocketException e)
                {
                    // Socket errors follow the same pattern as disposed-object errors: counted,
                    // logged up to the limit, and one rebuild-and-retry under the lock.
                    raisedSocketExceptions++;
                    if (raisedSocketExceptions <= LoggerUdpClient.maximumFails)
                    {
                        Common.LogDebugMessage("LoggerUdpClient.Send() SocketException: " + e.ToString());
                        Common.LogDebugMessage("              SocketException.ErrorCode: " + e.ErrorCode);
                        if (e.InnerException != null)
                            Common.LogDebugMessage("              InnerException: " + e.InnerException.ToString());

                        if (raisedSocketExceptions == maximumFails)
                            Common.LogDebugMessage("LoggerUdpClient.Send() We have reached maximumFails, silencing future exception reports");

                        lock (lockObject)
                        {
                            Common.LogDebugMessage("  Trying to re-init UDP client in lock");
                            this.sendingUdpClient.Close();

                            Common.LogDebugMessage("  this.sendingUdpClient.Close() OK");
                            this.sendingUdpClient = InitSender(receivingIpAddress, receivingPort);
                            Common.LogDebugMessage("  UDP client re-init OK");
                            this.sendingUdpClient.Send(bytes, bytesLength);
                            Common.LogDebugMessage("  UDP sending retry OK");
                        }
                    }
                }
                sentPackets++;
            }
            catch (Exception e)
            {
                // Catches every other send failure plus any exception thrown while recovering in
                // the two catches above, so none of them leave Send.
                raisedExceptions++;
                if (raisedExceptions <= LoggerUdpClient.maximumFails)
                {
                    Common.LogDebugMessage("LoggerUdpClient.Send() Exception: " + e.ToString());
                    if (e.InnerException != null)
                        Common.LogDebugMessage("              InnerException: " + e.InnerException.ToString());

                    if (raisedExceptions == maximumFails)
                        Common.LogDebugMessage("LoggerUdpClient.Send() We have reached maximumFails, silencing future exception reports");
                }
            }
        }
        #endregion Protected Methods

    }

    ///////////////////////////////////////////////////////////////////////////

    public class LoggerUdpServer : IDisposable
    {
        #region --- Variables ----------------------------------------------------------------------

        /// <summary>
        /// Created in Start. ReceiveThread replaces it after receive errors while Stop and Dispose
        /// may close it from the calling thread.
        /// </summary>
        protected UdpClient receivingUdpClient              = null;
        /// <summary>
        /// Only datagrams whose source address equals this value are passed to PacketReceived;
        /// others are dropped without being counted.
        /// </summary>
        protected IPAddress senderIpAddress                 = null;
        protected int receivingPort;

        /// <summary>
        /// Static counters and limits shared by every server instance in the process.
        /// </summary>
        protected static long startFails                    = 0;
        protected static long stopFails                     = 0;
        protected static long threadFails                   = 0;
        protected static long maximumFails                  = 10;
        /// <summary>
        /// Once set by any server's thread it is never cleared here, so ReceiveThread in every
        /// instance exits at once, even after a fresh Start.
        /// </summary>
        protected static bool stoppedReceiving              = false;

        /// <summary>
        /// Volatile because Start and Stop write it on the caller's thread while the receive loop
        /// reads it on its own thread.
        /// </summary>
        protected volatile bool continueRunning             = false;
        protected Thread loggerThread                       = null;
        /// <summary>
        /// Only ReceiveThread increments it, so the non-atomic ++ has a single writer.
        /// </summary>
        protected volatile int packetsReceived              = 0;

        #endregion Variables

        #region --- Events -------------------------------------------------------------------------        
        /// <summary>
        /// Raised on the receive thread. Handlers run before the next Receive call, so a slow
        /// handler delays receiving.
        /// </summary>
        public event EventHandler<PacketEventArgs> PacketReceived;
        #endregion Events

        #region --- Constructors -------------------------------------------------------------------

        /// <summary>
        /// Only stores the settings; no socket is opened until Start.
        /// </summary>
        public LoggerUdpServer(IPAddress clientIpAddress, int port)
        {
            this.disposed                    = false;
            this.senderIpAddress             = clientIpAddress;
            this.receivingPort               = port;
            this.packetsReceived             = 0;
        }

        #endregion Constructors

        #region --- Finalization -------------------------------------------------------------------
        
        /// <summary>
        /// Finalizer path: only marks the object disposed and leaves the thread and socket alone.
        /// </summary>
        ~LoggerUdpServer()
        {
            this.Dispose(false);
        }

        
        #endregion Finalization

        #region --- Public Methods -----------------------------------------------------------------
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion Public Methods
        
        #region --- Protected Methods --------------------------------------------------------------
        /// <summary>
        /// Guards Dispose(bool) so cleanup runs at most once.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Internal cleanup function, called by interface functions and destructor
        /// </summary>
        /// <param name="disposeManagedResources">true for interface (Dispose()) functions, false for destructor</param>
        private void Dispose(bool disposeManagedResources)
        {
            if (!this.disposed)
            {
                Common.LogDebugMessage("LoggerUdpClient.Dispose() Closing UDP server");
                if (disposeManagedResources)
                {
                    //
                    //  Free other state (managed objects).
                    //  App code should always call this with true!
                    //
                    if (this.loggerThread != null)
                    {
                        // Aborts the receive thread before closing its socket. Unlike Stop, it
                        // does not Join, so the thread may still be ending when Dispose returns.
                        this.loggerThread.Abort();
                        this.loggerThread = null;
                    }
                    if (this.receivingUdpClient != null)
                    {
                        this.receivingUdpClient.Close();
                        this.receivingUdpClient = null;
                    }
                }
                this.disposed                   = true;
                Common.LogDebugMessage("LoggerUdpServer.Dispose() Closed UDP server");
            }
        }

        /// <summary>
        /// Initialize the UDP listener. Is needed at startup as well as at runtime to recover from a socket error.
        /// </summary>
        protected UdpClient InitSocket(int port)
        {
            // Binds to the given port on all local addresses. A port that is already in use throws
            // SocketException, which is left to the caller.
            UdpClient newSocket                         = new UdpClient(port);
            newSocket.Client.ReceiveBufferSize          = 1024 * 1024;

            return newSocket;
        }


        /// <summary>
        /// Copies the delegate into a local first, so a handler removed on another thread between
        /// the null check and the call cannot cause a null invocation.
        /// </summary>
        protected virtual void OnPacketReceived(PacketEventArgs e)
        {
            EventHandler<PacketEventArgs> handler = PacketReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }


        /// <summary>
        /// Thread body. It loops while continueRunning is true and blocks in Receive, passing
        /// matching datagrams to OnPacketReceived. Each receive error is counted in threadFails and
        /// the socket is rebuilt on the same port. If a rebuild throws, the exception reaches the
        /// outer catches and the thread ends.
        /// </summary>
        protected void ReceiveThread()
        {
            // The static stop flag lets a newly started thread exit immediately once any server
            // has hit the failure limit.
            if (stoppedReceiving)
            {
                continueRunning = false;
                return;
            }
            try
            {
                Common.LogDebugMessage("LoggerUdpClient.ReceiveThread() logginng Udp started (" + 
                    senderIpAddress + ":" + receivingPort + ")"
                    );
                while (continueRunning)
                {
                    if (stoppedReceiving)
                    {
                        continueRunning = false;
                        return;
                    }
                    // Only sets the flag; the current pass still receives, and the check at the
                    // top of the next pass returns. That return skips the stop log at the end of
                    // the method.
                    if (LoggerUdpServer.threadFails > LoggerUdpServer.maximumFails)
                    {
                        LoggerUdpServer.stoppedReceiving        = true;
                        Common.LogDebugMessage("LoggerUdpClient.ReceiveThread() Stopped receiving");
                    }
                    try
                    {
                        Byte[] receiveBytes;
                        // Port 0 is a placeholder; Receive overwrites the endpoint with the
                        // datagram's actual source address and port.
                        IPEndPoint RemoteIpEndPoint = new IPEndPoint(senderIpAddress, 0);

                        receiveBytes = receivingUdpClient.Receive(ref RemoteIpEndPoint);

                        // The sender filter compares the address only, so packets from any port on
                        // that host are accepted.
                        if ((receiveBytes != null) && RemoteIpEndPoint.Address.Equals(senderIpAddress))
                        {
                            this.packetsReceived++;
                            PacketEventArgs packet  = new PacketEventArgs(RemoteIpEndPoint.Address.ToString(), receiveBytes);
                            this.OnPacketReceived(packet);
                        }
                    }
                    catch (ObjectDisposedException exc)
                    {
                        LoggerUdpServer.threadFails++;
                        Common.LogDebugMessage("LoggerUdpClient.ReceiveThread() ObjectDisposedException: " + exc.ToString());
                        Common.LogDebugMessage("  Trying to re-init UDP server");
                        // The old client is already disposed, so it is replaced without calling
                        // Close. If the port cannot be bound again, InitSocket throws and the
                        // thread ends through the outer catch.
                        this.receivingUdpClient             = this.InitSocket(this.receivingPort);
                    }
                    catch (SocketException e)
                    {
                        LoggerUdpServer.threadFails++;
                        Common.LogDebugMessage("LoggerUdpClient.ReceiveThread() SocketException: " + e.ToString());
                        Common.LogDebugMessage("LoggerUdpClient.ReceiveThread()              SocketException.ErrorCode: " + e.ErrorCode.ToString());
                        Common.LogDebugMessage("  Trying to re-init UDP server");
                        // Closing first releases the port so the new socket can bind to the same
                        // one.
                        this.receivingUdpClient.Close();
                        this.receivingUdpClient             = this.InitSocket(this.receivingPort);
                    }
                    catch (ThreadAbortException)
                    {
                        // Clears the flag and rethrows so an abort from Stop or Dispose ends the
                        // loop instead of being counted as a failure.
                        continueRunning                     = false;
                        throw;
                    }
                    catch (Exception e)
                    {
                        LoggerUdpServer.threadFails++;
                        Common.LogDebugMessage("LoggerUdpClient.ReceiveThread() Exception: " + e.ToString());
                        Common.LogDebugMessage("  Trying to re-init UDP server");
                        this.receivingUdpClient.Close();
                        this.receivingUdpClient             = this.InitSocket(this.receivingPort);
                    }
                } // end while(continueRunning)
            }
            catch (SocketException e)
            {
                // Reached when a rebuild inside an inner catch throws. The loop is gone at this
                // point, so the thread ends after logging.
                LoggerUdpServer.threadFails++;
                Common.LogDebugMessage("LoggerUdpClient.ReceiveThread() SocketException: " + e.ToString());
                Common.LogDebugMessage("LoggerUdpClient.ReceiveThread()              SocketException.ErrorCode: " + e.ErrorCode.ToString());
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                LoggerUdpServer.threadFails++;
                Common.LogDebugMessage("LoggerUdpClient.ReceiveThread() Exception: " + e.ToString());
            }

            // Marks the server as not running when the loop ends by an error or by continueRunning
            // being cleared.
            this.continueRunning                        = false;
            Common.LogDebugMessage("LoggerUdpClient.ReceiveThread() logginng Udp stopped (" + 
                    senderIpAddress + ":" + receivingPort + ")"
                    );
        }


        /// <summary>
        /// Calls Stop first, so a repeated Start replaces the previous thread and socket instead of
        /// running two. Failures such as a port in use are counted and logged but not thrown, so
        /// the caller cannot tell from here that receiving did not start.
        /// </summary>
        public void Start()
        {
            Trace.WriteLine("LoggerUdpClient.Start()");
            this.Stop();
            try
            {
                this.receivingUdpClient                 = this.InitSocket(receivingPort);

                this.loggerThread                       = new Thread(ReceiveThread);

                // Set before the thread starts so the loop condition is already true when
                // ReceiveThread first checks it.
                this.continueRunning                    = true;

                this.loggerThread.Start();
            }
            catch (Exception e)
            {
                LoggerUdpServer.startFails++;
                if (LoggerUdpServer.startFails <= LoggerUdpServer.maximumFails)
                {
                    Common.LogDebugMessage("LoggerUdpClient.Start() Exception: " + e.ToString());
                    if (LoggerUdpServer.startFails == LoggerUdpServer.maximumFails)
                        Common.LogDebugMessage("LoggerUdpClient.Start() We have reached maximumFails, silencing future exception reports");
                }
            }
            Trace.WriteLine("LoggerUdpClient.Start() OK");
        }


        /// <summary>
        /// Can be called when nothing was started, because each step checks for null. Order: clear
        /// the flag, abort the thread, close the socket so a blocked Receive returns, then Join to
        /// wait for the thread to finish.
        /// </summary>
        public void Stop()
        {
            Trace.WriteLine("LoggerUdpClient.Stop()");
            try
            {
                this.continueRunning                = false;

                if (this.loggerThread != null)
                {
                    this.loggerThread.Abort();
                }

                if (this.receivingUdpClient != null)
                {
                    this.receivingUdpClient.Close();
                    this.receivingUdpClient         = null;
                }

                if (this.loggerThread != null)
                {
                    // Waits until the receive thread has exited, so it no longer touches
                    // receivingUdpClient after Stop returns.
                    this.loggerThread.Join();
                    this.loggerThread               = null;
                }
            }
            catch (Exception e)
            {
                LoggerUdpServer.stopFails++;
                if (LoggerUdpServer.stopFails <= LoggerUdpServer.maximumFails)
                {
                    Common.LogDebugMessage("LoggerUdpClient.Stop() Exception: " + e.ToString());
                    if (LoggerUdpServer.stopFails == LoggerUdpServer.maximumFails)
                        Common.LogDebugMessage("LoggerUdpClient.Stop() We have reached maximumFails, silencing future exception reports");
                }
            }
            Trace.WriteLine("LoggerUdpClient.Stop() OK");
        }

        #endregion Protected Methods
    }

    ///////////////////////////////////////////////////////////////////////////

    public class PacketEventArgs : EventArgs
    {
        /// <summary>
        /// SenderId holds the source IP address as text. The constructor stores the given byte
        /// array reference as it is.
        /// </summary>
        protected string senderId;
        protected byte[] packet;

        public PacketEventArgs(string sender, byte[] bytes)
        {
            this.packet                                 = bytes;
            this.senderId                               = sender;
        }

        public byte[] Packet { get { return this.packet; } set { this.packet = value; } }
        public string SenderId { get { return this.senderId; } set { this.senderId = value; } }
    }

    ///////////////////////////////////////////////////////////////////////////

    public class TpktPacket
    {
        #region --- Variables ----------------------------------------------------------------------

        /// <summary>
        /// Header fields in wire order. packetLength is the total size including the four header
        /// bytes.
        /// </summary>
        protected byte                          version;
        protected byte                          reserved;
        protected ushort                        packetLength;
        protected byte[]                        dataSegment;

        #endregion Variables

        #region --- Constants ----------------------------------------------------------------------
        
        /// <summary>
        /// Deserialize rejects any other version or reserved value, and a new packet starts with
        /// these values.
        /// </summary>
        public static readonly byte DefinedVersion = 3;
        public static readonly byte DefinedReserved = 0x00;
        public static readonly ushort HeaderLength = 4;

        #endregion Constants

        #region --- Properties ---------------------------------------------------------------------
        public ushort PacketLength { get { return packetLength; } }

        /// <summary>
        /// The setter keeps packetLength consistent with the payload: a null payload gives 4, and
        /// 10 bytes give 14. The ushort cast wraps, so a 65532-byte payload yields a length of 0.
        /// </summary>
        public byte[] DataSegment
        {
            get
            {
                return dataSegment;
            }

            set
            {
                dataSegment = value;
                if (value != null)
                    packetLength = (ushort)(HeaderLength + value.Length);
                else
                    packetLength = HeaderLength;
            }
        }

        #endregion Properties

        #region --- Constructors -------------------------------------------------------------------
        
        /// <summary>
        /// Starts as an empty packet of header length 4 with no payload, which Serialize writes as
        /// exactly four bytes.
        /// </summary>
        public TpktPacket()
        {
            version = DefinedVersion;
            reserved = DefinedReserved;
            packetLength = HeaderLength;
            dataSegment = null;
        }
        #endregion Constructors

        #region --- Public Methods -----------------------------------------------------------------

        /// <summary>
        /// The array must hold exactly one packet. For example, a 10-byte array whose length field
        /// reads 10 gives a 6-byte payload, while a length field of 4 leaves the payload null.
        /// Arrays shorter than four bytes make the reader throw EndOfStreamException.
        /// </summary>
        public void Deserialize(byte[] array)
        {
            try
            {
                BinaryReader reader = new BinaryReader(new MemoryStream(array, false));

                // The fields are assigned before they are validated, so a failed call leaves the
                // object holding the header values just read.
                this.version            = reader.ReadByte();
                this.reserved           = reader.ReadByte();
                // BinaryReader reads the length as a little-endian UInt16, matching how Serialize
                // writes it.
                this.packetLength       = reader.ReadUInt16();

                if (this.version != DefinedVersion)
                    throw new SerializationException("Tpktpacket with unknown Version id");

                if (this.reserved != DefinedReserved)
                    throw new SerializationException("Tpktpacket with invalid Reserved id");

                // The declared length must equal the whole array length; any extra or missing
                // bytes reject the packet.
                if (this.packetLength != array.Length)
                    throw new SerializationException("Tpktpacket with invalid packetLength id");

                int dataLength = packetLength - HeaderLength;

                if ((dataLength > 0) && (array.Length - HeaderLength == dataLength))
                {
                    this.dataSegment = reader.ReadBytes(dataLength);
                }
                else
                {
                    this.dataSegment = null;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes version, reserved and packetLength (little-endian through BinaryWriter), then the
        /// payload bytes. The payload size written comes from dataSegment itself, not from
        /// packetLength.
        /// </summary>
        public void Serialize(BinaryWriter bw)
        {
            try
            {
                bw.Write(this.version);
                bw.Write(this.reserved);
                bw.Write(this.packetLength);

                int dataLength = packetLength - HeaderLength;

                // A declared length above 4 with no payload is rejected rather than writing a
                // header that promises bytes that are not there.
                if ((dataLength > 0) && (this.dataSegment != null))
                {
                    bw.Write(this.dataSegment);
                }
                else if ((dataLength > 0) && (this.dataSegment == null))
                {
                    throw new SerializationException("Tpktpacket has null payload but declared length > 0.");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Writes into the caller's array through a non-expandable MemoryStream. An array shorter
        /// than PacketLength makes the write throw, and a longer one keeps its trailing bytes
        /// unchanged.
        /// </summary>
        public void Serialize(Byte[] serialized)
        {
            try
            {
                MemoryStream ms = new MemoryStream(serialized, true);
                BinaryWriter bw = new BinaryWriter(ms);

                //write the data
                this.Serialize(bw);

                //flush and close
                bw.Flush();
                ms.Flush();
                // Closing the writer also closes the underlying stream; the array itself stays
                // valid and holds the written bytes.
                bw.Close();
                ms.Close();
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        #endregion Methods
    }
}

/*
 * Server side of the logger. It receives packets from LoggerUdpServer, optionally dumps the raw
 * bytes, decodes each into a LogMessagePacket, writes it through LogFileWriter and the trace, and
 * re-raises it as LogPacketReceived with the sender id. Construction reads the settings and, when
 * logging is enabled, creates the UDP server and file writer; Start and Stop then only forward to
 * the UDP server. Failures in packet handling never leave the handler and are reported at most ten
 * times per counter.
 */
using System;
using System.Net;

using Microsoft.Win32;

namespace Logger
{
    /// <summary>
    /// Event data pairing the decoded packet with the sender id supplied by LoggerUdpServer.
    /// </summary>
    public class LogPacketEventArgs : EventArgs
    {
        protected string senderId;
        protected LogMessagePacket packet;

        public LogPacketEventArgs(string sender, LogMessagePacket lmp)
        {
            packet = lmp;
            senderId = sender;
        }

        public LogMessagePacket Packet
        {
            get { return packet; }
            set { packet = value; }
        }

        public string SenderId
        {
            get { return senderId; }
            set { senderId = value; }
        }
    }

    public class LoggerServer : IDisposable
    {
        #region constructor/destructor

        /// <summary>
        /// Listens on the loopback address from Common and the registry port, or 42551 without one.
        /// </summary>
        public LoggerServer()
        {
            this.Init(Common.GetLoggerClientIpAddress(), Common.GetLoggerServerPort());
        }

        public LoggerServer(IPAddress clientIpAddress, int port)
        {
            this.Init(clientIpAddress, port);
        }

        ~LoggerServer()
        {
            Dispose(false);
        }

        private bool disposed;

        public void Dispose()
        {
            Dispose(true);

            // Take this object off the finalization queue to prevent finalization code for this object from executing a second time.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                Common.LogDebugMessage("LoggerServer.Dispose():");
                // If disposing equals true, dispose all managed and unmanaged resources.
                if (disposing)
                {
                    // Unsubscribes before disposing, so this server stops handling packets from
                    // the UDP server.
                    if (loggerUdpServer != null)
                    {
                        loggerUdpServer.PacketReceived -= new EventHandler<PacketEventArgs>(PacketReceived);
                        loggerUdpServer.Dispose();
                    }

                    if (logFileWriter != null)
                    {
                        logFileWriter.Dispose();
                    }
                }

                // Note disposing has been done.
                disposed = true;
                Common.LogDebugMessage("LoggerServer.Dispose(): done");
            }
        }

        #endregion

        /// <summary>
        /// The settings are read before the enabled check, so the flags are set even when nothing
        /// else is created. If the UDP server constructor throws, no file writer is created. If the
        /// file writer throws, the handler is already attached and runs with a null writer, which
        /// it checks for. Either way the exception is only logged.
        /// </summary>
        private void Init(IPAddress clientIpAddress, int port)
        {
            try
            {
                useDumpFile = Common.GetLoggerDumpFileUsage();
                useFile = Common.GetLoggerFileUsage();
                useTrace = Common.GetLoggerServerTraceUsage();

                packetsReceived = 0;
                if (enabled)
                {
                    loggerUdpServer = new LoggerUdpServer(clientIpAddress, port);
                    loggerUdpServer.PacketReceived += new EventHandler<PacketEventArgs>(PacketReceived);
                    logFileWriter = new LogFileWriter();
                }
                else
                {
                    Common.LogDebugMessage("LoggerClient: Logging has been diabled.");
                }
            }
            catch (Exception e)
            {
                Common.LogDebugMessage("LoggerServer Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Read once per process; when false, Start, Stop and packet handling return immediately.
        /// </summary>
        protected static bool enabled = Common.GetLoggerUsage();

        protected static long failedToReceivePacket = 0;
        protected static long failedToDeserializePacket = 0;
        protected static long maximumFails = 10;

        protected LoggerUdpServer loggerUdpServer;
        protected LogFileWriter logFileWriter;

        protected int packetsReceived;
        protected bool useDumpFile;
        protected bool useFile;
        protected bool useTrace;

        public event EventHandler<LogPacketEventArgs> LogPacketReceived;

        /// <summary>
        /// These flags start from the registry and can be changed by the host. PacketReceived reads
        /// them for each packet, so a change applies from the next one.
        /// </summary>
        public bool UseDumpFile
        {
            get { return useDumpFile; }
            set { useDumpFile = value; }
        }

        public bool UseFile
        {
            get { return useFile; }
            set { useFile = value; }
        }

        public bool UseTrace
        {
            get { return useTrace; }
            set { useTrace = value; }
        }

        protected virtual void OnLogPacketReceived(LogPacketEventArgs e)
        {
            EventHandler<LogPacketEventArgs> handler;

            //get a COPY of the delegate pointer
            handler = LogPacketReceived;

            //make sure the delegate is not null
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public void Start()
        {
            if (!enabled)
            {
                return;
            }

            Common.LogDebugMessage("LoggerServer: Starting");
            try
            {
                if (loggerUdpServer != null)
                {
                    loggerUdpServer.Start();
                    Common.LogDebugMessage("LoggerServer: Started");
                }
            }
            catch (System.Exception e)
            {
                Common.LogDebugMessage("LoggerServer.Start Exception: " + e.ToString());
            }
        }

        public void Stop()
        {
            if (!enabled)
            {
                return;
            }

            Common.LogDebugMessage("LoggerServer: Stopping");
            try
            {
                if (loggerUdpServer != null)
                {
                    loggerUdpServer.Stop();
                    Common.LogDebugMessage("LoggerServer: Stopped");
                }
            }
            catch (System.Exception e)
            {
                Common.LogDebugMessage("LoggerServer.Stop Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// The raw dump is written before decoding, so packets that cannot be decoded are still
        /// kept in Base64 in the dump log.
        /// </summary>
        private void PacketReceived(object sender, PacketEventArgs e)
        {
            if (!enabled)
            {
                return;
            }

            try
            {
                byte[] array = e.Packet;

                ++packetsReceived;

                // Dumping needs both the flag and a writer; the writer is missing when Init failed
                // before creating it.
                if ((useDumpFile) && (logFileWriter != null))
                {
                    logFileWriter.DumpLine(array);
                }

                LogMessagePacket lmp = null;

                try
                {
                    lmp = LogMessagePacket.Deserialize(array);
                }
                catch (Exception)
                {
                    // A bad packet is counted here and, after the rethrow, again in the outer
                    // catch, so it can produce two debug messages while both counters are under
                    // the limit. The logged Base64 is cut to 2000 characters: a 3000-byte packet
                    // encodes to 4000 characters, and only the first half is logged.
                    ++failedToDeserializePacket;
                    if (failedToDeserializePacket <= maximumFails)
                    {
                        string s = Convert.ToBase64String(array);
                        int limit = 2000;
                        if (s.Length > limit)
                        {
                            Common.LogDebugMessage("LoggerServer deserialize packet exception: Packet data = " + s.Substring(0, limit));
                        }
                        else
                        {
                            Common.LogDebugMessage("LoggerServer deserialize packet exception: Packet data = " + s);
                        }
                        if (failedToDeserializePacket == maximumFails)
                        {
                            Common.LogDebugMessage("LoggerServer: Log file exceptions/errors/failures will no longer be dumped to the debug error log to prevent cascading exceptions.");
                        }
                    }
                    // Rethrowing skips file, trace and event handling for this packet.
                    throw;
                }

                if (lmp != null)
                {
                    if ((useFile) && (logFileWriter != null))
                    {
                        logFileWriter.WriteLine(lmp);
                    }

                    if (useTrace)
                    {
                        System.Diagnostics.Trace.WriteLine(lmp.ToString());
                    }
                }

                // The event is raised after file and trace output, and even when file writing is
                // off.
                LogPacketEventArgs lmpea = new LogPacketEventArgs(e.SenderId, lmp);

                this.OnLogPacketReceived(lmpea);

            }
            catch (Exception ex)
            {
                // Catches everything from the handler body, including exceptions thrown by
                // LogPacketReceived subscribers, so nothing propagates back into LoggerUdpServer.
                ++failedToReceivePacket;
                if (failedToReceivePacket <= maximumFails)
                {
                    Common.LogDebugMessage("LoggerServer Exception Handling packet: " + ex.ToString());
                    if (failedToReceivePacket == maximumFails)
                    {
                        Common.LogDebugMessage("LoggerServer: Log file exceptions/errors/failures will no longer be dumped to the debug error log to prevent cascading exceptions.");
                    }
                }
            }
        }
    }
}

/*
 * Client side of the logger. Applications format a message, tag it with level, source, user and
 * session, and send it as a serialized LogMessagePacket through LoggerUdpClient. A static Log
 * instance is created for the loopback address and configured port when the type is first used.
 * Whether anything is sent is decided once per process by the Enabled registry value, and trace
 * output follows ClientWritesToTrace. Send failures are swallowed, and only the first ten are
 * reported through Common.LogDebugMessage.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;

using Microsoft.Win32;

namespace Logger
{
    public class LoggerClient : IDisposable
    {
        #region constructor/destructor

        public LoggerClient()
        {
            disposed = false;

            this.Init(Common.GetLoggerServerIpAddress(), Common.GetLoggerServerPort());
        }

        public LoggerClient(IPAddress serverIpAddress, int port)
        {
            disposed = false;

            this.Init(serverIpAddress, port);
        }

        ~LoggerClient()
        {
            Dispose(false);
        }

        #endregion

        #region IDisposable Members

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
                Common.LogDebugMessage("LoggerClient.Dispose():");
                // If disposing equals true, dispose all managed and unmanaged resources.
                if(disposing)
                {
                    if (loggerUdpClient != null)
                    {
                        loggerUdpClient.Dispose();
                        loggerUdpClient = null;
                    }
                }

                // Note disposing has been done.
                disposed = true;
                Common.LogDebugMessage("LoggerClient.Dispose(): done");
            }
        }

        #endregion

        /// <summary>
        /// Any exception here is only logged and leaves the client without a sender; WriteLine then
        /// still traces but sends nothing.
        /// </summary>
        private void Init(IPAddress serverIpAddress, int port)
        {
            try
            {
                useTrace = Common.GetLoggerClientTraceUsage();

                userName = Environment.UserName;
                sessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;

                if (enabled)
                {
                    loggerUdpClient = new LoggerUdpClient(serverIpAddress, port);
                }
                else
                {
                    Common.LogDebugMessage("LoggerClient: Logging has been diabled.");
                }
            }
            catch (Exception e)
            {
                Common.LogDebugMessage("LoggerClient Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Static initializers run in textual order, so enabled must stay above Log. The Log
        /// constructor reads it in Init, and if it were declared later it would still be false
        /// there.
        /// </summary>
        protected static bool enabled = Common.GetLoggerUsage();
        protected static long failedWriteLines = 0;
        protected static long maximumFails = 10;

        protected LoggerUdpClient loggerUdpClient;
        protected int sessionId = -1;
        protected int useTrace;
        protected string userName = String.Empty;

        /// <summary>
        /// Shared instance created during type initialization with the default server address and
        /// port.
        /// </summary>
        public static LoggerClient Log = new LoggerClient();

        protected static string GetCurrentAssembly()
        {
            System.Reflection.Assembly entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
            return (entryAssembly != null ? entryAssembly.GetName().Name : null);
        }

        protected static string GetAssembly(System.Type t)
        {
            return System.Reflection.Assembly.GetAssembly(t).GetName().Name;
        }

        public void LogError(params string[] text)
        {
            this.WriteLine(MessageLevel.Error, text);
        }

        public void LogError(System.Type t, params string[] text)
        {
            this.WriteLine(MessageLevel.Error, t, text);
        }

        /// <summary>
        /// A call with a single string binds to this overload with an empty text array, because C#
        /// prefers the candidate with more declared parameters. That string is then sent as the
        /// message under the entry assembly name. LogError with Db and open failed keeps Db as the
        /// source.
        /// </summary>
        public void LogError(string source, params string[] text)
        {
            if ((text != null) && (text.Length == 0))
                this.LogError(new string[] { source });
            else
                this.WriteLine(MessageLevel.Error, source, text);
        }

        public void LogWarning(params string[] text)
        {
            this.WriteLine(MessageLevel.Warning, text);
        }

        public void LogWarning(System.Type t, params string[] text)
        {
            this.WriteLine(MessageLevel.Warning, t, text);
        }

        public void LogWarning(string source, params string[] text)
        {
            if ((text != null) && (text.Length == 0))
                this.LogWarning(new string[] { source });
            else
                this.WriteLine(MessageLevel.Warning, source, text);
        }

        public void LogInformation(params string[] text)
        {
            this.WriteLine(MessageLevel.Information, text);
        }

        public void LogInformation(System.Type t, params string[] text)
        {
            this.WriteLine(MessageLevel.Information, t, text);
        }

        public void LogInformation(string source, params string[] text)
        {
            if ((text != null) && (text.Length == 0))
                this.LogInformation(new string[] { source });
            else
                this.WriteLine(MessageLevel.Information, source, text);
        }

        /// <summary>
        /// Untyped messages go out with level Undefined and source ?.
        /// </summary>
        public void WriteLine(params string[] text)
        {
            this.WriteLine(MessageLevel.Undefined, "?", text);
        }

        /// <summary>
        /// The source is the entry assembly name, or null when there is none.
        /// </summary>
        public void WriteLine(MessageLevel messageLevel, params string[] text)
        {
            this.WriteLine(messageLevel, GetCurrentAssembly(), text);
        }

        public void WriteLine(MessageLevel messageLevel, System.Type t, params string[] text)
        {
            this.WriteLine(messageLevel, GetAssembly(t), text);
        }

        /// <summary>
        /// Every public logging call ends here. The text parts are joined with single spaces and
        /// trailing spaces are trimmed, so a and b-with-trailing-space become a b; a null array
        /// becomes an empty message.
        /// </summary>
        public void WriteLine(MessageLevel messageLevel, string source, params string[] text)
        {
            if (!enabled)
            {
                return;
            }

            if (text == null)
            {
                text = new string[1] { String.Empty };
            }

            string s = String.Empty;

            switch (text.Length)
            {
                case 0:
                    break;
                case 1:
                    s = text[0];
                    break;
                default:
                    foreach (string t in text)
                    {
                        s = s + t + " ";
                    }
                    s = s.TrimEnd(new char[] { ' ' });
                    break;
            }

            // useTrace 2 traces every message and 1 only errors; 0, or the -1 returned for a
            // missing setting, traces nothing. Tracing happens before sending, so it also covers
            // messages whose send later fails.
            if ((useTrace == 2) ||
                ((useTrace == 1) && (messageLevel == MessageLevel.Error)))
            {
                System.Diagnostics.Trace.WriteLine(Common.TracePrefix + source + ": " + messageLevel.ToString() + ": " + s);
            }

            try
            {
                LogMessagePacket lmp = LogMessagePacket.CreatePacketForSending();

                lmp.ContentType = MessageContentType.Text;
                lmp.Source = source;
                lmp.Level = messageLevel;
                lmp.SessionId = sessionId;
                lmp.Text = s;
                lmp.UserName = userName;

                // The packet is serialized into a byte array so the whole frame goes to Send in
                // one call.
                MemoryStream memoryStream = new MemoryStream();
                BinaryWriter bw = new BinaryWriter(memoryStream);

                lmp.Serialize(bw);

                bw.Flush();
                memoryStream.Flush();

                byte[] lmpBytes = memoryStream.ToArray();

                bw.Close();
                memoryStream.Close();

                // loggerUdpClient is null when logging is disabled, when Init failed, or after
                // Dispose; the message is then dropped silently.
                if (loggerUdpClient != null)
                {
                    loggerUdpClient.Send(lmpBytes, lmpBytes.Length);
                }
            }
            catch (Exception e)
            {
                // The counter is static, so the ten-report limit covers every client in the
                // process.
                ++failedWriteLines;
                if (failedWriteLines <= maximumFails)
                {
                    Common.LogDebugMessage("LoggerClient Exception writing message: " + e.ToString());
                    if (failedWriteLines == maximumFails)
                    {
                        Common.LogDebugMessage("(Client) Log file exceptions/errors/failures will no longer be dumped to the debug error log to prevent cascading exceptions.");
                    }
                }
            }
        }
    }
}

/*
 * Writes received log packets into day log files on the server side. Each distinct combination of
 * user, session and source gets its own clsDayLog, created on first use and cached under its
 * file-name prefix. A separate Dump log receives raw packet bytes as Base64, and Error messages
 * are also copied into a LogEmail log. Disposing flushes and releases every cached log, after
 * which the writer must not be used.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;

using DayLog;

namespace Logger
{
    public class LogFileWriter : IDisposable
    {
        protected static readonly string undefinedSource = "Undefined source";
        protected static readonly string undefinedUser = "Undefined source";
        protected static readonly string dumpFileId = "Dump";
        /// <summary>
        /// Read once when the type is first used, so later changes to the LogFolder registry value
        /// do not reach this process.
        /// </summary>
        protected static readonly string logFolder = Common.GetLogFileFolder();
        protected Dictionary<string, clsDayLog> dayLogs;
        /// <summary>
        /// The failure counter is static, so the limit of ten debug reports is shared by all
        /// writers in the process.
        /// </summary>
        protected static long failedWriteLines = 0;
        protected static long maximumFails = 10;
        protected clsDayLog rawDayLog;

        #region constructor/destructor

        public LogFileWriter()
        {
            Common.InitLogFolder();
            dayLogs = new Dictionary<string, clsDayLog>();
            // The dump log is created up front, even when dump files are turned off.
            rawDayLog = InitDayLog(Common.GetLogFilePrefix(dumpFileId));

            disposed = false;
        }

        ~LogFileWriter()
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

        /// <summary>
        /// With disposing false, as from the finalizer, only the debug messages are written and the
        /// day logs are left alone.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                Common.LogDebugMessage("LogFileWriter.Dispose(" + disposing.ToString() + "):");
                // If disposing equals true, dispose all managed and unmanaged resources.
                if (disposing)
                {
                    if (dayLogs != null)
                    {
                        System.Diagnostics.Trace.WriteLine("LogFileWriter.Dispose(): Flushing and closing " + dayLogs.Values.Count.ToString() + " message loggers.");
                        foreach (clsDayLog dayLog in dayLogs.Values)
                        {
                            System.Diagnostics.Trace.WriteLine("LogFileWriter.Dispose(): Flushing and closing DayLog \"" + dayLog.NameBody + "\"");
                            dayLog.Dispose();
                        }

                        dayLogs.Clear();
                        // After this, WriteLine cannot be used: its dictionary lookup runs before
                        // its try block and would throw.
                        dayLogs = null;
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("LogFileWriter.Dispose(): Null dayLogs.");
                    }

                    if (rawDayLog != null)
                    {
                        rawDayLog.Dispose();
                        rawDayLog = null;
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("LogFileWriter.Dispose(): Null rawDayLog.");
                    }
                }

                // Note disposing has been done.
                disposed = true;
                Common.LogDebugMessage("LogFileWriter.Dispose(" + disposing.ToString() + "): done");
            }
        }

        #endregion

        public void DumpLine(byte[] array)
        {
            rawDayLog.WriteLine(Convert.ToBase64String(array));
        }

        /// <summary>
        /// Falls back to the temp folder when the log folder is missing. Sets DaysToKeepFiles to 5
        /// and turns trace output off, so records go only to files.
        /// </summary>
        public static clsDayLog InitDayLog(string prefix)
        {
            clsDayLog log = new clsDayLog();
            if (Directory.Exists(logFolder))
            {
                log.FilePath = logFolder;
            }
            else
            {
                log.FilePath = Path.GetTempPath();
            }

            log.NameBody = prefix;
            log.DaysToKeepFiles = 5;

            log.TraceOutput = false;

            return log;
        }


        public void WriteLine(LogMessagePacket lmp)
        {
            string source = (lmp.Source != null ? lmp.Source : undefinedSource);
            int session = lmp.SessionId;
            // Null user and source are replaced before the key is built, so packets without them
            // share one log per session.
            string key = Common.GetLogFilePrefix((lmp.UserName != null ? lmp.UserName : undefinedUser), session, source);

            clsDayLog log = null;

            if (!dayLogs.ContainsKey(key))
            {
                log = InitDayLog(key);
                dayLogs.Add(key, log);
            }
            else
            {
                dayLogs.TryGetValue(key, out log);
            }

            bool succeeded = false;
            try
            {
                if (log != null)
                {
                    MessageLevel level = lmp.Level;

                    switch (level)
                    {
                        // An Error packet is first copied with level ReservedInternal and source
                        // LogEmail and written recursively. That copy lands in the LogEmail log
                        // for the same user and session, and its ReservedInternal level ends the
                        // recursion. The original is then written to its own log with the EMAIL
                        // entry type.
                        case MessageLevel.Error:
                            LogMessagePacket lmpEmail = LogMessagePacket.CreatePacketFrom(lmp);
                            lmpEmail.Level = MessageLevel.ReservedInternal;
                            lmpEmail.Source = "LogEmail";
                            this.WriteLine(lmpEmail);

                            log.WriteLine(clsDayLog.LOG_ENTRYTYPE.EMAIL, lmp.ToString());
                            break;
                        case MessageLevel.ReservedInternal:
                            /* Messages sent to Log Email */
                            log.WriteLine(clsDayLog.LOG_ENTRYTYPE.EMAIL, lmp.ToString());
                            break;
                        default:
                            log.WriteLine(lmp.ToString());
                            break;
                    }
                    succeeded = true;
                }
            }
            catch (Exception e)
            {
                // The counter keeps rising past the limit, but only the first ten failures are
                // reported, with a closing notice at the tenth.
                ++failedWriteLines;
                if (failedWriteLines <= maximumFails)
                {
                    Common.LogDebugMessage("LogFileWriter Exception writing to DayLog: " + e.ToString());
                    if (failedWriteLines == maximumFails)
                    {
                        Common.LogDebugMessage("LogFileWriter: Log file exceptions/errors/failures will no longer be dumped to the debug error log to prevent cascading exceptions.");
                    }
                }
                // Returning here keeps an exception from also being counted by the null check
                // below.
                return;
            }

            if (!succeeded)
            {
                ++failedWriteLines;
                if (failedWriteLines <= maximumFails)
                {
                    Common.LogDebugMessage("LogFileWriter.WriteLine(): DayLog is null.");

                    if (failedWriteLines == maximumFails)
                    {
                        Common.LogDebugMessage("LogFileWriter: Log file exceptions/errors/failures will no longer be dumped to the debug error log to prevent cascading exceptions.");
                    }
                }
            }
        }
    }
}

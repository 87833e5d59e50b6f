/*
 * Central configuration and diagnostics helpers shared by the logger client, server and file
 * writer. Settings come from integer and string values under the logger key in the local-machine
 * registry, and most registry-backed getters start from a built-in default that they keep when the
 * key or value is missing or the read fails. The class also builds the file-name prefixes that
 * group day log files by user, session and source. LogDebugMessage is the last-resort channel
 * every other class uses to report its own failures, to the trace and to a daily text file in the
 * temp folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

using Microsoft.Win32;
using DayLog;

namespace Logger
{
    public class Common
    {
        /// <summary>
        /// UDP port used by both sides when the registry has no readable Port value; see
        /// GetLoggerServerPort.
        /// </summary>
        public static readonly int DefaultPort = 42551;
        protected static readonly string initialDayLogPrefix = "LoggerPacket";
        public static readonly string TempFolder = Path.GetTempPath();
        public static readonly string CommonFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static readonly string DefaultLogSubfolder = "Logs";
        /// <summary>
        /// Common application data folder plus the product folder and Logs; used only when the
        /// LogFolder registry value is absent or unreadable.
        /// </summary>
        public static readonly string DefaultLogFolder = Path.Combine(Path.Combine(CommonFolder, "SYNEVELOmni"), DefaultLogSubfolder);
        public static readonly string TracePrefix = "Logger:";

        public static readonly string ClientIpAddressKey = "ClientIpAddress";
        public static readonly string ClientWritesToTraceKey = "ClientWritesToTrace";
        public static readonly string LogFolderKey = "LogFolder";
        public static readonly string LoggerEnabledKey = "Enabled";
        public static readonly string PortKey = "Port";
        public static readonly string ServerIpAddressKey = "ServerIpAddress";
        public static readonly string ServerWritesToTraceKey = "ServerWritesToTrace";
        public static readonly string UseDumpFileKey = "UseDumpFile";
        public static readonly string UseFileKey = "UseFile";
        /// <summary>
        /// Registry path, relative to HKEY_LOCAL_MACHINE, that every settings read opens; it is
        /// rebuilt from the shared components root on each access.
        /// </summary>
        public static string LoggerRegistryPath
        {
            get
            {
                return SYNEVELCommon.SYNEVELCommonDefs.GetSharedComponentsRegistryRoot() + @"\Logger";
            }
        }

        /// <summary>
        /// Returns false with value -1 when the subkey or value is missing or the read throws. A
        /// DWORD casts directly, while other stored types such as the string 5 fall back to
        /// Convert.ToInt32; if that conversion throws too, the outer catch traces it and the result
        /// is false.
        /// </summary>
        private static bool GetLocalMachineRegIntValue(string key, out int value)
        {
            int returnValue = -1;
            RegistryKey loggerKey;
            object regObject;
            bool success = false;

            RegistryKey localMachineKey = Registry.LocalMachine;

            try
            {
                loggerKey = localMachineKey.OpenSubKey(Common.LoggerRegistryPath);
                if (loggerKey != null)
                {
                    // The subkey is closed right after the single read, before the value is
                    // converted.
                    regObject = loggerKey.GetValue(key);
                    loggerKey.Close();
                    if (regObject != null)
                    {
                        try
                        {
                            returnValue = (int)regObject;
                        }
                        catch (System.InvalidCastException)
                        {
                            returnValue = Convert.ToInt32(regObject);
                        }
                        success = true;
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Common: " + e.ToString());
            }

            localMachineKey.Close();

            value = returnValue;
            return success;
        }

        /// <summary>
        /// String counterpart of GetLocalMachineRegIntValue: false and null on any miss. A stored
        /// value that is not a string makes the cast throw, which is traced and treated as a miss.
        /// </summary>
        private static bool GetLocalMachineRegStringValue(string key, out string value)
        {
            string returnValue = null;
            RegistryKey loggerKey;
            object regObject;
            bool success = false;
            RegistryKey localMachineKey = Registry.LocalMachine;
            try
            {
                loggerKey = localMachineKey.OpenSubKey(Common.LoggerRegistryPath);
                if (loggerKey != null)
                {
                    regObject = loggerKey.GetValue(key);
                    loggerKey.Close();
                    if (regObject != null)
                    {
                        returnValue = (string)regObject;
                        success = true;
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Common: " + e.ToString());
            }
            localMachineKey.Close();

            value = returnValue;
            return success;
        }

        /// <summary>
        /// Dump files default to off and are switched on only by a stored nonzero value.
        /// </summary>
        public static bool GetLoggerDumpFileUsage()
        {
            bool useDumpFile = false;
            int value;

            if (GetLocalMachineRegIntValue(UseDumpFileKey, out value)
                && (value != 0))
            {
                useDumpFile = true;
            }

            return useDumpFile;
        }

        /// <summary>
        /// Unlike the dump setting, the logger defaults to enabled: only an explicit stored 0 turns
        /// it off, and an unreadable value leaves it on.
        /// </summary>
        public static bool GetLoggerUsage()
        {
            bool loggerEnabled = true;
            int value;

            if (GetLocalMachineRegIntValue(LoggerEnabledKey, out value)
                && (value == 0))
            {
                loggerEnabled = false;
            }

            return loggerEnabled;
        }

        public static bool GetLoggerFileUsage()
        {
            bool loggerWritesToFile = true;
            int value;

            if (GetLocalMachineRegIntValue(UseFileKey, out value)
                && (value == 0))
            {
                loggerWritesToFile = false;
            }

            return loggerWritesToFile;
        }

        /// <summary>
        /// Single-part prefix, used for the raw dump log: a source of Dump gives LoggerPacket_Dump.
        /// </summary>
        public static string GetLogFilePrefix(string messageSource)
        {
            return Common.initialDayLogPrefix + "_" + ToFileNamePart(messageSource);
        }

        /// <summary>
        /// Per-sender prefix that LogFileWriter also uses as its dictionary key: user u1, session 2
        /// and source App give LoggerPacket_u1_2_App.
        /// </summary>
        public static string GetLogFilePrefix(string userName, int session, string messageSource)
        {
            return Common.initialDayLogPrefix + "_" + ToFileNamePart(userName) + "_" + session.ToString() + "_" + ToFileNamePart(messageSource);
        }

        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars reports with an underscore, so
        /// a/b becomes a_b. Null is returned unchanged and then concatenates into the prefix as an
        /// empty string.
        /// </summary>
        private static string ToFileNamePart(string name)
        {
            if (name == null)
            {
                return name;
            }

            char[] invalid = Path.GetInvalidFileNameChars();
            char[] chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        public static string GetDayLogFileName(string messageSource)
        {
            return clsDayLog.GenerateLogFileName(Common.GetLogFilePrefix(messageSource));
        }

        public static string GetDayLogFileName(string userName, int session, string messageSource)
        {
            return clsDayLog.GenerateLogFileName(Common.GetLogFilePrefix(userName, session, messageSource));
        }

        /// <summary>
        /// Returns the raw integer rather than a flag: LoggerClient treats 2 as trace everything
        /// and 1 as trace errors only. When the value cannot be read, the helper writes -1 into the
        /// out variable, so the result is -1, not the 0 set above.
        /// </summary>
        public static int GetLoggerClientTraceUsage()
        {
            int useLoggerClientTrace = 0;

            GetLocalMachineRegIntValue(ClientWritesToTraceKey, out useLoggerClientTrace);

            return useLoggerClientTrace;
        }

        public static bool GetLoggerServerTraceUsage()
        {
            bool loggerServerWritesToTrace = false;
            int value;

            if (GetLocalMachineRegIntValue(ServerWritesToTraceKey, out value)
                && (value != 0))
            {
                loggerServerWritesToTrace = true;
            }

            return loggerServerWritesToTrace;
        }

        /// <summary>
        /// Returns the loopback address without reading the registry, so client and server talk
        /// only on the local machine.
        /// </summary>
        public static IPAddress GetLoggerServerIpAddress()
        {
            IPAddress returnIpAddress = IPAddress.Loopback;

            return returnIpAddress;
        }

        public static IPAddress GetLoggerClientIpAddress()
        {
            IPAddress returnIpAddress = IPAddress.Loopback;

            return returnIpAddress;
        }

        /// <summary>
        /// A readable LogFolder string replaces the default. Nothing here checks that the folder
        /// exists; InitLogFolder and LogFileWriter.InitDayLog deal with that.
        /// </summary>
        public static string GetLogFileFolder()
        {
            string returnLogFolder = DefaultLogFolder;
            string logFolder;

            if (GetLocalMachineRegStringValue(LogFolderKey, out logFolder)
                && (logFolder != null))
            {
                returnLogFolder = logFolder;
            }

            return returnLogFolder;
        }


        public static string GetSystemLogFileFolder()
        {
            return Common.GetLogFileFolder();
        }

        public static int GetLoggerServerPort()
        {
            int returnPort = DefaultPort;

            int registryPort;

            if (GetLocalMachineRegIntValue(PortKey, out registryPort))
            {
                returnPort = registryPort;
            }

            return returnPort;
        }

        /// <summary>
        /// Each GetLogFileFolder call rereads the registry. A creation failure is only reported
        /// through LogDebugMessage, and LogFileWriter then falls back to the temp folder.
        /// </summary>
        public static void InitLogFolder()
        {
            if (!Directory.Exists(GetLogFileFolder()))
            {
                System.Diagnostics.Trace.WriteLine("Logger: " + GetLogFileFolder() + "doesn't exist. Creating it.");
                try
                {
                    Directory.CreateDirectory(GetLogFileFolder());
                    System.Diagnostics.Trace.WriteLine("Logger: " + GetLogFileFolder() + " created.");
                }
                catch (Exception e)
                {
                    LogDebugMessage("Logger Excption: " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Traces the message, then appends it with a timestamp and the entry assembly name to a
        /// per-day file in the temp folder. Every failure is swallowed, so callers can use it
        /// inside their own catch blocks.
        /// </summary>
        public static void LogDebugMessage(string errorMessage)
        {
            System.Diagnostics.Trace.WriteLine(Common.TracePrefix + errorMessage);

            FileStream fs = null;
            StreamWriter sw = null;

            try
            {
                try
                {
                    string assemblyName;

                    assemblyName = null;

                    // Assumes outputfilename won't change between debugging calls, even over several program executions.
                    DateTime now = DateTime.Now;
                    // Month and day are zero-padded to two digits, so month 3 and day 12 give a
                    // name ending in 0312.txt after the year. The file is opened in append mode
                    // with shared read and write, so several processes can add to it.
                    string fileName = "log" + now.Year.ToString() +
                        (((now.Month) >= 10) ? now.Month.ToString() : ("0" + now.Month.ToString())) +
                        (((now.Day) >= 10) ? now.Day.ToString() : ("0" + now.Day.ToString()))
                        + ".txt";

                    // Assumes that if program was run by the same user (or by the same system) in a given calendar day that this file hasn't been overwritten.
                    fs = File.Open(Path.Combine(TempFolder, fileName), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    sw = new StreamWriter(fs);

                    try
                    {
                        // GetEntryAssembly can return null. The resulting NullReferenceException
                        // is swallowed, and the line is written with a placeholder name.
                        assemblyName = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;
                    }
                    catch (NullReferenceException)
                    {
                    }


                    sw.WriteLine(System.DateTime.Now.ToString() + " " + (assemblyName != null? assemblyName : "Null assemlby name") + ": " + ((errorMessage != null) ? errorMessage : "null error message"));


                }
                catch (NullReferenceException e)
                {
                    System.Diagnostics.Trace.WriteLine(Common.TracePrefix + "ErrorReporting: " + e.ToString());

                    if (fs == null)
                    {
                        System.Diagnostics.Trace.WriteLine(Common.TracePrefix + "ErrorReporting: Error File Stream is null.");
                    }

                    if (sw == null)
                    {
                        System.Diagnostics.Trace.WriteLine(Common.TracePrefix + "ErrorReporting: Error File Stream Writer is null.");
                    }
                }

                // Flush and close sit outside the inner catch, so they still run after a
                // NullReferenceException; any other exception skips them and goes to the outer
                // catch.
                if (sw != null)
                {
                    sw.Flush();
                }
                if (fs != null)
                {
                    fs.Flush();
                }

                if (sw != null)
                {
                    sw.Close();
                }
                if (fs != null)
                {
                    fs.Close();
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(Common.TracePrefix + "ErrorReporting: " + e.ToString());
            }
        }

    }
}

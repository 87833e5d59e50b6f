// Working replacement for the maker's day-log library, which can't be had here.
// It holds only what src/ calls: one log file a day per name body, written line by line,
// the files older than DaysToKeepFiles days deleted when a day's file is started.
using System;
using System.Globalization;
using System.IO;

namespace DayLog
{
    public class clsDayLog : IDisposable
    {
        public enum LOG_ENTRYTYPE
        {
            EMAIL
        }

        private const string dateFormat = "yyyyMMdd";
        private const string extension = ".log";

        private readonly object lockObject = new object();
        private StreamWriter writer;
        private string openFileName;

        public string FilePath;
        public string NameBody;
        public int DaysToKeepFiles;
        public bool TraceOutput;

        public static string GenerateLogFileName(string nameBody)
        {
            return nameBody + "_" + DateTime.Now.ToString(dateFormat, CultureInfo.InvariantCulture) + extension;
        }

        public void WriteLine(string text)
        {
            Write(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + text);
        }

        public void WriteLine(LOG_ENTRYTYPE type, string text)
        {
            WriteLine(type.ToString() + " " + text);
        }

        private void Write(string line)
        {
            lock (lockObject)
            {
                string fileName = GenerateLogFileName(NameBody);
                if (writer == null || fileName != openFileName)
                {
                    Close();
                    DeleteOldFiles();
                    FileStream fs = new FileStream(Path.Combine(FilePath, fileName), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    writer = new StreamWriter(fs);
                    writer.AutoFlush = true;
                    openFileName = fileName;
                }
                writer.WriteLine(line);
            }

            if (TraceOutput)
            {
                System.Diagnostics.Trace.WriteLine(line);
            }
        }

        private void DeleteOldFiles()
        {
            DateTime oldest = DateTime.Today.AddDays(-DaysToKeepFiles);
            string prefix = NameBody + "_";

            foreach (string file in Directory.GetFiles(FilePath, "*" + extension))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                DateTime day;
                if (name.StartsWith(prefix, StringComparison.Ordinal)
                    && DateTime.TryParseExact(name.Substring(prefix.Length), dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out day)
                    && day < oldest)
                {
                    File.Delete(file);
                }
            }
        }

        private void Close()
        {
            if (writer != null)
            {
                writer.Flush();
                writer.Close();
                writer = null;
            }
        }

        public void Dispose()
        {
            lock (lockObject)
            {
                Close();
            }
        }
    }
}

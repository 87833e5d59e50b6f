/*
 * Checks Common's settings getters against the logger registry key, and checks its debug message
 * file. xUnit builds a new instance for each test, so the constructor's TestRegistry.Prepare
 * rewrites the temp log folder before every test, including after the first test deletes the whole
 * key.
 */
using System;
using System.IO;
using Xunit;

namespace Logger.Tests
{
    public class CommonTests
    {
        public CommonTests()
        {
            TestRegistry.Prepare();
        }

        [Fact]
        public void SettingsComeFromTheRegistryElseTheDefaultsStand()
        {
            try
            {
                TestRegistry.DeleteLoggerKey();

                Assert.Equal(Common.DefaultPort, Common.GetLoggerServerPort());
                Assert.Equal(Common.DefaultLogFolder, Common.GetLogFileFolder());
                Assert.True(Common.GetLoggerUsage());
                Assert.True(Common.GetLoggerFileUsage());
                Assert.False(Common.GetLoggerDumpFileUsage());
                Assert.False(Common.GetLoggerServerTraceUsage());

                // The port is stored as a string yet read back as the number 12345, while flags
                // are stored as the integers 0 and 1. The client trace value 2 comes back as 2, so
                // it is a number, not a flag.
                TestRegistry.SetValue(Common.PortKey, "12345");
                TestRegistry.SetValue(Common.LogFolderKey, "/tmp/logger-settings");
                TestRegistry.SetValue(Common.LoggerEnabledKey, 0);
                TestRegistry.SetValue(Common.UseFileKey, 0);
                TestRegistry.SetValue(Common.UseDumpFileKey, 1);
                TestRegistry.SetValue(Common.ServerWritesToTraceKey, 1);
                TestRegistry.SetValue(Common.ClientWritesToTraceKey, 2);

                Assert.Equal(12345, Common.GetLoggerServerPort());
                Assert.Equal("/tmp/logger-settings", Common.GetLogFileFolder());
                Assert.False(Common.GetLoggerUsage());
                Assert.False(Common.GetLoggerFileUsage());
                Assert.True(Common.GetLoggerDumpFileUsage());
                Assert.True(Common.GetLoggerServerTraceUsage());
                Assert.Equal(2, Common.GetLoggerClientTraceUsage());
            }
            finally
            {
                TestRegistry.DeleteLoggerKey();
            }
        }

        [Fact]
        public void LogDebugMessageAppendsToTheDayFileInTemp()
        {
            // The GUID makes the line unique, so lines left in the same day file by earlier runs
            // cannot satisfy the check.
            string text = "debug " + Guid.NewGuid().ToString("N");

            Common.LogDebugMessage(text);

            // The debug file is log plus the date as yyyyMMdd plus .txt in the system temp folder,
            // not in the LogFolder from the registry.
            string file = Path.Combine(Path.GetTempPath(), "log" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
            Assert.Contains(File.ReadAllLines(file), line => line.EndsWith(": " + text));
        }
    }
}

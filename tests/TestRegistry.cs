/*
 * Sets up one temp root for each test process and gives the tests helpers that write, delete and
 * reset values under Common.LoggerRegistryPath in LocalMachine. The assembly runs its tests one at
 * a time, as all of them share that key.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Logger.Tests
{
    // Keeps the tests off the machine's own registry: Mono's LocalMachine lives under a temp folder,
    // and the logger's LogFolder points at a temp folder too.
    internal static class TestRegistry
    {
        public static readonly string LogFolder;

        static TestRegistry()
        {
            string root = Path.Combine(Path.GetTempPath(), "LoggerTests_" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            LogFolder = Path.Combine(root, "logs");
        }

        public static void Prepare()
        {
            // DeleteLoggerKey also removes LogFolder, so this runs before each test to put the
            // temp log folder back.
            SetValue(Common.LogFolderKey, LogFolder);
        }

        public static void SetValue(string name, object value)
        {
            // CreateSubKey opens or creates the key, so values can be set again after
            // DeleteLoggerKey.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Common.LoggerRegistryPath))
            {
                key.SetValue(name, value);
            }
        }

        public static void DeleteValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Common.LoggerRegistryPath))
            {
                // With false, a value or key that is already missing causes no error.
                key.DeleteValue(name, false);
            }
        }

        public static void DeleteLoggerKey()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Common.LoggerRegistryPath, false);
        }
    }
}

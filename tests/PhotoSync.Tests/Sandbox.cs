/*
 * Root is named after the process id, so concurrent test runs use different folders, and every
 * NewFolder is a fresh GUID folder below it. Test parallelization is turned off for the whole
 * assembly, because the environment variables and registry keys here are shared by the whole
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PhotoSync.Tests
{
    /// <summary>
    /// Points Mono's registry and event log at folders of the tests' own before any test touches
    /// them, and removes the vendor keys before each test.
    /// </summary>
    public abstract class Sandbox
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "photosync-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string RegistryPath = Path.Combine(Root, "registry");

        static Sandbox()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + NewFolder());
        }

        protected Sandbox()
        {
            RegistryKey software = Registry.LocalMachine.CreateSubKey("Software");
            // The false argument makes a missing key no error, so the first test can start on an
            // empty registry.
            software.DeleteSubKeyTree("zalvomex GmbH", false);
            software.DeleteSubKeyTree("zalvomex GmbH_backup", false);
        }

        protected static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString())).FullName;
        }

        protected static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener is stopped before returning, so another bind could take the port before
            // the caller binds it.
            listener.Stop();
            return port;
        }
    }
}

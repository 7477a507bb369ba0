/*
 * Provides the fixture shared by the DMCStack test collection. Once per run it points UserSettings
 * at a fresh temp folder and sets INFO logging. It also offers helpers to read the sample
 * DIDL-Lite, poll the log file, and list media servers through UPNP_DEVICE_LOCATIONS.
 * StandInServer launches MediaServer.exe under mono on a free loopback port with its own content
 * file. It waits for the server's startup line and kills the process on Dispose.
 */
namespace DMCStack.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using DMCStack.Utils;
    using Xunit;

    /// <summary>
    /// Every test shares one process-wide logger, settings folder and environment, so they run in
    /// one collection, one after another.
    /// </summary>
    [CollectionDefinition("DMCStack")]
    public class DMCStackCollection : ICollectionFixture<TestEnvironment>
    {
    }

    public class TestEnvironment
    {
        /// <summary>
        /// Folder is a static set here, so the static helpers depend on xUnit having built this
        /// fixture before the collection's tests run.
        /// </summary>
        public TestEnvironment()
        {
            Folder = Path.Combine(Path.GetTempPath(), "DMCStack.Tests." + Guid.NewGuid().ToString("N"));
            UserSettings.Instance.UserApplicationDirectory = Folder;
            // INFO is the level the logger tests filter against.
            UserSettings.Instance.LogLevel = "INFO";
        }

        public static string Folder { get; private set; }

        /// <summary>
        /// The DIDL-Lite content of Data/library.xml.
        /// </summary>
        public static string Library
        {
            get { return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "library.xml")); }
        }

        /// <summary>
        /// Waits until the log file holds the text, and returns the whole file.
        /// </summary>
        public static string WaitForLog(string text)
        {
            // Polls up to 100 times, 50 ms apart, for about five seconds before giving up.
            for (int i = 0; i < 100; i++)
            {
                // A missing file counts as empty, so the wait keeps going instead of throwing.
                string log = File.Exists(FileLogger.Instance.LogFile) ? ReadShared(FileLogger.Instance.LogFile) : string.Empty;
                if (log.Contains(text))
                    return log;
                Thread.Sleep(50);
            }
            throw new TimeoutException("The log never showed " + text);
        }

        public static void UseDevices(params StandInServer[] servers)
        {
            var locations = new List<string>();
            foreach (var server in servers)
                locations.Add(server.Location);
            // The list replaces any earlier one; called with no servers it leaves no location to
            // reach.
            Environment.SetEnvironmentVariable("UPNP_DEVICE_LOCATIONS", string.Join(";", locations));
        }

        private static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets the read succeed even if another handle has the file open
            // for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// The stand-in media server (stubs/MediaServer) running on 127.0.0.1 as its own process.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly Process process;

        public StandInServer(string udn, string contentXml)
        {
            this.Udn = udn;
            this.Port = FreePort();
            // Each server gets its own uniquely named content file in the test folder, so files
            // from different servers never overwrite each other.
            string contentFile = Path.Combine(TestEnvironment.Folder, "content-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(contentFile, contentXml);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MediaServer.exe");
            // Passes the executable, port, content file and UDN, with the paths and UDN quoted so
            // spaces survive.
            this.process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\" \"{3}\"", exe, this.Port, contentFile, udn))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Blocks until the child prints its first line; end of output or any line not starting
            // with "Media server" counts as a failed start.
            string line = this.process.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("Media server"))
                throw new InvalidOperationException("The stand-in media server did not start: " + line);
        }

        public string Udn { get; private set; }

        public int Port { get; private set; }

        public string Location
        {
            get { return string.Format("http://127.0.0.1:{0}/description.xml", this.Port); }
        }

        public void Dispose()
        {
            // Only a still-running process is killed, and waiting for its exit ensures it is gone
            // before the caller moves on.
            if (!this.process.HasExited)
            {
                this.process.Kill();
                this.process.WaitForExit();
            }
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the operating system pick an unused port, which is read back
            // and released for the server to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

/*
 * These tests exercise the service in three ways. In the first, it runs as a separate mono-service
 * process reached over HTTP, and its event log is read afterwards. In the second, its private
 * firewall step is called twice through reflection. In the third, a Worker runs on a thread in
 * this process and is stopped. Settings are always written through the shared properties before
 * the code under test reads them, using a free port and fresh folders from Sandbox.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using NetFwTypeLib;
using PhotoSyncDataSource;
using PhotoSyncService;
using PhotoSyncServiceSettings;
using Xunit;

namespace PhotoSync.Tests
{
    public class ServiceTests : Sandbox
    {
        /// <summary>
        /// Put blocks on Result, so each call returns only after the whole response.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        private static HttpStatusCode Put(int port, string path, byte[] body)
        {
            return client.PutAsync("http://127.0.0.1:" + port + path, new ByteArrayContent(body)).Result.StatusCode;
        }

        private static void SetActiveFolder(string path)
        {
            ReceiveFoldersDataSource folders = new ReceiveFoldersDataSource();
            folders.Add(new ReceiveFolder { active = true, title = "Phone", path = path, subfolder = "", uuid = "u1" });
            PhotoSyncProperties.Instance.setReceiveFolders(folders);
        }

        private static void WaitFor(int port)
        {
            // Polls every 100 ms, up to 200 times, until a TCP connect succeeds. It returns either
            // way, so a server that never starts shows up as a failing request.
            for (int i = 0; i < 200 && !Answers(port); i++)
            {
                Thread.Sleep(100);
            }
        }

        private static bool Answers(int port)
        {
            try
            {
                // Only a completed connection counts, and the socket is closed at once.
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void ServiceAnnouncesReceivesFilesAndStops()
        {
            int port = FreePort();
            string folder = NewFolder();
            string eventLog = NewFolder();
            PhotoSyncProperties.Instance.setInt32Value(PhotoSyncProperties.PROP_PORT, port);
            PhotoSyncProperties.Instance.setStringValue(PhotoSyncProperties.PROP_MACHINE_NAME, "test-host");
            SetActiveFolder(folder);
            // Flush writes the key to disk. The service process started next inherits
            // MONO_REGISTRY_PATH and reads these settings from there.
            Registry.LocalMachine.OpenSubKey(@"SOFTWARE\zalvomex GmbH\PhotoSync").Flush();

            // --no-daemon keeps the service in the foreground, so its Process can be waited on. -l
            // puts the lock file inside this run's log folder.
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(eventLog, "lock") + " " + typeof(ServiceMain).Assembly.Location);
            start.UseShellExecute = false;
            // A log folder only for this run, so only this service's entries are searched below.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLog;
            Process service = Process.Start(start);
            try
            {
                WaitFor(port);
                byte[] photo = new byte[300000];
                byte[] video = new byte[2000000];
                new Random(1).NextBytes(photo);
                new Random(2).NextBytes(video);
                Assert.Equal(HttpStatusCode.OK, Put(port, "/photo.jpg", photo));
                // The delegate unescapes %20, so the file is saved as "clip 1.mov".
                Assert.Equal(HttpStatusCode.OK, Put(port, "/clip%201.mov", video));
                // A path with no file name gets 400 and saves nothing, as the count of two files
                // shows.
                Assert.Equal(HttpStatusCode.BadRequest, Put(port, "/", photo));
                Assert.Equal(photo, File.ReadAllBytes(Path.Combine(folder, "photo.jpg")));
                Assert.Equal(video, File.ReadAllBytes(Path.Combine(folder, "clip 1.mov")));
                Assert.Equal(2, Directory.GetFiles(folder).Length);
            }
            finally
            {
                // After SIGTERM the service must exit within 20 seconds and its port must refuse
                // connections.
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(20000));
            }
            Assert.False(Answers(port));

            string log = "";
            // Every .log file below the folder is joined before searching, so it does not matter
            // which file holds an entry.
            foreach (string entry in Directory.GetFiles(eventLog, "*.log", SearchOption.AllDirectories))
            {
                log += File.ReadAllText(entry);
            }
            Assert.Contains("Initialize PhotoSync service.", log);
            Assert.Contains("call OnStart", log);
            Assert.Contains("check firewall permissions for PhotoSync service", log);
            Assert.Contains("Add firewall permissions for PhotoSync Service and port " + port, log);
            Assert.Contains("announce PhotoSync service.", log);
            Assert.Contains("PhotoSync Bonjour service was published *** Registered name = 'test-host'", log);
            Assert.Contains("call OnStop", log);
        }

        [Fact]
        public void FirewallCheckAddsTheRuleOnce()
        {
            // The service is only constructed, not started. A second call must add no second rule.
            ServiceMain service = new ServiceMain();
            MethodInfo update = typeof(ServiceMain).GetMethod("updateFirewallIfNecessary", BindingFlags.NonPublic | BindingFlags.Instance);
            update.Invoke(service, null);
            update.Invoke(service, null);

            // 35722 is the port read here, since Sandbox cleared the stored settings and this test
            // stored none.
            NetFwProfile profile = PermissionChecker.GetFirewallManager().LocalPolicy.CurrentProfile;
            Assert.Single(profile.AuthorizedApplications, application => application.Name == "PhotoSync Service");
            Assert.Single(profile.GloballyOpenPorts);
            Assert.Equal("PhotoSync Service", profile.GloballyOpenPorts.Item(35722, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP).Name);
        }

        [Fact]
        public void WorkerAnswersEachKindOfRequest()
        {
            int port = FreePort();
            string folder = NewFolder();
            // A directory named taken.jpg makes File.Create fail for that name, which gives 500
            // below.
            Directory.CreateDirectory(Path.Combine(folder, "taken.jpg"));
            PhotoSyncProperties.Instance.setInt32Value(PhotoSyncProperties.PROP_PORT, port);
            byte[] photo = { 1, 2, 3 };

            Worker worker = new Worker(folder);
            // DoWork runs until RequestStop, and the Join timeout checks that it ends.
            Thread thread = new Thread(worker.DoWork);
            thread.Start();
            WaitFor(port);
            Assert.Equal(HttpStatusCode.OK, Put(port, "/a%20photo.jpg", photo));
            Assert.Equal(photo, File.ReadAllBytes(Path.Combine(folder, "a photo.jpg")));
            // %2F unescapes to "/", and only the last segment is kept, so the file lands in the
            // folder itself.
            Assert.Equal(HttpStatusCode.OK, Put(port, "/..%2F..%2Fescaped.jpg", photo));
            Assert.True(File.Exists(Path.Combine(folder, "escaped.jpg")));
            Assert.Equal(HttpStatusCode.InternalServerError, Put(port, "/taken.jpg", photo));
            // GET is refused with 405 before the path is looked at.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, client.GetAsync("http://127.0.0.1:" + port + "/a.jpg").Result.StatusCode);
            worker.RequestStop();
            Assert.True(thread.Join(10000));

            // a stopped worker frees its port for the next one; without a save path nothing is saved
            worker = new Worker(null);
            thread = new Thread(worker.DoWork);
            thread.Start();
            WaitFor(port);
            // With a null folder, the request is answered 500, which matches the delegate's check
            // for a missing save path.
            Assert.Equal(HttpStatusCode.InternalServerError, Put(port, "/b.jpg", photo));
            worker.RequestStop();
            Assert.True(thread.Join(10000));
        }
    }
}

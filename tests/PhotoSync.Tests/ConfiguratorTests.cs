/*
 * These tests drive the configurator's window on the test thread. Field reads its private controls
 * by reflection, and Raise calls their protected On… handlers as if the user had typed or clicked.
 * Modal windows are answered either by a timer on this thread (AnswerDialogOf) or, for the window
 * that the check at start opens, through Invoke (CloseUpdateWindow). Each test relies on the
 * Sandbox constructor having cleared the stored settings. The constructor sets the process-wide
 * proxy and certificate callback, and Dispose resets the callback and stops the listener.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PhotoSyncDataSource;
using PhotoSyncService;
using Xunit;
using Configurator = PhotoSyncServiceConfigurator.PhotoSyncServiceConfigurator;

namespace PhotoSync.Tests
{
    /// <summary>
    /// Drives the configurator's window under Xvfb. Its update check is sent through a proxy on
    /// this machine that serves an appcast over TLS, never to the address fixed in the configurator;
    /// only the proxy's own certificate is trusted.
    /// </summary>
    public class ConfiguratorTests : Sandbox, IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own listener. Port is
        /// known once the field initializer has run, which is before the constructor sets the
        /// proxy.
        /// </summary>
        private readonly AppcastServer appcast = new AppcastServer();

        public ConfiguratorTests()
        {
            // Process-wide: every WebRequest that uses the default proxy, including the
            // configurator's update check, now connects to the loopback listener.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", appcast.Port);
            // Accepts a certificate only if its hash equals the test certificate's, whatever its
            // name or chain errors.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate.GetCertHashString() == AppcastServer.Certificate.GetCertHashString();
        }

        public void Dispose()
        {
            // Null restores the default validation for the tests that run after this one.
            ServicePointManager.ServerCertificateValidationCallback = null;
            appcast.Dispose();
        }

        private static T Field<T>(object owner, string name)
        {
            // The name must match a field declared on the concrete form type. Otherwise GetField
            // returns null and the call throws NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private static void Raise(Control control, string onEvent, EventArgs args)
        {
            // Invoking the protected handler raises the event with these args, so the test can
            // then read what handlers set on them, such as Handled or Cancel.
            control.GetType().GetMethod(onEvent, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { args });
        }

        /// <summary>
        /// The title, control texts and strings of a window.
        /// </summary>
        private static string Describe(Form form)
        {
            // Only top-level controls are visited, and each text or field value goes on its own
            // line.
            StringBuilder text = new StringBuilder(form.Text);
            foreach (Control control in form.Controls)
            {
                text.Append('\n').Append(control.Text);
            }
            foreach (FieldInfo field in form.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (field.FieldType == typeof(string))
                {
                    text.Append('\n').Append(field.GetValue(form));
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Runs action on this thread; a timer answers the first modal window that opens with OK
        /// and returns what it showed.
        /// </summary>
        private static string AnswerDialogOf(Action action)
        {
            string seen = null;
            // A Windows Forms timer ticks on this thread's message loop. The modal loop that runs
            // inside action keeps pumping that loop, so the tick fires while action is blocked in
            // ShowDialog.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 200;
            timer.Tick += delegate
            {
                for (int i = 0; i < Application.OpenForms.Count; i++)
                {
                    Form dialog = Application.OpenForms[i];
                    // The configurator itself is not modal, so only a dialog opened by action
                    // matches.
                    if (dialog.Modal)
                    {
                        timer.Stop();
                        seen = Describe(dialog);
                        // Setting DialogResult on a modal form closes it, which lets ShowDialog
                        // return and action finish.
                        dialog.DialogResult = DialogResult.OK;
                        return;
                    }
                }
            };
            timer.Start();
            action();
            // If no modal window opened, the method returns null.
            timer.Stop();
            timer.Dispose();
            return seen;
        }

        /// <summary>
        /// Waits for the update window that the check at start opens on its own thread, and closes it.
        /// </summary>
        private static string CloseUpdateWindow()
        {
            // Gives up with null after 100 rounds of 100 ms, about ten seconds.
            for (int wait = 0; wait < 100; wait++)
            {
                // Pumps this thread's messages so that the configurator can finish starting while
                // the window is awaited.
                Application.DoEvents();
                for (int i = 0; i < Application.OpenForms.Count; i++)
                {
                    Form window = Application.OpenForms[i];
                    if (window.Modal)
                    {
                        string seen = null;
                        // The window belongs to another thread, so it is read and closed through
                        // Invoke. Invoke blocks until that thread has run the delegate, so seen is
                        // set before the return.
                        window.Invoke((MethodInvoker)(() =>
                        {
                            seen = Describe(window);
                            window.DialogResult = DialogResult.OK;
                        }));
                        return seen;
                    }
                }
                Thread.Sleep(100);
            }
            return null;
        }

        private static Configurator Open()
        {
            // Show followed by one DoEvents lets the form's load handling run before the test
            // reads its controls.
            Configurator form = new Configurator();
            form.Show();
            Application.DoEvents();
            return form;
        }

        [Fact]
        public void WindowEditsAndSavesTheSettings()
        {
            // The settings are stored before Open, because the asserts below expect the form to
            // show them as soon as it is open.
            PhotoSyncProperties.Instance.setStringValue(PhotoSyncProperties.PROP_MACHINE_NAME, "studio");
            PhotoSyncProperties.Instance.setInt32Value(PhotoSyncProperties.PROP_PORT, 40000);
            ReceiveFoldersDataSource folders = new ReceiveFoldersDataSource();
            folders.Add(new ReceiveFolder { active = true, title = "Camera", path = "/srv/camera", subfolder = "", uuid = "u1" });
            folders.Add(new ReceiveFolder { active = false, title = "Videos", path = "/srv/videos", subfolder = "", uuid = "u2" });
            PhotoSyncProperties.Instance.setReceiveFolders(folders);

            Configurator form = Open();
            DataGridView grid = Field<DataGridView>(form, "receivefolders");
            Assert.NotNull(form.Icon);
            Assert.Equal("studio", Field<TextBox>(form, "machinename").Text);
            Assert.Equal("40000", Field<TextBox>(form, "port").Text);
            Assert.Equal(2, grid.RowCount);
            Assert.Equal("Default", grid.Columns[0].HeaderText);
            Assert.Equal("Subfolder", grid.Columns[3].HeaderText);
            Assert.False(grid.Rows[1].Selected);
            Assert.False(grid.Rows[1].Cells[1].InheritedStyle.ForeColor.IsEmpty);

            // Default marks the selected row active, a click in the first column the clicked one
            grid.CurrentCell = grid.Rows[1].Cells[1];
            Field<Button>(form, "buttonSelectFolder").PerformClick();
            // Row 1 was current, so it becomes the only active row and row 0 is cleared.
            Assert.Equal(new object[] { false, true }, new[] { grid.Rows[0].Cells[0].Value, grid.Rows[1].Cells[0].Value });
            // The DataGridViewCellEventArgs arguments are column 0 and row 0.
            Raise(grid, "OnCellClick", new DataGridViewCellEventArgs(0, 0));
            Assert.Equal(new object[] { true, false }, new[] { grid.Rows[0].Cells[0].Value, grid.Rows[1].Cells[0].Value });

            // an emptied title is refused
            grid.CurrentCell = grid.Rows[0].Cells[0];
            Field<Button>(form, "buttonEditTitle").PerformClick();
            // The editing control holds the typed text until EndEdit. EndEdit runs cell
            // validation, and a refusal makes it return false and leaves the message in the row's
            // ErrorText.
            grid.EditingControl.Text = "";
            Assert.False(grid.EndEdit());
            Assert.Equal("The title must not be empty.", grid.Rows[0].ErrorText);
            // Cancelling the edit and clearing the error leave the grid valid for the steps that
            // follow.
            grid.CancelEdit();
            grid.Rows[0].ErrorText = null;

            // Add takes the folder chosen in the dialog; Remove drops the selected row
            string chosen = AnswerDialogOf(() => Field<Button>(form, "buttonAddRow").PerformClick());
            Assert.Contains("Select the folder to save received photos and videos in", chosen);
            // The dialog answered with OK adds a third row. The final asserts show that its path
            // is the Personal folder.
            Assert.Equal(3, grid.RowCount);
            grid.CurrentCell = grid.Rows[1].Cells[1];
            // Removes Videos, so the added folder becomes saved[1].
            Field<Button>(form, "buttonDeleteRow").PerformClick();
            Assert.Equal(2, grid.RowCount);

            Field<TextBox>(form, "machinename").Text = "renamed";
            Field<CheckBox>(form, "chbUseRecordingDate").Checked = true;
            // Closing the form stores the settings, which the lines below read back from the
            // shared properties instance.
            form.Close();

            ReceiveFoldersDataSource saved = PhotoSyncProperties.Instance.receiveFolders();
            Assert.Equal(2, saved.Count);
            // Camera is active again because of the click on row 0 above.
            Assert.Equal("Camera", saved.getActiveFolder().title);
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), saved[1].path);
            Assert.Equal("renamed", PhotoSyncProperties.Instance.machineName());
            Assert.True(PhotoSyncProperties.Instance.getUseRecordingDate());
        }

        [Fact]
        public void PortAndServerNameAreValidated()
        {
            Configurator form = Open();
            TextBox port = Field<TextBox>(form, "port");
            TextBox machinename = Field<TextBox>(form, "machinename");
            ErrorProvider errors = Field<ErrorProvider>(form, "errorProvider");

            // A KeyPress on the port box swallows a non-digit by setting Handled.
            KeyPressEventArgs letter = new KeyPressEventArgs('a');
            Raise(port, "OnKeyPress", letter);
            Assert.True(letter.Handled);
            KeyPressEventArgs digit = new KeyPressEventArgs('5');
            Raise(port, "OnKeyPress", digit);
            Assert.False(digit.Handled);

            // Each pair is the input and the expected error. 80 is below 1024, 70000 is above
            // 65535, an empty box has its own message, and 2048 passes with an empty error.
            foreach (string[] check in new[] { new[] { "80", "The port must be a number from 1024 to 65535." }, new[] { "70000", "The port must be a number from 1024 to 65535." }, new[] { "", "Please enter a port." }, new[] { "2048", "" } })
            {
                port.Text = check[0];
                CancelEventArgs validating = new CancelEventArgs();
                Raise(port, "OnValidating", validating);
                Assert.Equal(check[1], errors.GetError(port));
                // Cancel is set exactly when an error is shown.
                Assert.Equal(check[1] != "", validating.Cancel);
            }

            machinename.Text = "";
            Raise(machinename, "OnValidating", new CancelEventArgs());
            Assert.Equal("Please enter a server name.", errors.GetError(machinename));
            machinename.Text = "studio";

            // an emptied port keeps the saved one and the other settings are still saved on close
            port.Text = "";
            Field<CheckBox>(form, "ignorePermissionSettings").Checked = true;
            form.Close();
            // This test stored no port and Sandbox cleared the keys, so 35722 is the value port()
            // gives when no port is stored.
            Assert.Equal(35722, PhotoSyncProperties.Instance.port());
            Assert.True(PhotoSyncProperties.Instance.getIgnorePermissionSettings());
        }

        [Fact]
        public void AboutShowsNameAndVersion()
        {
            Configurator form = Open();
            // The dialog text gathered by Describe must hold the assembly name and the version the
            // configurator assembly reports.
            string about = AnswerDialogOf(() => Field<ToolStripMenuItem>(form, "menuItemAbout").PerformClick());
            Assert.Contains("PhotoSyncServiceConfigurator", about);
            Assert.Contains(typeof(Configurator).Assembly.GetName().Version.ToString(), about);
            form.Close();
        }

        [Fact]
        public void UpdateCheckShowsANewerVersion()
        {
            // Set before Open, because the check at start reads the appcast while the form is
            // opening.
            appcast.Version = "99.1.0.0";
            Configurator form = Open();
            // The window that the check at start shows must be closed before the menu check can
            // open its own.
            Assert.Contains("99.1.0.0", CloseUpdateWindow());
            string shown = AnswerDialogOf(() => Field<ToolStripMenuItem>(form, "menuItemCheckForUpdate").PerformClick());
            Assert.Contains("99.1.0.0", shown);
            Assert.Contains("http://updates.example/PhotoSync-99.1.0.0.msi", shown);

            // With the appcast's newest version equal to the running one, no update is offered.
            appcast.Version = typeof(Configurator).Assembly.GetName().Version.ToString();
            shown = AnswerDialogOf(() => Field<ToolStripMenuItem>(form, "menuItemCheckForUpdate").PerformClick());
            Assert.Contains("Information", shown);
            Assert.Contains("Your version v" + appcast.Version + " is the newest version.", shown);
            // Request keeps the first line of the latest connection, so this shows the check asked
            // the proxy for a tunnel to port 443.
            Assert.Equal("CONNECT updates.example:443 HTTP/1.1", appcast.Request);
            form.Close();
        }

        [Fact]
        public void OtherUsersAreTurnedAway()
        {
            // a copy that the user nobody can read, with the display's key
            string copy = NewFolder();
            // Copies everything beside the configurator assembly, so the copy runs on its own
            // libraries.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(typeof(Configurator).Assembly.Location)))
            {
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            }
            // Without this key file, the other user could not connect to the display.
            File.Copy(Environment.GetEnvironmentVariable("XAUTHORITY"), Path.Combine(copy, "xauth"));
            // Opens Root and everything below it, including the copy and the tests' registry, to
            // every user.
            Process.Start("chmod", "-R a+rwx " + Root).WaitForExit();

            // runuser starts mono as nobody. MONO_REGISTRY_PATH points into the copy, so that run
            // keeps apart from the tests' registry.
            ProcessStartInfo start = new ProcessStartInfo("runuser", "-u nobody -- env DISPLAY=" + Environment.GetEnvironmentVariable("DISPLAY")
                + " XAUTHORITY=" + Path.Combine(copy, "xauth") + " MONO_REGISTRY_PATH=" + copy + " mono " + Path.Combine(copy, "PhotoSyncServiceConfigurator.exe"));
            start.UseShellExecute = false;
            Process configurator = Process.Start(start);
            // The configurator must exit on its own within 30 seconds, with code 0.
            Assert.True(configurator.WaitForExit(30000));
            Assert.Equal(0, configurator.ExitCode);
            Thread.Sleep(2000);
            // no other instance of it was started
            Process search = Process.Start("pgrep", "-u nobody -f " + copy);
            search.WaitForExit();
            Assert.Equal(1, search.ExitCode);
        }

        /// <summary>
        /// A proxy on a loopback port that opens each tunnel it is asked for with TLS and answers
        /// every request in it with an appcast whose newest item has Version.
        /// </summary>
        private sealed class AppcastServer : IDisposable
        {
            /// <summary>
            /// Made once for all instances: openssl writes a self-signed certificate and key into a
            /// new folder and packs them into a PKCS#12 file with an empty password. That file is
            /// loaded with its private key for AuthenticateAsServer.
            /// </summary>
            public static readonly X509Certificate2 Certificate = MakeCertificate();
            /// <summary>
            /// Port 0 lets the system pick a free port, which is read back after Start.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly int Port;
            /// <summary>
            /// Volatile, because the test thread sets it while the serve thread builds each answer
            /// from it.
            /// </summary>
            public volatile string Version = "0.1";
            public volatile string Request;

            private static X509Certificate2 MakeCertificate()
            {
                string folder = NewFolder();
                foreach (string command in new[] { "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=updates.example -keyout key.pem -out cert.pem",
                    "pkcs12 -export -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -inkey key.pem -in cert.pem -out cert.pfx" })
                {
                    ProcessStartInfo start = new ProcessStartInfo("openssl", command);
                    start.WorkingDirectory = folder;
                    start.UseShellExecute = false;
                    start.RedirectStandardError = true;
                    Process openssl = Process.Start(start);
                    // Reading stderr to the end before waiting keeps openssl from blocking on a
                    // full pipe.
                    openssl.StandardError.ReadToEnd();
                    openssl.WaitForExit();
                }
                return new X509Certificate2(Path.Combine(folder, "cert.pfx"), "");
            }

            public AppcastServer()
            {
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // A background thread does not keep the process alive. The thread ends when
                // Dispose stops the listener.
                Thread serve = new Thread(Serve);
                serve.IsBackground = true;
                serve.Start();
            }

            private void Serve()
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            NetworkStream tunnel = client.GetStream();
                            StreamReader proxyRequest = new StreamReader(tunnel);
                            // Only the first line is kept, and the remaining headers are read up
                            // to the blank line.
                            Request = proxyRequest.ReadLine();
                            while (!string.IsNullOrEmpty(proxyRequest.ReadLine()))
                            {
                            }
                            // A request that is not CONNECT gets no answer; disposing the client
                            // closes its connection.
                            if (!Request.StartsWith("CONNECT "))
                            {
                                continue;
                            }
                            // After the 200, the same socket carries the TLS handshake, in which
                            // the client is shown Certificate.
                            byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                            tunnel.Write(established, 0, established.Length);
                            SslStream stream = new SslStream(tunnel);
                            stream.AuthenticateAsServer(Certificate);
                            StreamReader request = new StreamReader(stream);
                            // The tunnelled request's headers are skipped and any body is ignored,
                            // so every request gets the same feed.
                            while (!string.IsNullOrEmpty(request.ReadLine()))
                            {
                            }
                            // An old item at 0.1 comes before one built from Version. The tests
                            // expect the version and link of the second item to be shown.
                            string body = "<rss version=\"2.0\" xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel>"
                                + "<item><title>old</title><enclosure url=\"http://updates.example/old.msi\" sparkle:version=\"0.1\"/></item>"
                                + "<item><title>new</title><enclosure url=\"http://updates.example/PhotoSync-" + Version + ".msi\" sparkle:version=\"" + Version + "\"/></item>"
                                + "</channel></rss>";
                            // HTTP/1.0 with Connection: close and an exact UTF-8 byte count. The
                            // client reads exactly the body, and the connection then ends when the
                            // client is disposed.
                            byte[] answer = Encoding.UTF8.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body);
                            stream.Write(answer, 0, answer.Length);
                        }
                    }
                }
                catch (Exception)
                {
                    // the listener was stopped
                }
            }

            public void Dispose()
            {
                // Stopping the listener makes the blocked AcceptTcpClient throw, which ends Serve
                // through its catch.
                listener.Stop();
            }
        }
    }
}

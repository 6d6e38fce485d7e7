// A small working replacement for the AppLimit.NetSparkle update library, which no registry serves.
using System;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace AppLimit.NetSparkle
{
    /// <summary>
    /// The installed version of the application.
    /// </summary>
    public class NetSparkleConfiguration
    {
        public string InstalledVersion { get; set; }
    }

    /// <summary>
    /// One item of the appcast: a version and where to download it.
    /// </summary>
    public class NetSparkleAppCastItem
    {
        public string Title { get; set; }
        public string Version { get; set; }
        public string DownloadLink { get; set; }
    }

    /// <summary>
    /// Checks an appcast (RSS 2.0 with sparkle:version on each enclosure) for a newer version.
    /// </summary>
    public class Sparkle
    {
        private const string SparkleNamespace = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private string appcastUrl;
        private Assembly application;

        public bool ShowDiagnosticWindow { get; set; }
        public Icon ApplicationWindowIcon { get; set; }
        public Image ApplicationIcon { get; set; }

        public Sparkle(string appcastUrl)
        {
            this.appcastUrl = appcastUrl;
            // this replacement is compiled into the application it updates, also when a test runner hosts it
            this.application = typeof(Sparkle).Assembly;
        }

        /// <summary>
        /// Gives the installed version of the application.
        /// </summary>
        public NetSparkleConfiguration GetApplicationConfig()
        {
            NetSparkleConfiguration config = new NetSparkleConfiguration();
            config.InstalledVersion = application.GetName().Version.ToString();
            return config;
        }

        /// <summary>
        /// Downloads the appcast; true when its highest version is above the installed one.
        /// </summary>
        public bool IsUpdateRequired(NetSparkleConfiguration config, out NetSparkleAppCastItem latest)
        {
            latest = null;
            XmlDocument appcast = new XmlDocument();
            using (WebClient client = new WebClient())
            {
                appcast.LoadXml(client.DownloadString(appcastUrl));
            }
            XmlNamespaceManager ns = new XmlNamespaceManager(appcast.NameTable);
            ns.AddNamespace("sparkle", SparkleNamespace);
            foreach (XmlNode item in appcast.SelectNodes("/rss/channel/item"))
            {
                XmlElement enclosure = (XmlElement)item.SelectSingleNode("enclosure", ns);
                if (enclosure == null || !enclosure.HasAttribute("version", SparkleNamespace))
                {
                    continue;
                }
                NetSparkleAppCastItem candidate = new NetSparkleAppCastItem();
                XmlNode title = item.SelectSingleNode("title");
                candidate.Title = title == null ? null : title.InnerText;
                candidate.Version = enclosure.GetAttribute("version", SparkleNamespace);
                candidate.DownloadLink = enclosure.GetAttribute("url");
                if (latest == null || new Version(candidate.Version) > new Version(latest.Version))
                {
                    latest = candidate;
                }
            }
            return latest != null && new Version(latest.Version) > new Version(config.InstalledVersion);
        }

        /// <summary>
        /// Shows a modal window telling the new version and its download address.
        /// </summary>
        public void ShowUpdateNeededUI(NetSparkleAppCastItem item)
        {
            using (Form form = new Form())
            {
                Label label = new Label();
                label.Name = "labelUpdate";
                label.Text = "Version " + item.Version + " is available." + Environment.NewLine + "Download it from: " + item.DownloadLink;
                label.Location = new Point(12, 12);
                label.Size = new Size(360, 60);
                Button buttonClose = new Button();
                buttonClose.Name = "buttonClose";
                buttonClose.Text = "Close";
                buttonClose.DialogResult = DialogResult.OK;
                buttonClose.Location = new Point(297, 80);
                form.Name = "UpdateAvailable";
                form.Text = "Update available";
                form.Icon = ApplicationWindowIcon;
                form.ClientSize = new Size(384, 115);
                form.FormBorderStyle = FormBorderStyle.FixedSingle;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.Controls.Add(label);
                form.Controls.Add(buttonClose);
                form.AcceptButton = buttonClose;
                form.CancelButton = buttonClose;
                form.ShowDialog();
            }
        }

        /// <summary>
        /// When doInitialCheck, checks once on a background thread and shows the window when an update is required.
        /// </summary>
        public void StartLoop(bool doInitialCheck, bool forceInitialCheck)
        {
            if (!doInitialCheck)
            {
                return;
            }
            Thread thread = new Thread(() =>
            {
                try
                {
                    NetSparkleAppCastItem latest;
                    if (IsUpdateRequired(GetApplicationConfig(), out latest))
                    {
                        ShowUpdateNeededUI(latest);
                    }
                }
                catch (Exception)
                {
                    // a failed download or a bad appcast is no reason to bother the user
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
    }
}

/*
 * Tests that settings kept by PhotoSyncProperties read back as expected: the defaults on a first
 * read, values written through the setters, and a backup made by the service installer that is
 * restored on the next first access. Every test goes through the shared
 * PhotoSyncProperties.Instance singleton. The last test therefore clears that singleton by
 * reflection, which forces a fresh load.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using PhotoSyncDataSource;
using PhotoSyncService;
using Xunit;

namespace PhotoSync.Tests
{
    public class SettingsTests : Sandbox
    {
        [Fact]
        public void FreshRegistryReadsTheDefaults()
        {
            ReceiveFoldersDataSource folders = PhotoSyncProperties.Instance.receiveFolders();
            Assert.Single(folders);
            Assert.Equal("Folder 1", folders[0].title);
            // Assert.Same checks object identity, so getActiveFolder must return the list's own
            // element, not an equal copy.
            Assert.Same(folders[0], folders.getActiveFolder());
            Assert.Equal(new[] { "", "%Y-%M-%D" }, PhotoSyncProperties.Instance.subfolders());
            // The default port and the machine name are read without having been written first.
            Assert.Equal(35722, PhotoSyncProperties.Instance.port());
            Assert.Equal(Environment.MachineName, PhotoSyncProperties.Instance.machineName());
            // A second read must give back the same uuid, so this fails if each read makes up a
            // new one for the default folder.
            Assert.Equal(folders[0].uuid, PhotoSyncProperties.Instance.receiveFolders()[0].uuid);
        }

        [Fact]
        public void SavedSettingsReadBackTheSame()
        {
            ReceiveFoldersDataSource folders = new ReceiveFoldersDataSource();
            folders.Add(new ReceiveFolder { active = false, title = "Camera", path = "/srv/camera", subfolder = "", uuid = "u1" });
            folders.Add(new ReceiveFolder { active = true, title = "Videos", path = "/srv/videos", subfolder = "%Y-%M-%D", uuid = "u2" });
            PhotoSyncProperties.Instance.setReceiveFolders(folders);
            SubfolderDataSource subfolders = new SubfolderDataSource();
            subfolders.Add("%Y");
            PhotoSyncProperties.Instance.setSubfolders(subfolders);
            PhotoSyncProperties.Instance.setBooleanValue(PhotoSyncProperties.PROP_IGNORE_PERMISSION_SETTINGS, true);
            PhotoSyncProperties.Instance.setBooleanValue(PhotoSyncProperties.PROP_USE_RECORDING_DATE_AS_MODIFICATION_DATE, true);

            // Reads back from the stored settings rather than from the local list, so a pass shows
            // the round trip kept every field.
            ReceiveFoldersDataSource read = PhotoSyncProperties.Instance.receiveFolders();
            Assert.Equal(2, read.Count);
            // Compares by index, so the saved order of the folders must survive the round trip as
            // well as their values.
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(folders[i].active, read[i].active);
                Assert.Equal(folders[i].title, read[i].title);
                Assert.Equal(folders[i].path, read[i].path);
                Assert.Equal(folders[i].subfolder, read[i].subfolder);
                Assert.Equal(folders[i].uuid, read[i].uuid);
            }
            Assert.Equal("Videos", read.getActiveFolder().title);
            Assert.Equal(new[] { "%Y" }, PhotoSyncProperties.Instance.subfolders());
            Assert.True(PhotoSyncProperties.Instance.getIgnorePermissionSettings());
            Assert.True(PhotoSyncProperties.Instance.getUseRecordingDate());

            // This changes only the in-memory list: with no folder flagged active, getActiveFolder
            // returns null.
            folders[1].active = false;
            Assert.Null(folders.getActiveFolder());
        }

        [Fact]
        public void InstallerBackupIsRestoredOnFirstAccess()
        {
            PhotoSyncProperties.Instance.setStringValue(PhotoSyncProperties.PROP_MACHINE_NAME, "before-install");
            // installutil runs the one installer of the service, which backs the settings up
            // named without its folder, since installutil takes a word starting with "/" for an option
            ProcessStartInfo start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe PhotoSyncService.exe");
            start.WorkingDirectory = Path.GetDirectoryName(typeof(ProjectInstaller).Assembly.Location);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            Process installutil = Process.Start(start);
            // The install must write nothing to standard error and exactly these four installer
            // hook lines, in this order.
            Assert.Equal("", installutil.StandardError.ReadToEnd());
            Assert.Equal("M: OnBeforeInstall\nM: OnAfterInstall\nM: OnCommitting\nM: OnCommitted\n", installutil.StandardOutput.ReadToEnd());
            installutil.WaitForExit();
            // Written after the backup is taken, so the later read can only show "before-install"
            // if the value came from the backup.
            PhotoSyncProperties.Instance.setStringValue(PhotoSyncProperties.PROP_MACHINE_NAME, "after-install");

            // Clearing the private static instance makes the next Instance access load again,
            // which restores the backup and then removes its registry key.
            typeof(PhotoSyncProperties).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Assert.Equal("before-install", PhotoSyncProperties.Instance.machineName());
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\zalvomex GmbH_backup"));
        }
    }
}

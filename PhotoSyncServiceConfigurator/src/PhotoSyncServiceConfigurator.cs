/*
 * Edits the PhotoSync service's stored settings in a Windows Forms window, and starts or stops
 * that service. On construction the form asks for elevation, sets up the update checker for
 * administrators, copies values from PhotoSyncProperties into the controls and binds the
 * receive-folder and subfolder lists to the grid. On close, and before each service start or stop,
 * saveSettings writes the controls back. From Load until Dispose, a PhotoSyncServiceDetector runs
 * on its own thread and reports the service state through serviceStatus, which toggles the start
 * and stop buttons. The grid handlers keep one folder marked active, and the delete button keeps
 * at least one row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ServiceProcess;
using System.IO;
using System.Threading;
using PhotoSyncService;
using PhotoSyncDataSource;
using AppLimit.NetSparkle;
using System.Reflection;

namespace PhotoSyncServiceConfigurator
{
    public class PhotoSyncServiceConfigurator : Form
    {
        private System.ComponentModel.IContainer components;
        private DataGridView receivefolders;
        private Label label2;
        private DataGridViewCheckBoxColumn activeDataGridViewCheckBoxColumn;
        private DataGridViewTextBoxColumn titleDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn pathDataGridViewTextBoxColumn;
        private Button buttonAddRow;
        private Button buttonDeleteRow;
        private Button buttonEditTitle;
        private Button buttonChangeFolder;
        private BindingSource receiveFoldersDataSourceBindingSource;
        /// <summary>
        /// Set to true by grid edits and row additions or removals, and reset to false after a
        /// load; no code here reads it.
        /// </summary>
        private bool dataSourceChanged = false;
        private Button buttonSelectFolder;
        private DataGridViewCheckBoxColumn dataGridViewCheckBoxColumn1;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
        private BindingSource subfolderDataSourceBindingSource;
        private DataGridViewComboBoxColumn subfolder;
        /// <summary>
        /// Controls the installed service registered under the name passed in InitializeComponent;
        /// the start and stop buttons act through it.
        /// </summary>
        public System.ServiceProcess.ServiceController photoSyncServiceController;
        private Button buttonStartService;
        private Button buttonStopService;
        /// <summary>
        /// The running detector and its thread; both stay null until the first startServicePoller,
        /// and return to null after stopServicePoller.
        /// </summary>
        private PhotoSyncServiceDetector servicePoll = null;
        private Thread servicePollingThread = null;
        /// <summary>
        /// Last status string passed to serviceStatus, held in lower case so it can be compared
        /// with the lowered ServiceControllerStatus names.
        /// </summary>
        private string _serviceStatus = null;
        private ErrorProvider errorProvider;
        private MenuStrip mainMenu;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem menuItemQuit;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem menuItemAbout;
        private ToolStripSeparator toolStripMenuItem2;
        private ToolStripMenuItem menuItemCheckForUpdate;
        private CheckBox ignorePermissionSettings;
        private GroupBox groupBox1;
        private TextBox port;
        private Label label3;
        private Label label1;
        private TextBox machinename;
        private CheckBox chbUseRecordingDate;
        /// <summary>
        /// Update checker; it stays null for non-administrators and when setup throws, and
        /// checkForUpdates does nothing while it is null.
        /// </summary>
        private Sparkle sparkle = null;

        /// <summary>
        /// Builds the controls, which are Windows Forms designer output. The grid has
        /// AutoGenerateColumns off, so its four columns bind by DataPropertyName (active, title,
        /// path, subfolder), in that order. The handlers elsewhere rely on that order through
        /// indexes 0 to 3. The binding sources start typed to the data source classes and get real
        /// lists in loadFormValuesFromDefaults. The grid forbids user row adds and deletes, so rows
        /// change only through the buttons, and the active column is read-only, so only code sets
        /// it.
        /// </summary>
        private void InitializeComponent()
        {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PhotoSyncServiceConfigurator));
			this.receivefolders = new System.Windows.Forms.DataGridView();
			this.dataGridViewCheckBoxColumn1 = new System.Windows.Forms.DataGridViewCheckBoxColumn();
			this.dataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.dataGridViewTextBoxColumn2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.subfolder = new System.Windows.Forms.DataGridViewComboBoxColumn();
			this.subfolderDataSourceBindingSource = new System.Windows.Forms.BindingSource(this.components);
			this.receiveFoldersDataSourceBindingSource = new System.Windows.Forms.BindingSource(this.components);
			this.label2 = new System.Windows.Forms.Label();
			this.buttonAddRow = new System.Windows.Forms.Button();
			this.buttonDeleteRow = new System.Windows.Forms.Button();
			this.buttonEditTitle = new System.Windows.Forms.Button();
			this.buttonChangeFolder = new System.Windows.Forms.Button();
			this.buttonSelectFolder = new System.Windows.Forms.Button();
			this.photoSyncServiceController = new System.ServiceProcess.ServiceController("PhotoSync Service");
			this.buttonStartService = new System.Windows.Forms.Button();
			this.buttonStopService = new System.Windows.Forms.Button();
			this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
			this.mainMenu = new System.Windows.Forms.MenuStrip();
			this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.menuItemCheckForUpdate = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
			this.menuItemAbout = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
			this.menuItemQuit = new System.Windows.Forms.ToolStripMenuItem();
			this.ignorePermissionSettings = new System.Windows.Forms.CheckBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.port = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.machinename = new System.Windows.Forms.TextBox();
			this.chbUseRecordingDate = new System.Windows.Forms.CheckBox();
			((System.ComponentModel.ISupportInitialize)(this.receivefolders)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.subfolderDataSourceBindingSource)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.receiveFoldersDataSourceBindingSource)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
			this.mainMenu.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// receivefolders
			// 
			this.receivefolders.AllowUserToAddRows = false;
			this.receivefolders.AllowUserToDeleteRows = false;
			this.receivefolders.AutoGenerateColumns = false;
			this.receivefolders.BackgroundColor = System.Drawing.SystemColors.ControlLightLight;
			this.receivefolders.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.receivefolders.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.dataGridViewCheckBoxColumn1,
            this.dataGridViewTextBoxColumn1,
            this.dataGridViewTextBoxColumn2,
            this.subfolder});
			this.receivefolders.DataSource = this.receiveFoldersDataSourceBindingSource;
			this.receivefolders.Location = new System.Drawing.Point(15, 151);
			this.receivefolders.Name = "receivefolders";
			this.receivefolders.Size = new System.Drawing.Size(597, 119);
			this.receivefolders.TabIndex = 6;
			// 
			// dataGridViewCheckBoxColumn1
			// 
			this.dataGridViewCheckBoxColumn1.DataPropertyName = "active";
			this.dataGridViewCheckBoxColumn1.FillWeight = 60F;
			this.dataGridViewCheckBoxColumn1.HeaderText = "active";
			this.dataGridViewCheckBoxColumn1.Name = "dataGridViewCheckBoxColumn1";
			this.dataGridViewCheckBoxColumn1.ReadOnly = true;
			this.dataGridViewCheckBoxColumn1.Width = 60;
			// 
			// dataGridViewTextBoxColumn1
			// 
			this.dataGridViewTextBoxColumn1.DataPropertyName = "title";
			this.dataGridViewTextBoxColumn1.HeaderText = "title";
			this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
			// 
			// dataGridViewTextBoxColumn2
			// 
			this.dataGridViewTextBoxColumn2.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.dataGridViewTextBoxColumn2.DataPropertyName = "path";
			this.dataGridViewTextBoxColumn2.HeaderText = "path";
			this.dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
			// 
			// subfolder
			// 
			this.subfolder.DataPropertyName = "subfolder";
			this.subfolder.DataSource = this.subfolderDataSourceBindingSource;
			this.subfolder.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.subfolder.HeaderText = "subfolder";
			this.subfolder.Name = "subfolder";
			// 
			// subfolderDataSourceBindingSource
			// 
			this.subfolderDataSourceBindingSource.DataSource = typeof(PhotoSyncDataSource.SubfolderDataSource);
			// 
			// receiveFoldersDataSourceBindingSource
			// 
			this.receiveFoldersDataSourceBindingSource.AllowNew = true;
			this.receiveFoldersDataSourceBindingSource.DataSource = typeof(PhotoSyncDataSource.ReceiveFoldersDataSource);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 135);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(193, 13);
			this.label2.TabIndex = 5;
			this.label2.Text = "Save received photos and videos here:";
			// 
			// buttonAddRow
			// 
			this.buttonAddRow.Location = new System.Drawing.Point(15, 276);
			this.buttonAddRow.Name = "buttonAddRow";
			this.buttonAddRow.Size = new System.Drawing.Size(75, 23);
			this.buttonAddRow.TabIndex = 7;
			this.buttonAddRow.Text = "Add";
			this.buttonAddRow.UseVisualStyleBackColor = true;
			this.buttonAddRow.Click += new System.EventHandler(this.buttonAddRow_Click);
			// 
			// buttonDeleteRow
			// 
			this.buttonDeleteRow.Location = new System.Drawing.Point(96, 276);
			this.buttonDeleteRow.Name = "buttonDeleteRow";
			this.buttonDeleteRow.Size = new System.Drawing.Size(75, 23);
			this.buttonDeleteRow.TabIndex = 8;
			this.buttonDeleteRow.Text = "Remove";
			this.buttonDeleteRow.UseVisualStyleBackColor = true;
			this.buttonDeleteRow.Click += new System.EventHandler(this.buttonDeleteRow_Click);
			// 
			// buttonEditTitle
			// 
			this.buttonEditTitle.Location = new System.Drawing.Point(178, 276);
			this.buttonEditTitle.Name = "buttonEditTitle";
			this.buttonEditTitle.Size = new System.Drawing.Size(75, 23);
			this.buttonEditTitle.TabIndex = 9;
			this.buttonEditTitle.Text = "Edit";
			this.buttonEditTitle.UseVisualStyleBackColor = true;
			this.buttonEditTitle.Click += new System.EventHandler(this.buttonEditTitle_Click);
			// 
			// buttonChangeFolder
			// 
			this.buttonChangeFolder.Location = new System.Drawing.Point(259, 276);
			this.buttonChangeFolder.Name = "buttonChangeFolder";
			this.buttonChangeFolder.Size = new System.Drawing.Size(110, 23);
			this.buttonChangeFolder.TabIndex = 10;
			this.buttonChangeFolder.Text = "Change folder...";
			this.buttonChangeFolder.UseVisualStyleBackColor = true;
			this.buttonChangeFolder.Click += new System.EventHandler(this.buttonChangeFolder_Click);
			// 
			// buttonSelectFolder
			// 
			this.buttonSelectFolder.Location = new System.Drawing.Point(375, 276);
			this.buttonSelectFolder.Name = "buttonSelectFolder";
			this.buttonSelectFolder.Size = new System.Drawing.Size(75, 23);
			this.buttonSelectFolder.TabIndex = 11;
			this.buttonSelectFolder.Text = "Default";
			this.buttonSelectFolder.UseVisualStyleBackColor = true;
			this.buttonSelectFolder.Click += new System.EventHandler(this.buttonSelectFolder_Click);
			// 
			// photoSyncServiceController
			// 
			// 
			// buttonStartService
			// 
			this.buttonStartService.Location = new System.Drawing.Point(387, 390);
			this.buttonStartService.Name = "buttonStartService";
			this.buttonStartService.Size = new System.Drawing.Size(110, 23);
			this.buttonStartService.TabIndex = 16;
			this.buttonStartService.Text = "Start Service";
			this.buttonStartService.UseVisualStyleBackColor = true;
			this.buttonStartService.Click += new System.EventHandler(this.buttonStartService_Click);
			// 
			// buttonStopService
			// 
			this.buttonStopService.Location = new System.Drawing.Point(503, 390);
			this.buttonStopService.Name = "buttonStopService";
			this.buttonStopService.Size = new System.Drawing.Size(109, 23);
			this.buttonStopService.TabIndex = 17;
			this.buttonStopService.Text = "Stop Service";
			this.buttonStopService.UseVisualStyleBackColor = true;
			this.buttonStopService.Click += new System.EventHandler(this.buttonStopService_Click);
			// 
			// errorProvider
			// 
			this.errorProvider.ContainerControl = this;
			// 
			// mainMenu
			// 
			this.mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem});
			this.mainMenu.Location = new System.Drawing.Point(0, 0);
			this.mainMenu.Name = "mainMenu";
			this.mainMenu.Size = new System.Drawing.Size(624, 24);
			this.mainMenu.TabIndex = 13;
			this.mainMenu.Text = "menuStrip1";
			// 
			// fileToolStripMenuItem
			// 
			this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuItemCheckForUpdate,
            this.toolStripMenuItem1,
            this.menuItemAbout,
            this.toolStripMenuItem2,
            this.menuItemQuit});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
			this.fileToolStripMenuItem.Text = "&File";
			// 
			// menuItemCheckForUpdate
			// 
			this.menuItemCheckForUpdate.Name = "menuItemCheckForUpdate";
			this.menuItemCheckForUpdate.Size = new System.Drawing.Size(174, 22);
			this.menuItemCheckForUpdate.Text = "Check for update...";
			this.menuItemCheckForUpdate.Click += new System.EventHandler(this.menuItemCheckForUpdate_Click);
			// 
			// toolStripMenuItem1
			// 
			this.toolStripMenuItem1.Name = "toolStripMenuItem1";
			this.toolStripMenuItem1.Size = new System.Drawing.Size(171, 6);
			// 
			// menuItemAbout
			// 
			this.menuItemAbout.Name = "menuItemAbout";
			this.menuItemAbout.Size = new System.Drawing.Size(174, 22);
			this.menuItemAbout.Text = "About...";
			this.menuItemAbout.Click += new System.EventHandler(this.menuItemAbout_Click);
			// 
			// toolStripMenuItem2
			// 
			this.toolStripMenuItem2.Name = "toolStripMenuItem2";
			this.toolStripMenuItem2.Size = new System.Drawing.Size(171, 6);
			// 
			// menuItemQuit
			// 
			this.menuItemQuit.Name = "menuItemQuit";
			this.menuItemQuit.Size = new System.Drawing.Size(174, 22);
			this.menuItemQuit.Text = "Quit";
			this.menuItemQuit.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			// 
			// ignorePermissionSettings
			// 
			this.ignorePermissionSettings.AutoSize = true;
			this.ignorePermissionSettings.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.ignorePermissionSettings.Location = new System.Drawing.Point(15, 319);
			this.ignorePermissionSettings.Name = "ignorePermissionSettings";
			this.ignorePermissionSettings.Size = new System.Drawing.Size(237, 17);
			this.ignorePermissionSettings.TabIndex = 14;
			this.ignorePermissionSettings.Text = "&Ignore permission settings on network shares";
			this.ignorePermissionSettings.UseVisualStyleBackColor = true;
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.port);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.machinename);
			this.groupBox1.Location = new System.Drawing.Point(16, 35);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(596, 87);
			this.groupBox1.TabIndex = 17;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Server properties";
			// 
			// port
			// 
			this.port.Location = new System.Drawing.Point(181, 52);
			this.port.Name = "port";
			this.port.Size = new System.Drawing.Size(75, 20);
			this.port.TabIndex = 4;
			this.port.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.port.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.port_KeyPress);
			this.port.Validating += new System.ComponentModel.CancelEventHandler(this.port_Validating);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(15, 55);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(62, 13);
			this.label3.TabIndex = 3;
			this.label3.Text = "Server port:";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(15, 25);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(70, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "Server name:";
			// 
			// machinename
			// 
			this.machinename.Location = new System.Drawing.Point(94, 22);
			this.machinename.Name = "machinename";
			this.machinename.Size = new System.Drawing.Size(162, 20);
			this.machinename.TabIndex = 2;
			this.machinename.Validating += new System.ComponentModel.CancelEventHandler(this.machinename_Validating);
			// 
			// chbUseRecordingDate
			// 
			this.chbUseRecordingDate.AutoSize = true;
			this.chbUseRecordingDate.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.chbUseRecordingDate.Location = new System.Drawing.Point(15, 342);
			this.chbUseRecordingDate.Name = "chbUseRecordingDate";
			this.chbUseRecordingDate.Size = new System.Drawing.Size(229, 17);
			this.chbUseRecordingDate.TabIndex = 15;
			this.chbUseRecordingDate.Text = "Use recording date as file modification date";
			this.chbUseRecordingDate.UseVisualStyleBackColor = true;
			// 
			// PhotoSyncServiceConfigurator
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(624, 424);
			this.Controls.Add(this.chbUseRecordingDate);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.ignorePermissionSettings);
			this.Controls.Add(this.buttonStopService);
			this.Controls.Add(this.buttonStartService);
			this.Controls.Add(this.buttonSelectFolder);
			this.Controls.Add(this.buttonChangeFolder);
			this.Controls.Add(this.buttonEditTitle);
			this.Controls.Add(this.buttonDeleteRow);
			this.Controls.Add(this.buttonAddRow);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.receivefolders);
			this.Controls.Add(this.mainMenu);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MainMenuStrip = this.mainMenu;
			this.MaximizeBox = false;
			this.Name = "PhotoSyncServiceConfigurator";
			this.Text = "PhotoSync Service Configurator";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PhotoSyncServiceConfigurator_FormClosing);
			this.Load += new System.EventHandler(this.PhotoSyncServiceConfigurator_Load);
			((System.ComponentModel.ISupportInitialize)(this.receivefolders)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.subfolderDataSourceBindingSource)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.receiveFoldersDataSourceBindingSource)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
			this.mainMenu.ResumeLayout(false);
			this.mainMenu.PerformLayout();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

        }

        public PhotoSyncServiceConfigurator()
        {
            // Elevation is requested before any control exists; a non-administrator copy later
            // exits in the Load handler, leaving the elevated copy to run.
            this.Elevate();
            InitializeComponent();
            // The update loop is only started when already running as administrator.
            if (Util.IsUserAnAdmin())
            {
                try
                {
                    sparkle = new Sparkle("https://updates.example/tl_files/photosync/publish/win/photosyncservice-updates.xml");
                    sparkle.ShowDiagnosticWindow = false;
                    sparkle.ApplicationWindowIcon = Properties.Resources.photosync;
                    sparkle.ApplicationIcon = Properties.Resources.photosync.ToBitmap();
                    // Starts the background update loop; any exception during setup is swallowed
                    // below and leaves sparkle null.
                    sparkle.StartLoop(true, true);
                }
                catch (Exception ex)
                {
                    // suppress any errors for sparkle upon startup
                    sparkle = null;
                }
            }
            // Values must be loaded before initReceiveGridView renames the column headers and
            // attaches the edit handlers, so loading does not count as a user change.
            loadFormValuesFromDefaults();
            initReceiveGridView();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null) components.Dispose();
                // Signals the polling thread to finish when the form is disposed.
                stopServicePoller();
            }
            base.Dispose(disposing);
        }

        protected void checkForUpdates() {
            try
            {
                if (sparkle != null)
                {
                    NetSparkleConfiguration config = sparkle.GetApplicationConfig();
                    NetSparkleAppCastItem latestVersion;
                    // Compares the running application with the newest entry the update feed
                    // reports, and returns that entry through latestVersion.
                    bool needUpd = this.sparkle.IsUpdateRequired(config, out latestVersion);
                    if (needUpd){
                        sparkle.ShowUpdateNeededUI(latestVersion);
                    }else{
                        Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                        // When no update is needed, the message shows the executing assembly
                        // version with a "v" prefix.
                        String version = "v" + thisExe.GetName().Version.ToString();
                        MessageBox.Show(String.Format(Strings.isActualVersion, version), Strings.Info);
                    }
                }
            }
            catch (Exception ee)
            {
                // Any failure while fetching or parsing the update information ends here with a
                // generic error box.
                MessageBox.Show(Strings.couldNotCheckVersion, Strings.Error);
            }
        }

        /// <summary>
        /// Returns the path of the active receive folder as PhotoSyncProperties reports it, or null
        /// when there is no folder list or no folder is active; buttonDeleteRow uses the null case
        /// to decide whether to mark a folder active.
        /// </summary>
        public String getSavePath()
        {
            ReceiveFoldersDataSource ds = PhotoSyncProperties.Instance.receiveFolders();
            if (ds != null && ds.getActiveFolder() != null)
            {
                return ds.getActiveFolder().path;
            }
            return null;
        }

        /// <summary>
        /// Copies every stored setting into the controls and binds both lists to the grid,
        /// replacing whatever the form showed.
        /// </summary>
        public void loadFormValuesFromDefaults()
        {
            machinename.Text = PhotoSyncProperties.Instance.machineName();
            port.Text = PhotoSyncProperties.Instance.port().ToString();
            ignorePermissionSettings.Checked = PhotoSyncProperties.Instance.getIgnorePermissionSettings();
            chbUseRecordingDate.Checked = PhotoSyncProperties.Instance.getUseRecordingDate();
            subfolderDataSourceBindingSource.DataSource = PhotoSyncProperties.Instance.subfolders();
            receiveFoldersDataSourceBindingSource.DataSource = PhotoSyncProperties.Instance.receiveFolders();
            // Removal is only offered while two or more folders exist, so the list can never be
            // emptied from this form; for example, with one folder the button is disabled.
            if (((ReceiveFoldersDataSource)receiveFoldersDataSourceBindingSource.DataSource).Count < 2)
            {
                buttonDeleteRow.Enabled = false;
            }
            else
            {
                buttonDeleteRow.Enabled = true;
            }
            dataSourceChanged = false;
        }

        /// <summary>
        /// Writes the controls back to PhotoSyncProperties, replacing the stored receive-folder
        /// list with the bound list as a whole.
        /// </summary>
        private void saveSettings() {
            PhotoSyncProperties.Instance.setStringValue(PhotoSyncProperties.PROP_MACHINE_NAME, machinename.Text);
            // an empty or non-numeric port keeps the saved one
            int portNumber;
            if (Int32.TryParse(port.Text, out portNumber))
            {
                PhotoSyncProperties.Instance.setInt32Value(PhotoSyncProperties.PROP_PORT, portNumber);
            }
            PhotoSyncProperties.Instance.setReceiveFolders((ReceiveFoldersDataSource)receiveFoldersDataSourceBindingSource.DataSource);
            PhotoSyncProperties.Instance.setBooleanValue(PhotoSyncProperties.PROP_IGNORE_PERMISSION_SETTINGS, ignorePermissionSettings.Checked);
            PhotoSyncProperties.Instance.setBooleanValue(PhotoSyncProperties.PROP_USE_RECORDING_DATE_AS_MODIFICATION_DATE, chbUseRecordingDate.Checked);
        }

        /// <summary>
        /// Makes selection whole-row and single. Selected cells keep white and black colours, so
        /// the highlight does not hide the active checkbox. Then it attaches the grid handlers and
        /// replaces the designer header texts with localized strings.
        /// </summary>
        public void initReceiveGridView()
        {
			receivefolders.CellBorderStyle = DataGridViewCellBorderStyle.None;
			receivefolders.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			receivefolders.MultiSelect = false;
			DataGridViewCellStyle colstyle = new DataGridViewCellStyle();
			colstyle.Font = receivefolders.Font;
			colstyle.ForeColor = receivefolders.ForeColor;
			colstyle.SelectionBackColor = Color.White;
			colstyle.SelectionForeColor = Color.Black;
			receivefolders.DefaultCellStyle = colstyle;
			receivefolders.CellValidating += new DataGridViewCellValidatingEventHandler(receivefolders_CellValidating);
			receivefolders.CellClick += receivefolders_CellClick;
            // A double click runs the same handler as a single click, so it also toggles the
            // active row or opens the folder dialog.
            receivefolders.CellDoubleClick += receivefolders_CellClick;
            receivefolders.CellValueChanged += new DataGridViewCellEventHandler(receivefolders_CellValueChanged);
            receivefolders.Columns[0].HeaderText = Strings.Default;
            receivefolders.Columns[1].HeaderText = Strings.Title;
            receivefolders.Columns[2].HeaderText = Strings.Path;
            receivefolders.Columns[3].HeaderText = Strings.Subfolder;
        }

        /// <summary>
        /// Row or column index -1 means a header cell; only changes to data cells mark the list as
        /// changed.
        /// </summary>
        public void receivefolders_CellValueChanged(Object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                dataSourceChanged = true;
            }
        }

        /// <summary>
        /// Moves the current cell to the title column (index 1) of the selected row and opens it
        /// for editing; receivefolders_CellValidating then rejects an empty title.
        /// </summary>
        private void buttonEditTitle_Click(object sender, EventArgs e)
        {
            int index = receivefolders.SelectedRows[0].Index;
            receivefolders.CurrentCell = receivefolders.Rows[index].Cells[1];
            receivefolders.BeginEdit(true);
        }

        /// <summary>
        /// Lets the user pick a new folder for the selected row and writes it into the path column
        /// (index 2); cancelling the dialog leaves the row untouched.
        /// </summary>
        private void buttonChangeFolder_Click(object sender, EventArgs e)
        {
            int index = receivefolders.SelectedRows[0].Index;
            FolderSelect.FolderSelectDialog fsd = new FolderSelect.FolderSelectDialog();
            fsd.Title = Strings.selectTargetFolder;
            fsd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (fsd.ShowDialog(IntPtr.Zero))
            {
                receivefolders.Rows[index].Cells[2].Value = fsd.FileName;
            }
        }
        /// <summary>
        /// Marks the selected row as the only active one by writing to column 0, following the same
        /// rule as clicking the active cell.
        /// </summary>
        private void buttonSelectFolder_Click(object sender, EventArgs e)
        {
            int index = receivefolders.SelectedRows[0].Index;
            for (int i = 0; i < receivefolders.RowCount; i++)
            {
                if (i != index)
                {
                    receivefolders.Rows[i].Cells[0].Value = false;
                }
                else
                {
                    receivefolders.Rows[i].Cells[0].Value = true;
                }
            }
        }

        /// <summary>
        /// Adds a folder chosen by the user and uses the folder's last path part as its title; for
        /// example, a chosen "D:\Photos\Holiday" gets the title "Holiday".
        /// </summary>
        private void buttonAddRow_Click(object sender, EventArgs e)
        {
            FolderSelect.FolderSelectDialog fsd = new FolderSelect.FolderSelectDialog();
            fsd.Title = Strings.selectTargetFolder;
            fsd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (fsd.ShowDialog(IntPtr.Zero))
            {
                ReceiveFolder rec = new ReceiveFolder();
                rec.path = fsd.FileName;
                rec.title = Path.GetFileName(fsd.FileName);
                ReceiveFoldersDataSource bindingList = (ReceiveFoldersDataSource)receiveFoldersDataSourceBindingSource.DataSource;
                bindingList.Add(rec);
                // The grid only shows the appended item after the binding source is told to
                // refresh.
                receiveFoldersDataSourceBindingSource.ResetBindings(false);
                if (((ReceiveFoldersDataSource)receiveFoldersDataSourceBindingSource.DataSource).Count < 2)
                {
                    buttonDeleteRow.Enabled = false;
                }
                else
                {
                    buttonDeleteRow.Enabled = true;
                }
                dataSourceChanged = true;
            }
        }

        /// <summary>
        /// Removes the selected folder. Removal is skipped unless exactly one row is selected.
        /// </summary>
        private void buttonDeleteRow_Click(object sender, EventArgs e)
        {
            if (receivefolders.SelectedRows.Count == 1)
            {
                int index = receivefolders.SelectedRows[0].Index;
                foreach (DataGridViewRow row in receivefolders.SelectedRows)
                {
                    // Clearing the current cell before removing its row keeps the grid from
                    // keeping a current cell on a row that no longer exists.
                    if (row == receivefolders.CurrentRow)
                    {
                        receivefolders.CurrentCell = null;
                    }
                }
                ((ReceiveFoldersDataSource)receiveFoldersDataSourceBindingSource.DataSource).RemoveAt(index);
                receiveFoldersDataSourceBindingSource.ResetBindings(false);
                dataSourceChanged = true;
            }
            // Recomputes whether removal stays possible; for example, going from two folders to
            // one disables the button.
            if (((ReceiveFoldersDataSource)receiveFoldersDataSourceBindingSource.DataSource).Count < 2)
            {
                buttonDeleteRow.Enabled = false;
            }
            else
            {
                buttonDeleteRow.Enabled = true;
            }
            // If the removed row was the active one, the first remaining folder becomes active;
            // because deletion needs two rows, at least one row remains.
            if (getSavePath() == null)
            {
                // make first active if none is
                ((ReceiveFoldersDataSource)receiveFoldersDataSourceBindingSource.DataSource)[0].active = true;
                receiveFoldersDataSourceBindingSource.ResetBindings(false);
            }
        }

        /// <summary>
        /// Blocks leaving a title cell (column 1) while it is empty, and shows the reason as the
        /// row's error text; a valid value clears that text again.
        /// </summary>
        public void receivefolders_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            if (e.RowIndex >= 0)
            {
                DataGridView grid = (DataGridView)sender;
                if (e.ColumnIndex == 1)
                { 
                    if (string.IsNullOrEmpty(e.FormattedValue.ToString()))
                    {
                        grid.Rows[e.RowIndex].ErrorText = Strings.titleMustNotBeEmpty;
                        e.Cancel = true;
                    }
                    else
                    {
                        grid.Rows[e.RowIndex].ErrorText = null;
                        e.Cancel = false;
                    }
                }
            }
        }

        /// <summary>
        /// A click on the active column (0) makes that row the only active one, e.g. with three
        /// rows, clicking row 2 sets rows 0 and 1 to false and row 2 to true. A click on the path
        /// column (2) opens the folder picker for that row.
        /// </summary>
        public void receivefolders_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0)
            {
                DataGridView grid = (DataGridView)sender;
                if (e.ColumnIndex == 0)
                {
                    for (int i = 0; i < grid.RowCount; i++)
                    {
                        if (i != e.RowIndex)
                        {
                            grid.Rows[i].Cells[0].Value = false;
                        }
                        else
                        {
                            grid.Rows[i].Cells[0].Value = true;
                        }
                    }
                }
                if (e.ColumnIndex == 2)
                {
                    FolderSelect.FolderSelectDialog fsd = new FolderSelect.FolderSelectDialog();
                    fsd.Title = Strings.selectTargetFolder;
                    fsd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    if (fsd.ShowDialog(IntPtr.Zero))
                    {
                        grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = fsd.FileName;
                    }
                }
            }
        }

        private void PhotoSyncServiceConfigurator_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Settings are saved on every close, including through the Quit menu, which also
            // raises this event.
            saveSettings();
        }

        /// <summary>
        /// Starts another copy of this executable with the runas verb, which asks Windows for
        /// administrator rights. If the user declines, Process.Start throws, the exception is
        /// ignored and this copy continues without elevation.
        /// </summary>
        private void Elevate()
        {
            // runas elevates on Windows only; elsewhere it would start this program again as the same user, over and over
            if (!Util.IsUserAnAdmin() && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo(Application.ExecutablePath);
                    startInfo.UseShellExecute = true;
                    startInfo.Verb = "runas";
                    startInfo.WindowStyle = ProcessWindowStyle.Normal;
                    System.Diagnostics.Process.Start(startInfo);
               }
                catch (Exception) { }
            }
        }

        private void PhotoSyncServiceConfigurator_Load(object sender, EventArgs e)
        {
            // A copy without administrator rights closes itself; when elevation was granted, the
            // elevated copy started by Elevate stays open.
            if (!Util.IsUserAnAdmin())
            {
                Application.Exit();
                return;
            }
            // Polling only begins once the window is loaded, because serviceStatus uses Invoke on
            // this form's handle.
            startServicePoller();
        }

        /// <summary>
        /// Replaces any existing poller with a fresh detector on a new thread, so at most one
        /// poller is active.
        /// </summary>
        private void startServicePoller()
        {
            stopServicePoller();
            try
            {
                servicePoll = new PhotoSyncServiceDetector(this);
                servicePollingThread = new Thread(new ThreadStart(servicePoll.DoWork));
                servicePollingThread.Start();

                // Waits until the new thread reports itself alive before returning.
                while (!servicePollingThread.IsAlive)
                    ;

            }
            catch (Exception ex) { /* suppress any error during service check */}
        }

        /// <summary>
        /// Asks the detector to stop and drops both references without waiting for the thread to
        /// end.
        /// </summary>
        private void stopServicePoller()
        {
            if (servicePoll != null)
            {
                servicePoll.RequestStop();
                servicePoll = null;
                servicePollingThread = null;
            }
        }

        /// <summary>
        /// Sets the service buttons from a status string. Every control change goes through Invoke,
        /// so this can be called from the polling thread. Stop is enabled only for "running" and
        /// Start only for "stopped". Any other status, such as a pending state, disables both.
        /// Non-administrators get both disabled, and exceptions, including a null status, are
        /// swallowed.
        /// </summary>
        public void serviceStatus(string status)
        {
            try
            {
                if (!Util.IsUserAnAdmin())
                {
                    this.Invoke((MethodInvoker)(() =>
                    {
                        buttonStartService.Enabled = false;
                        buttonStopService.Enabled = false;
                    }));
                    return;
                }
                _serviceStatus = status;
                if (_serviceStatus.Equals(ServiceControllerStatus.Running.ToString().ToLower()))
                {
                    this.Invoke((MethodInvoker)(() =>
                    {
                        buttonStopService.Enabled = true;
                    }));
                }
                else
                {
                    this.Invoke((MethodInvoker)(() =>
                    {
                        buttonStopService.Enabled = false;
                    }));
                }
                if (_serviceStatus.Equals(ServiceControllerStatus.Stopped.ToString().ToLower()))
                {
                    this.Invoke((MethodInvoker)(() =>
                    {
                        buttonStartService.Enabled = true;
                    }));
                }
                else
                {
                    this.Invoke((MethodInvoker)(() =>
                    {
                        buttonStartService.Enabled = false;
                    }));
                }
            }
            catch (Exception e)
            {
                /* suppress any errors*/
            }
        }

        private void buttonStartService_Click(object sender, EventArgs e)
        {
            // Settings are written before the service changes state, so the stored values match
            // what the form shows.
            saveSettings();
            photoSyncServiceController.Start();
        }

        private void buttonStopService_Click(object sender, EventArgs e)
        {
            saveSettings();
            photoSyncServiceController.Stop();
        }

        /// <summary>
        /// Thin wrappers over Windows API calls used by this form.
        /// </summary>
        static internal class Util
        {

            /// <summary>
            /// Reports whether the current process has administrator rights; the constructor, the
            /// Load handler and serviceStatus all check it.
            /// </summary>
            [DllImport("shell32.dll")]
            internal static extern bool IsUserAnAdmin();

            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            private static extern uint FormatMessage(uint dwFlags, IntPtr lpSource,
            uint dwMessageId, uint dwLanguageId,
            [MarshalAs(UnmanagedType.LPTStr)] ref String lpBuffer,
            int nSize, IntPtr[] Arguments);

            [DllImport("kernel32.dll")]
            internal static extern uint GetLastError();

            /// <summary>
            /// Combines the named flags so the system message table supplies the text for
            /// errorCode, with insert markers left as they are, and returns the text placed in
            /// lpBuffer.
            /// </summary>
            internal static String GetErrorMessage(uint errorCode)
            {
                uint FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
                uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
                uint FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
                uint flags = FORMAT_MESSAGE_FROM_SYSTEM |
                FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_IGNORE_INSERTS;
                IntPtr lpSource = new IntPtr();
                String lpBuffer = "";
                FormatMessage(flags, lpSource, errorCode, 0, ref lpBuffer, 512, null);
                return lpBuffer;
            }
        }

        private void port_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Swallows every key that is neither a digit nor a control key such as Backspace;
            // pasted text skips this check, which is why port_Validating also handles non-numeric
            // text.
            e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
        }

        private void port_Validating(object sender, CancelEventArgs e)
        {
            // Clearing the error first removes a previous warning once the value is corrected;
            // setting e.Cancel keeps focus in the box.
            errorProvider.SetError(port, "");
            try
            {
                // An empty box returns early with its own message, before Convert.ToInt32 would
                // throw on it.
                if (port.Text.Length == 0)
                {
                    errorProvider.SetError(port, Strings.portEmptyError);
                    e.Cancel = true;
                    return;
                }
                // Accepts 1024 to 65535: for example "80" fails the lower check and "70000" fails
                // the upper check, both giving the range error.
                if (Convert.ToInt32(port.Text) > 65535)
                {
                    errorProvider.SetError(port, Strings.portRangeError);
                    e.Cancel = true;
                }
                if (Convert.ToInt32(port.Text) < 1024)
                {
                    errorProvider.SetError(port, Strings.portRangeError);
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                // Digits too large for Int32, such as "99999999999", or pasted non-digits make
                // Convert.ToInt32 throw and end here with the range error.
                errorProvider.SetError(port, Strings.portRangeError);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Only rejects an empty server name; any other text, including spaces, is accepted.
        /// </summary>
        private void machinename_Validating(object sender, CancelEventArgs e)
        {
            errorProvider.SetError(machinename, "");
            try
            {
                if (machinename.Text.Length == 0)
                {
                    errorProvider.SetError(machinename, Strings.hostnameEmptyError);
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                e.Cancel = true;
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Closing through Application.Exit still raises FormClosing, so the settings are
            // saved.
            Application.Exit();
        }

        private void menuItemCheckForUpdate_Click(object sender, EventArgs e)
        {
            checkForUpdates();
        }

        private void menuItemAbout_Click(object sender, EventArgs e)
        {
            // Shows the about window modally; this form cannot be used until it is closed.
            AboutForm f = new AboutForm();
            f.ShowDialog();
        }
    }
}

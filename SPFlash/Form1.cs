using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using C1.Win.C1Ribbon;
using SPFlash.Properties;
using SPFlashPlugIn;
using Trace = System.Diagnostics.Trace;

namespace SPFlash
{
    /// <summary>
    /// Main GUI for SPFlash programming tool
    /// </summary>
    public partial class Form1 : C1RibbonForm, ISPFlashPluginHost
    {
        // Members to hold serial port, etc
        private SerialPort _serialPort;
        private string _selectedTargetName = String.Empty;
        private BackgroundWorker _workerThread;

        // Programmable targets
        private Dictionary<string, ISpFlashPlugin> _availableTargets;
        private List<string> _availableComPorts;

        // Messages to display on screen
        private BindingSource _messageBindingSource;

        // File watcher to detect changes to firmware file loaded in SPFlash
        private string _fileName = String.Empty;
        private FileSystemWatcher _firmwareFileWatcher;

        // Form for CRC display
        private bool _comPortComboBoxHasFocus;
        private CrcDisplayForm _crcDisplayForm;

        #region ISPFlashPluginHost Members

        public List<PluginEventMessage> Messages { get; set; }

        public event EventHandler<TargetChangedEventArgs> TargetChanged;

        protected virtual void OnTargetChanged(TargetChangedEventArgs e)
        {
            // Copied to a local so a handler removed between the test and the call cannot leave a
            // null delegate.
            var handler = TargetChanged;
            if (handler != null) handler(this, e);
        }

        /// <summary>
        /// Register the programmable target with current programming tool
        /// </summary>
        /// <param name="plugin">The target to register</param>
        /// <returns>
        /// true if the target was successfully registered, false otherwise
        /// </returns>
        public bool Register(ISpFlashPlugin plugin)
        {
            return true;
        }

        #endregion

        // Collection of current enabled state for ribbon items before disabling
        private readonly Dictionary<RibbonItem, Boolean> _ribbonItemStatesBeforeDisable =
            new Dictionary<RibbonItem, bool>();

        private bool _showAllTargets;

        #region Constructor & Static Methods

        /// <summary>
        /// Default constructor - initialise component, menus 
        /// </summary>
        public Form1()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                MessageBox.Show(String.Format(@"Error on initialising main window form - {0}",ex.Message));
                // The error is shown and then rethrown, so the form is not created.
                throw;
            }
            // Registered after InitializeComponent, so only loads after that point reach the
            // handler.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainAssemblyResolve;
        }

        /// <summary>
        /// Work around for assemblies failing to load if not in cwd. Thisw is loaded
        /// when an assembly fails to laod
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="args">The assembly name that is to be loaded</param>
        /// <returns>An assemlby to load, or null</returns>
        private static Assembly CurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Trace.WriteLine(String.Format("SPFlash : CurrentDomainAssemblyResolve {0}", args.Name));
            // Assemblies loaded with Assembly.LoadFile are not found by normal binding. A name
            // already loaded in the domain is returned before the Targets folder is searched.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
                if (assemblies[i].FullName == args.Name)
                    return assemblies[i];
            var folders = new string[] { System.Windows.Forms.Application.StartupPath + @"\Targets" };

            foreach (string folder in folders)
            {
                if (String.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                Trace.WriteLine(String.Format("SPFlash : Checking folder {0} for assembly", folder));
                // Files that are not managed assemblies make GetAssemblyName throw. The empty
                // catch skips them and carries on. Returning null at the end lets the load fail as
                // it would have done.
                string[] fileList = Directory.GetFiles(folder);
                foreach (var file in fileList)
                {
                    Trace.WriteLine(String.Format("SPFlash : Checking file name {0}", file));
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        var assemblyName = AssemblyName.GetAssemblyName(fileInfo.FullName);
                        if (assemblyName.FullName == args.Name)
                        {
                            Trace.WriteLine(String.Format("SPFlash : FindAssembliesInDirectory assembly found"));
                            return Assembly.LoadFile(fileInfo.FullName);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return null;

        }
        #endregion

        #region Event Handlers

        private void OneShotProgramButton_Click(object sender, EventArgs e)
        {
            StartOneShotProgramming();
        }

        private void Programming_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                AddMessage(PluginEventMessage.EventTypes.Error, e.Error.Message);
            }
            // Runs for success, failure and cancellation alike. A worker exception is shown first.
            ProgrammingFinished();
        }

        private void ProgrammingFinished()
        {
            // Set buttons to default state
            OneShotProgramButton.Text = Resources.StartProgramming;
            OneShotProgramButton.LargeImage = Resources.PlayImage;
            cyclicProgramRibbonButton.Text = Resources.StartCyclicProgramming;
            cyclicProgramRibbonButton.LargeImage = Resources.Play_Loop_32;
            OneShotProgramButton.Visible = true;
            cyclicProgramRibbonButton.Visible = _showAllTargets;
            statusProgressBar.Visible = false;
            notifyIconMenuCancel.Visible = false;
            StartCyclicProgrammingToolStripMenuItem.Visible = true;
            StartProgrammingToolStripMenuItem.Visible = true;
            _selectedTargetRibbonLabel.Visible = true;

            EnableToolBars();
            // A null worker marks the idle state that PortScanTimerTick, closing and the start
            // methods test.
            _workerThread = null;
        }

        private void Programming_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // A negative percentage hides the bar and resets it. Values above 100 are clamped to
            // 100.
            if (e.ProgressPercentage >= 0)
            {
                // Leaves 25 pixels beside the right pane. If the status bar is too narrow, the
                // width falls back to 10 pixels.
                var newWidth = statusBar.Width - statusBar.RightPaneWidth - 25; //25
                statusProgressBar.Width = newWidth <= 0 ? 10 : newWidth;
                statusProgressBar.Visible = true;
                statusProgressBar.Value = e.ProgressPercentage < 100 ? e.ProgressPercentage : 100;
            }
            else
            {
                statusProgressBar.Visible = false;
                statusProgressBar.Value = 0;
            }
            UpdateNotifyIconProgress(statusProgressBar.Value);

            if (e.UserState is PluginEventMessage)
            {
                var msg = e.UserState as PluginEventMessage;
                if (Messages != null)
                {
                    // A Start message clears the list and is replaced by a summary of file,
                    // target, port and baud. The return keeps the plugin's own Start text from
                    // being added too.
                    if (msg.EventType == PluginEventMessage.EventTypes.Start)
                    {
                        ClearMessages();
                        AddMessage(PluginEventMessage.EventTypes.Play,
                                   "Starting process to program " + Path.GetFileName(_fileName) + " to " +
                                   _selectedTargetName + " on " + _serialPort.PortName + " at " +
                                   BaudRateComboBox.SelectedItem.Text + " baud");
                        return;
                    }

                    if (!String.IsNullOrEmpty(msg.Description))
                        AddMessage(msg);
                }
            }
            else if (e.UserState is String)
            {
                AddMessage(PluginEventMessage.EventTypes.Note, e.UserState.ToString());
            }
        }

        private void UpdateNotifyIconProgress(int percent)
        {
            // Returns when there are no messages, because the balloon text comes from the last
            // message.
            if (Messages == null || Messages.Count <= 0) return;
            notifyIcon.ShowBalloonTip(1000, notifyIcon.BalloonTipTitle,
                                      percent > 0
                                          ? String.Format("{0} ({1}%)", Messages[Messages.Count - 1].Description, percent)
                                          : Messages[Messages.Count - 1].Description,
                                      notifyIcon.BalloonTipIcon);
        }

        /// <summary>
        /// Locates all available plugin DLLs in the Targets folder, creates each plugin
        /// found in them and registers every programmable target the plugin provides.
        /// </summary>
        private void LoadAvailableTargets()
        {
            var binDir = Application.StartupPath + @"\Targets";
            var files = Directory.GetFiles(binDir, "*.dll");
            _availableTargets = new Dictionary<string, ISpFlashPlugin>();
            for (int i = 0; i < files.Length; i++)
            {
                string assemblyFile = files[i];
                // A DLL that fails to load, or a plugin that fails to construct, is skipped so the
                // other plugins still load.
                try
                {
                    Assembly assembly = Assembly.LoadFile(assemblyFile);
                    Type[] types = assembly.GetTypes();

                    foreach (Type type in types)
                    {
                        if (typeof (ISpFlashPlugin).IsAssignableFrom(type) && !type.IsAbstract)
                        {
                            var target = (ISpFlashPlugin) Activator.CreateInstance(type);

                            foreach (ProgrammableTarget progTargets in target.ProgrammableTargets)
                            {
                                // Target names are unique keys. If two plugins list the same name,
                                // the first DLL found keeps it, and later ones are ignored for
                                // that name.
                                if (!_availableTargets.ContainsKey(progTargets.Name))
                                    _availableTargets.Add(progTargets.Name, target);
                            }
                            // Host, AssemblyPath and the security handler are set only after
                            // ProgrammableTargets has been read.
                            target.Host = this;
                            target.AssemblyPath = assemblyFile;
                            target.SecurityCodeRequired += PluginSecurityCodeRequired;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // Form1Load catches this and disables the programming tab and the application menu.
            if (_availableTargets.Count == 0)
            {
                // If we don't have any targets to program, then quit
                throw new InvalidOperationException("No target definition files we're found on this machine");
            }
        }

        /// <summary>
        /// Display a form to capture the security code which has been requested by the target plugin
        /// </summary>
        /// <param name="sender">Source of the event</param>
        /// <param name="e">The security code request event arguments.</param>
        private void PluginSecurityCodeRequired(object sender, SecurityCodeEventArgs e)
        {
            var getIdCodeForm = new GetIdCodeForm(e.MaximumLength);
            if (getIdCodeForm.ShowDialog() == DialogResult.OK)
            {
                // e.SecurityCode must be at least as long as CodeBytes, since the copy starts at
                // index 0.
                getIdCodeForm.CodeBytes.CopyTo(e.SecurityCode,0);
                e.Cancel = false;
            }
            else
            {
                e.Cancel = true;
            }

        }

        /// <summary>
        /// Populate the form on load with available ports, and configurations
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Not used</param>
        private void Form1Load(object sender, EventArgs e)
        {
            TargetChanged += Form1_TargetChanged;

            try
            {
                LoadAvailableTargets();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Resources.AnErrorOccurredLoadingTargetDefFiles + ex.Message,
                                Resources.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                programRibbonTab.Enabled = false;
                foreach (RibbonItem ribbonItem in applicationMenu.LeftPaneItems)
                {
                    ribbonItem.Enabled = false;
                }
                return;
            }

            // See if targets are visible
            var args = Environment.GetCommandLineArgs();
            // Only the first command-line argument is looked at, and only for "showalltargets"
            // anywhere in it, ignoring case.
            _showAllTargets = (args.Length > 1) && (args[1].ToLowerInvariant().IndexOf("showalltargets") > -1);
            eraseRibbonGroup.Visible = _showAllTargets;
            programRangeRibbonGroup.Visible = _showAllTargets;
            cyclicProgramRibbonButton.Visible = _showAllTargets;

            var categories = new List<String>();
            targetTypeFilterComboBox.Items.Add(Resources.AllTargetProductsFilter);
            foreach (var target in _availableTargets)
            {
                var targetInfo = GetTargetInfoFromPlugin(target.Key);
                if (targetInfo.InternalUseOnly && !_showAllTargets) continue;
                var category = targetInfo.Category;
                if (!categories.Contains(category))
                {
                    targetTypeFilterComboBox.Items.Add(category);
                    categories.Add(category);
                }
            }

            targetTypeFilterComboBox.SelectedIndex = 0;

            ProgrammableTarget programmableTarget;
            // GetTargetInfoFromPlugin throws for a saved name that no plugin registered, and
            // ChangeTarget throws for a null name. Both land in the general catch, which is the
            // normal fallback for a missing or hidden target.
            try
            {
                // Display a list of available targets on the UI
                ShowAvailableTargets(null, _showAllTargets);

                // Select the default target
                programmableTarget = GetTargetInfoFromPlugin(Settings.Default.Target);
                if ((programmableTarget == null) || (programmableTarget.InternalUseOnly && !_showAllTargets))
                {
                    // The target choice from the last use of this app is no longer supported.
                    Settings.Default.Target = null;
                }
                // A target set to null above makes ChangeTarget throw. The general catch below
                // then picks the first target that may be shown. Because the setting is now null,
                // no "no longer available" message appears.
                ChangeTarget(Settings.Default.Target);
            }
            catch (ConfigurationException exc)
            {
                if (exc.InnerException != null)
                {
                    var settingsFile = ParseOutSettingsFileNameFromErrorMessage(exc.InnerException.Message);
                    if (File.Exists(settingsFile))
                    {
                        MessageBox.Show(
                            "There was an error reading your previous settings, SPFlash needs to restart", "Settings error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        File.Delete(settingsFile);
                    }
                }
                // The restart happens whether or not the settings file could be found and deleted.
                Application.Restart();
                return;
            }
            catch
            {
                if (!String.IsNullOrEmpty(Settings.Default.Target))
                {
                    MessageBox.Show(
                        String.Format(
                            Resources.ThePreviouslyUsedTargetIsNoLongerAvailable,
                            Settings.Default.Target));
                }
                if (_availableTargets.Count > 0)
                {
                    // go through and select the first target which is available
                    foreach (var target in _availableTargets)
                    {
                        var progTarget = GetTargetInfoFromPlugin(target.Key);
                        if (progTarget == null) continue;
                        if (progTarget.InternalUseOnly && !_showAllTargets) continue;
                        ChangeTarget(target.Key);
                        break;

                    }
                }
            }

            // Set the baud rate to the default specified in the settings file
            SelectBaudRate(Settings.Default.BaudRate);

            // Update drop downs with recently used files and paths
            UpdateRecentlyUsedFileMenus();

            // Bind messages together with the grid
            _messageBindingSource = new BindingSource();
            // Messages must exist before the binding source points at it. DataMember names this
            // property, so the list is reached through the form.
            Messages = new List<PluginEventMessage>();
            _messageBindingSource.DataSource = this;
            _messageBindingSource.DataMember = "Messages";

            // Add binding source for main display
            messagesDataGridView.AutoGenerateColumns = false;
            messagesDataGridView.DataSource = _messageBindingSource;
            _messageBindingSource.Sort = string.Empty;

            // Set up verbose messaging button
            useVerboseMessagingToggleButton.Pressed = Settings.Default.UseVerboseMessaging;

            // Set up flag to perform full erase when programming.
            performFullEraseToggleButton.Pressed = Settings.Default.PerformFullErase;

            // Setup programming range edit boxes
            programStartAddressRibbonEditBox.Text = Settings.Default.ProgramStartAddress;
            programEndAddressRibbonEditBox.Text = Settings.Default.ProgramEndAddress;
            programRangeOnlyRibbonToggleButton.Pressed = Settings.Default.ProgramRangeDefined;

            notifyIconMenuCancel.Visible = false;
            notifyIcon.Visible = false;
            StartCyclicProgrammingToolStripMenuItem.Visible = true;
            StartProgrammingToolStripMenuItem.Visible = true;

            _crcRibbonButton.Visible = false;

            // Close splash screen if it's open
            SplashScreen.CloseForm();

            // Make SPFlash the current application
            Activate();

            // List the serial ports, without any ports nothing can be programmed
            ShowAvailableComPorts();
            // Without any port the programming and options tabs stay disabled, and the port scan
            // timer is never started.
            if (_availableComPorts.Count == 0)
            {
                MessageBox.Show(Resources.NoCommsPortsAvailable);
                programRibbonTab.Enabled = false;
                optionsRibbonTab.Enabled = false;
                return;
            }

            // Select the port recorded in the settings and start watching for new ports
            SelectComPort(Settings.Default.ComPort);
            portScanTimer.Start();
        }

        /// <summary>
        /// Parse out the settings file name from the error message
        /// </summary>
        /// <param name="exMessage">The error message</param>
        /// <returns>The settings file name in the message or null if not there</returns>
        private string ParseOutSettingsFileNameFromErrorMessage(string exMessage)
        {
            var userConfigIndex = exMessage.ToUpperInvariant().IndexOf("USER.CONFIG", StringComparison.CurrentCulture);
            if (userConfigIndex == -1) return null;
            var lastColon = exMessage.LastIndexOf(':', userConfigIndex);
            var file = exMessage.Substring(lastColon - 1, userConfigIndex - lastColon + "User.Config".Length + 1);
            return file;
        }

        /// <summary>
        /// When the main form is shown, load previously used file, and setup ribbon bar items
        /// that require the full form to be initialised first
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Not used</param>
        private void Form1_Shown(object sender, EventArgs e)
        {
            // Messages is null when Form1Load returned early, and then no file is reopened.
            if (Messages != null && Settings.Default.RecentlyUsedFiles != null &&
                Settings.Default.RecentlyUsedFiles.Count > 0 && File.Exists(Settings.Default.RecentlyUsedFiles[0]))
            {
                _selectedTargetRibbonLabel.Text = "Opening last used file...";
                OpenFirmwareFile(Settings.Default.RecentlyUsedFiles[0]);
                _selectedTargetRibbonLabel.Text = String.Format("Target : {0}", _selectedTargetName);
            }
            ShowFirmwareFileCrc(_fileName);
            // Clearing first makes the second call set the index afresh, because it returns early
            // when the gallery already shows that name.
            SelectTargetInGallery(null);
            SelectTargetInGallery(_selectedTargetName);
        }

        /// <summary>
        /// Find any COM ports on the current system
        /// </summary>
        private void ShowAvailableComPorts()
        {
            // Remembers the selected port so it can be selected again after the list is rebuilt.
            var currentPort = string.Empty;
            if (comPortComboBox.SelectedIndex != -1)
                currentPort = comPortComboBox.SelectedItem.Text;

            _availableComPorts = new List<String>();

            // Lists only COM names with one or two digits and /dev/ttyS, ttyUSB and ttyACM
            // devices. A name like "COM100" is left out.
            var comRegex = new Regex(@"\ACOM[\d]{1,2}\z|\A/dev/tty(S|USB|ACM)\d+\z");
            var names = SerialPort.GetPortNames();
            foreach (string n in names)
            {
                if (comRegex.IsMatch(n))
                {
                    _availableComPorts.Add(n);
                }
            }
            _availableComPorts.Sort(delegate(string s1, string s2)
            {
                try
                {
                    // Substring(3) strips "COM", so "COM10" sorts after "COM9" by number, not by
                    // text. Names that do not parse, such as /dev/tty ones, compare as equal.
                    var portNumber1 = Int32.Parse(s1.Substring(3));
                    var portNumber2 = Int32.Parse(s2.Substring(3));
                    if (portNumber1 > portNumber2)
                        return 1;
                    if (portNumber1 < portNumber2)
                        return -1;
                }
                catch (Exception)
                {
                    return 0;
                }
                return 0;
            });

            // Populate the port drown down list
            // with new listt of ports
            comPortComboBox.Items.BeginUpdate();
            comPortComboBox.Items.ClearAndDisposeItems();
            _availableComPorts.ForEach(delegate(string s)
                                           {
                                               comPortComboBox.Items.Add(s);
                                           });
            comPortComboBox.Items.EndUpdate();
            // Reselect the previously selected port

            if (_availableComPorts.Count > 0)
                SelectComPort(currentPort);
        }

        /// <summary>
        /// Scan the serial port combo box for the specified port
        /// </summary>
        /// <param name="portName">The port to look for</param>
        private void SelectComPort(string portName)
        {
            // A null or empty name returns before the empty-list check, so it never throws. A name
            // not in the list selects the first port.
            if (String.IsNullOrEmpty(portName))
                return;
            // If there are no ports available, then throw an exception
            if (_availableComPorts.Count == 0)
            {
                throw new InvalidOperationException(Resources.NoCommsPortsAvailable);
            }
            if (!String.IsNullOrEmpty(portName) && _availableComPorts.Contains(portName))
            {
                comPortComboBox.SelectedIndex = comPortComboBox.Items.IndexOf(portName);
            }
            else
            {
                comPortComboBox.SelectedIndex = 0;
            }


        }

        /// <summary>
        /// Handle updating bits & pieces when the program changes target
        /// </summary>
        private void Form1_TargetChanged(object sender, TargetChangedEventArgs e)
        {
            ShowAvailableBaudRates(_selectedTargetName);
            BaudRateComboBox.Enabled = BaudRateComboBox.Items.Count > 0;
            // Full erase cannot be chosen for targets that are fully erased by programming.
            performFullEraseToggleButton.Enabled = (GetTargetInfoFromPlugin(_selectedTargetName).EraseMethod !=
                                                    ProgrammableTarget.EraseMethods.FullyErasedOnProgramming);
        }

        /// <summary>
        /// Update the previously used files drop down box and application menu
        /// with recently used firmware files
        /// </summary>
        private void UpdateRecentlyUsedFileMenus()
        {
            if (Settings.Default.RecentlyUsedFiles != null)
            {
                OpenFileSplitButton.Items.BeginUpdate();
                OpenFileSplitButton.Items.ClearAndDisposeItems();
                applicationMenu.RightPaneItems.BeginUpdate();
                applicationMenu.RightPaneItems.ClearAndDisposeItems();

                var titleItem =
                    new RibbonListItem(new RibbonLabel("Recent Firmware")) {AllowSelection = false};
                applicationMenu.RightPaneItems.Add(titleItem);
                applicationMenu.RightPaneItems.Add(new RibbonListItem(new RibbonSeparator()));
                foreach (var fileName in Settings.Default.RecentlyUsedFiles)
                {
                    var button = new RibbonButton(fileName,
                                                  Resources.document_16,
                                                  Resources.document_24);
                    button.Click += SelectRecentlyUsedFileButtonClick;
                    OpenFileSplitButton.Items.Add(button);

                    RibbonListItem item = new RibbonListItem();
                    RibbonButton appMenuButton = new RibbonButton(fileName,
                                                                  Resources.document_16,
                                                                  Resources.document_24);
                    item.Click += SelectRecentlyUsedFileAppMenuButtonClick;
                    item.Items.Add(appMenuButton);
                    applicationMenu.RightPaneItems.Add(item);
                }

                OpenFileSplitButton.Items.EndUpdate();
                applicationMenu.RightPaneItems.EndUpdate();
            }
            else
            {
                OpenFileSplitButton.Items.Clear();
            }

        }

        /// <summary>
        /// Use the recently used file as the current firmware file
        /// to program
        /// </summary>
        /// <param name="sender">Should be RibbonButton with text
        /// being the path to the firmware file</param>
        /// <param name="e">Not used</param>
        private void SelectRecentlyUsedFileButtonClick(object sender, EventArgs e)
        {
            OpenFirmwareFile((sender as RibbonButton).Text);
        }

        /// <summary>
        /// Handle selecting a recently used file in the application menu
        /// </summary>
        /// <param name="sender">The Ribbon List Item</param>
        /// <param name="e">Not used</param>
        private void SelectRecentlyUsedFileAppMenuButtonClick(object sender, EventArgs e)
        {
            var listItem = sender as RibbonListItem;
            if (listItem != null)
            {
                var button = listItem.Items[0] as RibbonButton;
                if (button != null)
                {
                    OpenFirmwareFile(button.Text);
                }
            }
        }

        /// <summary>
        /// Close the current file and remove watchers etc
        /// </summary>
        private void CloseFirmwareFile()
        {
            Text = Resources.ApplicationName;
            OneShotProgramButton.Enabled = false;
            cyclicProgramRibbonButton.Enabled = false;
            RemoveFirmwareFileWatcher();
            _fileName = String.Empty;
            ShowFirmwareFileCrc(_fileName);
        }

        /// <summary>
        /// Open up the specified firmware file
        /// </summary>
        /// <param name="fileName">The file to open</param>
        private void OpenFirmwareFile(string fileName)
        {
            if (!File.Exists(fileName))
            {
                MessageBox.Show(String.Format(Resources.TheFileWasNotFound, fileName), Resources.ApplicationName,
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }


            OneShotProgramButton.Enabled = true;
            // Cyclic programming is offered only for targets whose ProgrammingMethod is
            // CyclicProgramming.
            cyclicProgramRibbonButton.Enabled = !String.IsNullOrEmpty(_selectedTargetName) &&
                                                GetTargetInfoFromPlugin(_selectedTargetName).ProgrammingMethod ==
                                                ProgrammableTarget.ProgrammingMethods.CyclicProgramming;


            UpdateRecentlyUsedFileMenus();

            _fileName = fileName;
            SetWindowTitleString();
            SetupFirmwareFileWatcher(fileName);
            ClearMessages();
            string selectedTarget = null;
            string selectedBaud = null;
            if (Settings.Default.RecentlyUsedFiles != null && Settings.Default.RecentlyUsedFiles.Contains(fileName))
            {
                var index = Settings.Default.RecentlyUsedFiles.IndexOf(fileName);
                // Relies on the three recent lists being parallel. UpdateRecentlyUsedFileList
                // creates all three together and keeps their lengths equal.
                selectedTarget = Settings.Default.RecentlyUsedTargets[index];
                selectedBaud = Settings.Default.RecentlyUsedBaudRates[index];
            }
            if (!String.IsNullOrEmpty(selectedTarget) && _availableTargets.ContainsKey(selectedTarget))
            {
                ChangeTarget(selectedTarget);
            }
            if (!String.IsNullOrEmpty(selectedBaud))
                SelectBaudRate(selectedBaud);
            ShowFirmwareFileCrc(_fileName);
        }

        /// <summary>
        /// Show the CRC32 of the currently open file, by updating the status bar
        /// </summary>
        /// <param name="fileName">The file name to CRC</param>  
        private void ShowFirmwareFileCrc(string fileName)
        {
            if (!String.IsNullOrEmpty(fileName))
            {
                // X8 gives eight upper-case hex digits with leading zeros; for example, 0x1A2B is
                // shown as "00001A2B".
                _crcRibbonButton.Text = CrcGenerator.Crc32File(_fileName).ToString("X8");
                _crcRibbonButton.Visible = true;
            }
            else
            {
                _crcRibbonButton.Text = @"--------";
                _crcRibbonButton.Visible = false;
            }
            statusBar.PerformLayout();
            if (_crcDisplayForm != null) _crcDisplayForm.CRC = _crcRibbonButton.Text;
        }

        /// <summary>
        /// Sets up the window title text and fits it to the title bar
        /// </summary>
        private void SetWindowTitleString()
        {
            var tmpString = new StringBuilder(_fileName);
            if (!String.IsNullOrEmpty(_fileName))
                tmpString.Append(" - ");
            tmpString.Append(Resources.ApplicationName);
            // ModifyString makes MeasureText write the shortened text back into newString itself.
            // With PathEllipsis the middle of a long path becomes "..." so the title fits a width
            // 300 pixels narrower than the window. The returned size is not needed.
            String newString = tmpString.ToString();
            // Fit it to the title bar...
            TextRenderer.MeasureText(newString, Font, new Size(Width - 300, 0),
                                     TextFormatFlags.ModifyString | TextFormatFlags.PathEllipsis);
            Text = newString;
        }

        /// <summary>
        /// Attach a file watcher to the current firmware file
        /// </summary>
        /// <param name="fileName">the file to watch for changes</param>
        private void SetupFirmwareFileWatcher(string fileName)
        {
            RemoveFirmwareFileWatcher();

            if (String.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                return;

            // Create a instance of file watcher
            _firmwareFileWatcher = new FileSystemWatcher(Path.GetDirectoryName(fileName), Path.GetFileName(fileName));
            _firmwareFileWatcher.Changed += FirmwareFileWatcherChanged;
            _firmwareFileWatcher.Renamed += FirmwareFileWatcherRenamed;
            _firmwareFileWatcher.Deleted += FirmwareFileWatcherChanged;
            // Only the watched file in its folder raises events. Deleted shares the Changed
            // handler, which tells the two apart.
            _firmwareFileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Handler for when the firmware file being watched is renamed
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Renamed details</param>
        private void FirmwareFileWatcherRenamed(object sender, RenamedEventArgs e)
        {
            if (e.ChangeType == WatcherChangeTypes.Renamed)
            {
                string message = "Firmware file " + Path.GetFileName(e.OldFullPath) + " has been renamed to " +
                                 Path.GetFileName(e.FullPath) + ", to use this file please reselect it";
                // FileSystemWatcher raises its events on a thread-pool thread, so UI work and
                // message updates go through Invoke.
                Invoke(new Action(() => AddMessage(PluginEventMessage.EventTypes.Stop, message, true, 1)));
                Invoke(new CloseFirmwareFileDelegate(CloseFirmwareFile));
            }
        }

        /// <summary>
        /// Remove the file watcher from the current firmware file
        /// </summary>
        private void RemoveFirmwareFileWatcher()
        {
            // Remove file watcher
            if (_firmwareFileWatcher != null)
            {
                // Handlers are detached before disposal so a late event from this watcher reaches
                // none of them.
                _firmwareFileWatcher.Changed -= FirmwareFileWatcherChanged;
                _firmwareFileWatcher.Renamed -= FirmwareFileWatcherRenamed;
                _firmwareFileWatcher.Deleted -= FirmwareFileWatcherChanged;
                _firmwareFileWatcher.Dispose();
                _firmwareFileWatcher = null;
            }
        }

        /// <summary>
        /// Handler for the firmware file being watched changing or being deleted
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Change details</param>
        private void FirmwareFileWatcherChanged(object sender, FileSystemEventArgs e)
        {
            String message = string.Empty;
            PluginEventMessage.EventTypes eventType = PluginEventMessage.EventTypes.Warning;
            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                message = "Firmware file " + Path.GetFileName(e.FullPath) +
                          " has been changed and has been reloaded";
                eventType = PluginEventMessage.EventTypes.Warning;
                // Changed can be raised while the file is still being written. The pause gives the
                // writer time before the CRC reads the file.
                Thread.Sleep(500);
                Invoke(new Action<string>(ShowFirmwareFileCrc), _fileName);
            }
            else if (e.ChangeType == WatcherChangeTypes.Deleted)
            {
                message = "Firmware file " + Path.GetFileName(e.FullPath) +
                          " has been deleted, please select another firmware file";
                eventType = PluginEventMessage.EventTypes.Stop;
                Invoke(new CloseFirmwareFileDelegate(CloseFirmwareFile));
            }
            // Amending with a 1-second limit collapses the several Changed events one save often
            // produces into a single line.
            Invoke(new Action(() => AddMessage(eventType, message, true, 1)));
        }

        /// <summary>
        /// Update the messages in the message box
        /// </summary>
        private void UpdateMessageList()
        {
            _messageBindingSource.ResetBindings(true);
            // If we have any messages, then scroll the message list to the bottom
            if (Messages.Count > 0)
                messagesDataGridView.FirstDisplayedScrollingRowIndex = Messages.Count - 1;
            UpdateNotifyIcon();
        }

        /// <summary>
        /// Display the available baud rates on the UI for the specified target
        /// </summary>
        /// <param name="targetName">The target's baud rates to show</param>
        private void ShowAvailableBaudRates(string targetName)
        {
            var oldBaudRate = string.Empty;
            if (BaudRateComboBox.SelectedIndex != -1)
                oldBaudRate = BaudRateComboBox.SelectedItem.Text;
            BaudRateComboBox.Items.BeginUpdate();
            BaudRateComboBox.Items.Clear();
            var configBaudRates = new List<Int32>(GetTargetInfoFromPlugin(targetName).AvailableBaudRates);
            configBaudRates.ForEach(delegate(Int32 baud) { BaudRateComboBox.Items.Add(new RibbonButton(baud.ToString())); });
            // Keeps the previous baud rate if the new target offers it. Otherwise the first rate
            // is selected.
            SelectBaudRate(oldBaudRate);
            BaudRateComboBox.Items.EndUpdate();
        }

        /// <summary>
        /// Get the target info from the plugin for the specified target ID
        /// </summary>
        /// <param name="targetName">The target to look up</param>
        /// <returns>The target info, or null if the plugin doesn't describe the target</returns>
        private ProgrammableTarget GetTargetInfoFromPlugin(string targetName)
        {
            // Throws for a name that is not registered. Returns null only if the plugin no longer
            // lists the name it was registered under.
            if (!_availableTargets.ContainsKey(targetName))
                throw new InvalidOperationException("Target name " + targetName +
                                                    " is now a registered available target");


            foreach (
                ProgrammableTarget target in _availableTargets[targetName].ProgrammableTargets)
            {
                if (target.Name == targetName)
                    return target;
            }
            return null;
        }

        /// <summary>
        /// Selects the given baud rate from the BaudRateComboBox.
        /// </summary>
        /// <param name="baud">The baud rate to select.</param>
        private void SelectBaudRate(string baud)
        {
            // If there's no baud rate to select, then return
            if (String.IsNullOrEmpty(baud))
                return;
            // Search through the list of items in the baud rate dropdown
            var i = BaudRateComboBox.Items.IndexOf(baud);
            if (i != -1)
                BaudRateComboBox.SelectedIndex = i;
            else if (BaudRateComboBox.Items.Count > 0)
                BaudRateComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Globally saves the user settings
        /// </summary>
        private static void SaveUserSettings()
        {
            // Try and save the settings - if there's an error we can't really do anything about it
            try
            {
                Settings.Default.Save();
            }
            catch
            {
                MessageBox.Show(@"Failed to store user settings");
            }
        }

        /// <summary>
        /// Change the currently selected target
        /// </summary>
        /// <param name="newTargetName">The target to change to</param>
        private void ChangeTarget(string newTargetName)
        {
            if (!_availableTargets.ContainsKey(newTargetName))
                throw new InvalidOperationException("The target name " + newTargetName + " is not available");

            // The name must be set before OnTargetChanged. Form1_TargetChanged rebuilds the baud
            // rates and erase option from _selectedTargetName, not from the event arguments.
            _selectedTargetName = newTargetName;

            Settings.Default.Target = newTargetName;
            SaveUserSettings();
            OnTargetChanged(new TargetChangedEventArgs(newTargetName));
            SelectTargetInGallery(newTargetName);
            _selectedTargetRibbonLabel.Text = String.Format("Target : {0}", _selectedTargetName);
        }

        /// <summary>
        /// Show all of the targets available in the targets drop down menu
        /// </summary>
        private void ShowAvailableTargets(string targetCategory, bool showAllTargets)
        {
            targetGallery.SelectedIndex = -1;
            targetGallery.Items.BeginUpdate();
            targetGallery.Items.ClearAndDisposeItems();
            foreach (KeyValuePair<string, ISpFlashPlugin> target in _availableTargets)
                                          {
                                              var targetInfo = GetTargetInfoFromPlugin(target.Key);
                                              if (targetInfo.InternalUseOnly && !showAllTargets)
                                                  continue;
                                              // A null or empty category and the "all products"
                                              // entry both show every target that may be shown.
                                              if ((String.IsNullOrEmpty(targetCategory) ||
                                                   (targetInfo.Category == targetCategory) ||
                                                   (targetCategory == Resources.AllTargetProductsFilter)))
                                              {
                                                  Image image = targetInfo.Image ?? Resources.CT_Logo_32;
                                                  var newItem = new RibbonGalleryItem(target.Key, image)
                                                                    {
                                                                        TextImageRelation =
                                                                            C1.Win.C1Ribbon.TextImageRelation.ImageBeforeText,
                                                                        FontPadding = FontPadding.NoPadding,
                                                                        VerticalLayout = true
                                                                    };

                                                  // Insert elements in alphabetical order
                                                  int index;
                                                  for (index = 0; index < targetGallery.Items.Count; index++)
                                                  {
                                                      RibbonGalleryItem existingItem = targetGallery.Items[index];
                                                      // Inserts before the first item whose text sorts
                                                      // after the new one, keeping the gallery in order.
                                                      // Equal names stay in the order they were added.
                                                      if (existingItem.Text.CompareTo(newItem.Text) > 0)
                                                      {
                                                          break;
                                                      }
                                                  }
                                                  targetGallery.Items.Insert(index, newItem);
                                              }
                                          }
            targetGallery.Items.EndUpdate();
        }

        /// <summary>
        /// Select the specified target name in the gallery
        /// </summary>
        /// <param name="targetName">The target to select</param>
        private void SelectTargetInGallery(string targetName)
        {
            if (targetGallery.SelectedItem != null)
            {
                // The early return ignores case, but the search below needs an exact match.
                if (targetGallery.SelectedItem.Text.ToLowerInvariant() ==
                    (targetName ?? string.Empty).ToLowerInvariant())
                    return;
            }

            if (String.IsNullOrEmpty(targetName) || !_availableTargets.ContainsKey(targetName))
            {
                targetGallery.SelectedIndex = -1;
                return;
            }

            for (int i = 0; i < targetGallery.Items.Count; i++)
            {
                if (targetGallery.Items[i].Text == targetName)
                {
                    targetGallery.SelectedIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Handle the COM port drop down box list selected value changing
        /// </summary>
        /// <param name="sender">not used</param>
        /// <param name="e">not used</param>
        private void ComPortComboBoxSelectedIndexChanged(object sender, EventArgs e)
        {
            Settings.Default.ComPort = comPortComboBox.SelectedItem.Text;
            SaveUserSettings();
        }

        private void TargetGallery_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (targetGallery.SelectedItem == null) return;
            var newTarget = targetGallery.SelectedItem.Text.Trim();
            // ChangeTarget selects the gallery item again. Comparing with _selectedTargetName
            // keeps a repeat selection of the current target from saving and raising TargetChanged
            // a second time.
            if ((targetGallery.SelectedIndex >= 0) && (_selectedTargetName != newTarget))
                ChangeTarget(targetGallery.SelectedItem.Text.Trim());
        }

        private void BaudRateComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (BaudRateComboBox.SelectedIndex >= 0)
            {
                Settings.Default.BaudRate = BaudRateComboBox.SelectedItem.Text;
                // Only a file already in the recent list gets its stored baud rate replaced.
                if (Settings.Default.RecentlyUsedFiles != null && Settings.Default.RecentlyUsedBaudRates != null &&
                    Settings.Default.RecentlyUsedFiles.Contains(_fileName))
                {
                    var index = Settings.Default.RecentlyUsedFiles.IndexOf(_fileName);
                    // Replaces the baud rate at the file's index instead of appending, so the
                    // parallel recent lists stay aligned.
                    Settings.Default.RecentlyUsedBaudRates.RemoveAt(index);
                    Settings.Default.RecentlyUsedBaudRates.Insert(index, BaudRateComboBox.SelectedItem.Text);
                }
                SaveUserSettings();
            }
        }

        private void BaudRateComboBox_TextChanged(object sender, EventArgs e)
        {
            // Typed text that matches no item reverts the selection to the first entry.
            if (BaudRateComboBox.Items.IndexOf(BaudRateComboBox.Text) == -1)
                BaudRateComboBox.SelectedIndex = 0;
        }

        private void ComPortComboBoxTextChanged(object sender, EventArgs e)
        {
            // Typed text that matches no port reverts the selection to the first port.
            if (comPortComboBox.Items.IndexOf(comPortComboBox.Text) == -1)
                comPortComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Used to handle the user pressing the open file button on the
        /// UI.
        /// </summary>
        /// <param name="sender">not used</param>
        /// <param name="e">not used</param>
        private void SelectFirmwareFileButtonClick(object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(_fileName) && File.Exists(_fileName))
                openFileDialog.InitialDirectory = Path.GetDirectoryName(_fileName);

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                OpenFirmwareFile(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Exit SPFlash
        /// </summary>
        private void ExitButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void Form1_SizeChanged(object sender, EventArgs e)
        {
            // The tray icon is used only when all targets are shown. Its menu items copy the
            // enabled state of the ribbon buttons.
            if (WindowState == FormWindowState.Minimized && _showAllTargets)
            {
                StartCyclicProgrammingToolStripMenuItem.Enabled = cyclicProgramRibbonButton.Enabled;
                StartProgrammingToolStripMenuItem.Enabled = OneShotProgramButton.Enabled;
                notifyIcon.Visible = true;
            }
            else
            {
                ShowInTaskbar = true;
                notifyIcon.Visible = false;
            }

            SetWindowTitleString();
            var newWidth = statusBar.Width - statusBar.RightPaneWidth - 25; //25
            statusProgressBar.Width = newWidth <= 0 ? 10 : newWidth;
        }

        /// <summary>
        /// Fix up the display of the time stamp to show hours, minutes, seconds and milliseconds
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Event arguments</param>
        private void MessagesDataGridViewCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (messagesDataGridView.Columns[e.ColumnIndex].Name == "MessageTimeStampColumn"
                && e.Value.GetType() == typeof (DateTime))
            {
                var time = (DateTime) e.Value;
                // Appends milliseconds padded to three digits; for example, 45 ms becomes ".045".
                // The time part follows the current culture.
                e.Value = time.ToLongTimeString() + String.Format(".{0:D3}", time.Millisecond);
                e.FormattingApplied = true;
            }
        }

        /// <summary>
        /// Stop the grid from highlighting selected lines with a stripey effect
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Event arguments</param>
        private void MessagesDataGridViewSelectionChanged(object sender, EventArgs e)
        {
            messagesDataGridView.ClearSelection();
        }

        #endregion

        #region Messages

        /// <summary>
        /// Add a message to the form
        /// </summary>
        /// <param name="evType">the event type</param>
        /// <param name="description">the message to show</param>
        /// <param name="ammendLastIfPossible">Determines if last message should be overwritten</param>
        /// <param name="maximumAgeToAmmend">How old the last entry should be to be updated</param>
        private void AddMessage(PluginEventMessage.EventTypes evType, string description, bool ammendLastIfPossible, double maximumAgeToAmmend)
        {
            // A message replaces the last one only when both have the same event type and the last
            // is younger than maximumAgeToAmmend seconds. For example, with a limit of 1, a second
            // Warning 0.4 s after the first overwrites it and takes a new time stamp. Otherwise it
            // is appended.
            var ammended = false;
            // Ammend last message if it's the same event type
            if (ammendLastIfPossible && (Messages != null && Messages.Count > 0) &&
                (Messages[Messages.Count - 1].EventType == evType))
            {
                // Ammend last message if it's within the age limit
                if (DateTime.Now.Subtract(Messages[Messages.Count - 1].TimeStamp).TotalSeconds < maximumAgeToAmmend)
                {
                    Messages[Messages.Count - 1].Description = description;
                    Messages[Messages.Count - 1].TimeStamp = DateTime.Now;
                    Messages[Messages.Count - 1].EventType = evType;
                    ammended = true;
                }
            }
            // A new message is added only if none was amended and the list exists.
            if (!ammended && Messages != null)
                Messages.Add(new PluginEventMessage(evType, DateTime.Now, description));

            // Update message list
            Invoke(new UpdateMessageListDelegate(UpdateMessageList));
        }

        /// <summary>
        /// Add a 'message' to the message box.
        /// </summary>
        /// <param name="evType">The event to show eg. error, message, information etc</param>
        /// <param name="description">The description of the event</param>
        private void AddMessage(PluginEventMessage.EventTypes evType, string description)
        {
            Messages.Add(new PluginEventMessage(evType, DateTime.Now, description));
            Invoke(new UpdateMessageListDelegate(UpdateMessageList));
        }

        /// <summary>
        /// Add the specified message to the display
        /// </summary>
        /// <param name="message">The message to add</param>
        private void AddMessage(PluginEventMessage message)
        {
            if (message == null) throw new ArgumentNullException("message");
            Messages.Add(message);
            Invoke(new UpdateMessageListDelegate(UpdateMessageList));
        }

        /// <summary>
        /// Update the recently used files list in the both the drop down button, and the application menu
        /// </summary>
        private void UpdateRecentlyUsedFileList()
        {
            if (Settings.Default.RecentlyUsedFiles == null)
            {
                Settings.Default.RecentlyUsedFiles = new StringCollection();
                Settings.Default.RecentlyUsedTargets = new StringCollection();
                Settings.Default.RecentlyUsedBaudRates = new StringCollection();
            }
            // If the current file has been used previously, then we readjust the ordering
            if (Settings.Default.RecentlyUsedFiles.Contains(_fileName))
            {
                // A file already in the list is taken out first and inserted again at the top, so
                // it appears once and moves to the front.
                var index = Settings.Default.RecentlyUsedFiles.IndexOf(_fileName);
                Settings.Default.RecentlyUsedTargets.RemoveAt(index);
                Settings.Default.RecentlyUsedBaudRates.RemoveAt(index);
                Settings.Default.RecentlyUsedFiles.Remove(_fileName);
            }

            var maximumFiles = Settings.Default.RUFLMaxLength;
            // For example, with RUFLMaxLength 5 and five entries, index 4 is dropped and the new
            // entry goes in at 0, leaving five. A file that was just moved above no longer counts,
            // so nothing is dropped for it.
            if (Settings.Default.RecentlyUsedFiles.Count >= maximumFiles)
            {
                Settings.Default.RecentlyUsedFiles.RemoveAt(maximumFiles - 1);
                Settings.Default.RecentlyUsedTargets.RemoveAt(maximumFiles - 1);
                Settings.Default.RecentlyUsedBaudRates.RemoveAt(maximumFiles - 1);
            }

            // The three recent lists are parallel: entry i of files, targets and baud rates
            // describe the same use. Every insert and removal must touch all three at the same
            // index.
            Settings.Default.RecentlyUsedFiles.Insert(0, _fileName);
            Settings.Default.RecentlyUsedTargets.Insert(0, _selectedTargetName);
            Settings.Default.RecentlyUsedBaudRates.Insert(0, BaudRateComboBox.SelectedItem.Text);
            SaveUserSettings();
            UpdateRecentlyUsedFileMenus();
        }

        /// <summary>
        /// Handle updating the taskbar icon based on the current status of the target
        /// </summary>
        private void UpdateNotifyIcon()
        {
            // Does nothing off the UI thread. UpdateMessageList reaches it through Invoke, and it
            // needs at least one message.
            if (!InvokeRequired)
            {
                ToolTipIcon icon;
                switch (Messages[Messages.Count - 1].EventType)
                {
                    case PluginEventMessage.EventTypes.Error:
                        icon = ToolTipIcon.Error;
                        notifyIcon.Icon = Resources.NI_Error;
                        break;
                    case PluginEventMessage.EventTypes.Information:
                        icon = ToolTipIcon.Info;
                        notifyIcon.Icon = Resources.NI_Plain;
                        break;
                    case PluginEventMessage.EventTypes.Stop:
                        icon = ToolTipIcon.Warning;
                        notifyIcon.Icon = Resources.NI_Warning;
                        break;
                    case PluginEventMessage.EventTypes.Play:
                        icon = ToolTipIcon.None;
                        notifyIcon.Icon = Resources.NI_Play;
                        break;
                    case PluginEventMessage.EventTypes.Pause:
                        icon = ToolTipIcon.None;
                        notifyIcon.Icon = Resources.NI_Pause;
                        break;
                    case PluginEventMessage.EventTypes.Synchronise:
                        icon = ToolTipIcon.None;
                        notifyIcon.Icon = Resources.NI_Plain;
                        break;
                    case PluginEventMessage.EventTypes.Complete:
                        icon = ToolTipIcon.None;
                        notifyIcon.Icon = Resources.NI_Tick;
                        break;
                    case PluginEventMessage.EventTypes.Note:
                        icon = ToolTipIcon.None;
                        notifyIcon.Icon = Resources.NI_Plain;
                        break;
                    case PluginEventMessage.EventTypes.Warning:
                        icon = ToolTipIcon.None;
                        notifyIcon.Icon = Resources.NI_Plain;
                        break;
                    case PluginEventMessage.EventTypes.Start:
                        icon = ToolTipIcon.None;
                        notifyIcon.Icon = Resources.NI_Plain;
                        break;
                    default:
                        icon = ToolTipIcon.None;
                        notifyIcon.Icon = Resources.NI_Plain;
                        break;
                }
                notifyIcon.ShowBalloonTip(1000, "", Messages[Messages.Count - 1].Description, icon);
            }
        }

        /// <summary>
        /// Clear all messages stored in the message list
        /// </summary>
        private void ClearMessages()
        {
            // Clearing through the binding source empties Messages and refreshes the grid
            // together.
            _messageBindingSource.Clear();
        }

        #endregion

        /// <summary>
        /// Display about form
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Not used</param>
        private void AboutSpFlashButtonClick(object sender, EventArgs e)
        {
            var aboutForm = new AboutForm();
            aboutForm.ShowDialog();
        }

        /// <summary>
        /// Filter target products by category
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Not used</param>
        private void TargetTypeFilterComboBoxSelectedIndexChanged(object sender, EventArgs e)
        {
            if (targetTypeFilterComboBox.SelectedIndex == -1)
                ShowAvailableTargets(null, _showAllTargets);
            else
            {
                var newFilter = targetTypeFilterComboBox.SelectedItem.Text;
                // A selected target outside the new category is dropped, so no gallery item is
                // selected for it.
                if (!String.IsNullOrEmpty(_selectedTargetName) &&
                    (newFilter != Resources.AllTargetProductsFilter) &&
                    (GetTargetInfoFromPlugin(_selectedTargetName).Category != newFilter))
                    _selectedTargetName = String.Empty;
                ShowAvailableTargets(newFilter, _showAllTargets);
            }
            SelectTargetInGallery(_selectedTargetName);
        }

        /// <summary>
        /// Handle the verbose messaging button being pushed/unpused
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Not used</param>
        private void UseVerboseMessagingToggleButtonPressedChanged(object sender, EventArgs e)
        {
            useVerboseMessagingToggleButton.LargeImage = useVerboseMessagingToggleButton.Pressed
                                                             ? Resources.Notebook_full_page_32
                                                             : Resources.Notebook_half_full_page_32;
            useVerboseMessagingToggleButton.SmallImage = useVerboseMessagingToggleButton.Pressed
                                                             ? Resources.Notebook_full_page_16
                                                             : Resources.Notebook_half_full_page_16;
            Settings.Default.UseVerboseMessaging = useVerboseMessagingToggleButton.Pressed;
            SaveUserSettings();
        }

        /// <summary>
        /// Every second check to see if a new com port has been added, if so, add it to the list
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Not used</param>
        private void PortScanTimerTick(object sender, EventArgs e)
        {
            // Don't close the port or list the ports if a programming action is in progress
            if ((_workerThread != null) ||
                (_serialPort != null && _serialPort.IsOpen) ||
                (_comPortComboBoxHasFocus || comPortComboBox.DroppedDown))
                return;
            // Rebuilding the list while a run is active or the user is choosing a port would reset
            // the selection, so the scan is skipped then.
            ShowAvailableComPorts();
        }

        private void ComPortComboBoxGotFocus(object sender, EventArgs e)
        {
            _comPortComboBoxHasFocus = true;
        }

        private void ComPortComboBoxLostFocus(object sender, EventArgs e)
        {
            _comPortComboBoxHasFocus = false;
        }

        /// <summary>
        /// Update the settings file with the new state of the full erase toggle button.
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Not used</param>
        private void PerformFullEraseToggleButtonPressedChanged(object sender, EventArgs e)
        {
            // Saves only on a real change, not when loading sets the same value again.
            if (Settings.Default.PerformFullErase != performFullEraseToggleButton.Pressed)
            {
                Settings.Default.PerformFullErase = performFullEraseToggleButton.Pressed;
                SaveUserSettings();
            }
        }

        /// <summary>
        /// Disable all the toolbars
        /// </summary>
        private void DisableToolBars()
        {
            // Each disable records states afresh, so EnableToolBars restores what was enabled just
            // before this run.
            _ribbonItemStatesBeforeDisable.Clear();
            foreach (RibbonTab tab in ribbonBar.Tabs)
            {
                foreach (RibbonGroup group in tab.Groups)
                {
                    foreach (RibbonItem item in group.Items)
                    {
                        // The two programming buttons are never disabled because they act as
                        // cancel buttons while a worker runs.
                        if (item != OneShotProgramButton && item != cyclicProgramRibbonButton)
                        {
                            _ribbonItemStatesBeforeDisable.Add(item, item.Enabled);
                            item.Enabled = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Enable all the toolbars
        /// </summary>
        private void EnableToolBars()
        {
            foreach (RibbonTab tab in ribbonBar.Tabs)
            {
                foreach (RibbonGroup group in tab.Groups)
                {
                    foreach (RibbonItem item in group.Items)
                    {
                        if (item != OneShotProgramButton && item != cyclicProgramRibbonButton)
                        {
                            // Must follow DisableToolBars with the same ribbon items. An item
                            // added since then has no recorded state, and the lookup throws.
                            item.Enabled = _ribbonItemStatesBeforeDisable[item];
                        }
                    }
                }
            }
        }

        private void CyclicProgramRibbonButtonClick(object sender, EventArgs e)
        {
            StartCyclicProgramming();
        }

        private void StartOneShotProgramming()
        {
            // If the worker thread is still busy, then send it a cancel
            if (_workerThread != null && _workerThread.IsBusy)
            {
                // While a run is busy, a second press cancels it instead of starting another. The
                // UI is reset later through RunWorkerCompleted.
                _workerThread.CancelAsync();
                return;
            }

            DisableToolBars();
            notifyIconMenuCancel.Visible = true;
            StartCyclicProgrammingToolStripMenuItem.Visible = false;
            StartProgrammingToolStripMenuItem.Visible = false;

            OneShotProgramButton.Text = Resources.CancelProgramming;
            OneShotProgramButton.LargeImage = Resources.CancelImage;
            cyclicProgramRibbonButton.Visible = false;
            notifyIconMenuCancel.Image = Resources.CancelImage;
            UpdateRecentlyUsedFileList();

            if (!StartProgrammingTarget(Settings.Default.ConnectionTimeOut, Programming_ProgressChanged,
                                        Programming_RunWorkerCompleted, false))
            {
                ProgrammingFinished();
            }
        }

        private void StartCyclicProgramming()
        {
            // If the worker thread is still busy, then send it a cancel
            if (_workerThread != null && _workerThread.IsBusy)
            {
                _workerThread.CancelAsync();
                return;
            }

            DisableToolBars();
            notifyIconMenuCancel.Visible = true;
            StartCyclicProgrammingToolStripMenuItem.Visible = false;
            StartProgrammingToolStripMenuItem.Visible = false;

            OneShotProgramButton.Visible = false;
            cyclicProgramRibbonButton.Text = Resources.CancelCyclicProgramming;
            cyclicProgramRibbonButton.LargeImage = Resources.Cancel_Loop_32;
            notifyIconMenuCancel.Image = Resources.Cancel_Loop_16;
            UpdateRecentlyUsedFileList();

            // Cyclic programming always uses a 5-second connection timeout instead of the
            // ConnectionTimeOut setting.
            if (!StartProgrammingTarget(5, Programming_ProgressChanged, Programming_RunWorkerCompleted, true))
            {
                ProgrammingFinished();
            }
        }

        /// <summary>
        /// Start programming the selected target with the firmware file through the target's plugin,
        /// on a background worker, with the port, baud rate and options chosen on the ribbon
        /// </summary>
        /// <param name="connectionTimeOut">Seconds to wait for the target to answer</param>
        /// <param name="progressChanged">Handler for the plugin's progress and messages</param>
        /// <param name="runWorkerCompleted">Handler for the end of programming</param>
        /// <param name="cyclicProgramming">true to program one target after another until cancelled</param>
        /// <returns>true if programming started, false (after adding an error message) otherwise</returns>
        private bool StartProgrammingTarget(int connectionTimeOut, ProgressChangedEventHandler progressChanged,
                                            RunWorkerCompletedEventHandler runWorkerCompleted, bool cyclicProgramming)
        {
            string error = null;
            int baudRate = 0, startAddress = 0, endAddress = 0;
            // Range programming is honoured only when all targets are shown, whatever the toggle's
            // saved state.
            var rangeDefined = _showAllTargets && programRangeOnlyRibbonToggleButton.Pressed;
            var portName = comPortComboBox.SelectedIndex < 0 ? null : comPortComboBox.SelectedItem.Text;
            // Checks run in order and only the first failure is reported. The port is checked
            // against the ports present now, not the list shown.
            if (String.IsNullOrEmpty(_fileName) || !File.Exists(_fileName))
                error = String.Format(Resources.TheFileWasNotFound, _fileName);
            else if (String.IsNullOrEmpty(_selectedTargetName) || !_availableTargets.ContainsKey(_selectedTargetName))
                error = "No target selected";
            else if (portName == null || Array.IndexOf(SerialPort.GetPortNames(), portName) < 0)
                error = String.Format("The serial port {0} was not found on the machine", portName);
            else if (BaudRateComboBox.SelectedIndex < 0 || !Int32.TryParse(BaudRateComboBox.SelectedItem.Text, out baudRate))
                error = "No baud rate selected";
            else if (rangeDefined && (!TryParseHex(programStartAddressRibbonEditBox.Text, out startAddress) ||
                                      !TryParseHex(programEndAddressRibbonEditBox.Text, out endAddress)))
                error = "The programming range addresses must be hexadecimal numbers";
            else if (rangeDefined && startAddress > endAddress)
                error = "The end address specified is below the starting address for the specified programming range";
            if (error != null)
            {
                AddMessage(PluginEventMessage.EventTypes.Error, error);
                return false;
            }

            if (rangeDefined)
            {
                Settings.Default.ProgramStartAddress = programStartAddressRibbonEditBox.Text;
                Settings.Default.ProgramEndAddress = programEndAddressRibbonEditBox.Text;
                SaveUserSettings();
            }

            try
            {
                // Any port left from an earlier run is disposed before a new one is created for
                // the selected name.
                if (_serialPort != null) _serialPort.Dispose();
                var serialPort = _serialPort = new SerialPort(portName);
                _workerThread = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
                // The lambda captures this run's port, not the field. Completion therefore
                // disposes the port this worker used, even if _serialPort has since been replaced.
                // It is added before runWorkerCompleted, so it runs first.
                _workerThread.RunWorkerCompleted += (sender, e) => serialPort.Dispose();
                _workerThread.RunWorkerCompleted += runWorkerCompleted;
                _workerThread.ProgressChanged += progressChanged;
                _workerThread.DoWork += _availableTargets[_selectedTargetName].Program;
                var target = GetTargetInfoFromPlugin(_selectedTargetName);
                // Full erase is requested only when all targets are shown, the toggle is pressed,
                // and the target is not already fully erased by programming.
                _workerThread.RunWorkerAsync(new ProgrammingData
                                                 {
                                                     SerialPort = _serialPort,
                                                     ProgrammingBaudRate = baudRate,
                                                     FileName = _fileName,
                                                     ConnectionTimeOut = connectionTimeOut,
                                                     UseVerboseMessaging = useVerboseMessagingToggleButton.Pressed,
                                                     TargetName = _selectedTargetName,
                                                     PerformFullErase = _showAllTargets && performFullEraseToggleButton.Pressed &&
                                                                        target.EraseMethod != ProgrammableTarget.EraseMethods.FullyErasedOnProgramming,
                                                     CyclicProgramming = cyclicProgramming,
                                                     ProgramRangeDefined = rangeDefined,
                                                     ProgramStartAddress = startAddress,
                                                     ProgramEndAddress = endAddress
                                                 });
                return true;
            }
            catch (Exception ex)
            {
                AddMessage(PluginEventMessage.EventTypes.Error, ex.Message);
                // If setup throws, the new port is disposed and the worker cleared, so
                // PortScanTimerTick and the start methods see an idle state.
                if (_serialPort != null) _serialPort.Dispose();
                _workerThread = null;
                return false;
            }
        }

        /// <summary>
        /// Parse a hexadecimal address, with or without a leading 0x
        /// </summary>
        /// <param name="text">The text to parse</param>
        /// <param name="value">The address</param>
        /// <returns>true if the text is a hexadecimal number</returns>
        private static bool TryParseHex(string text, out int value)
        {
            text = (text ?? String.Empty).Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text.Substring(2);
            // Accepts "0x1F00", "1f00" or " 1F00 ", all giving 7936. HexNumber allows no sign and
            // no spaces inside. Eight-digit values from 80000000 up fill the sign bit and come
            // back negative. Nine or more digits fail.
            return Int32.TryParse(text, System.Globalization.NumberStyles.HexNumber,
                                  System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        private void NotifyIconMenuCancelClick(object sender, EventArgs e)
        {
            if (_workerThread != null && _workerThread.IsBusy)
            {
                _workerThread.CancelAsync();
            }
        }

        private void Form1FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_workerThread != null && _workerThread.IsBusy)
            {
                MessageBox.Show(String.Format(Resources.PleaseStopProgrammingBeforeClosing, Resources.ApplicationName),
                                Resources.ProgrammingInProgress, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Closing is refused while a worker is busy, because the run must be stopped
                // first.
                e.Cancel = true;
            }
        }

        private void NotifyIconMouseClick(object sender, MouseEventArgs e)
        {
            if ((e.Button == MouseButtons.Left) && (WindowState == FormWindowState.Minimized))
            {
                WindowState = FormWindowState.Normal;
                Activate();
            }
        }

        private void StartProgrammingToolStripMenuItemClick(object sender, EventArgs e)
        {
            StartOneShotProgramming();
        }

        private void StartCyclicProgrammingToolStripMenuItemClick(object sender, EventArgs e)
        {
            StartCyclicProgramming();
        }

        private void ProgramRangeOnlyRibbonToggleButtonPressedChanged(object sender, EventArgs e)
        {
            Settings.Default.ProgramRangeDefined = programRangeOnlyRibbonToggleButton.Pressed;
            if (Settings.Default.ProgramRangeDefined)
            {
                Settings.Default.ProgramStartAddress = programStartAddressRibbonEditBox.Text;
                Settings.Default.ProgramEndAddress = programEndAddressRibbonEditBox.Text;
            }
            SaveUserSettings();
            // The address boxes can be edited only while range programming is on. Their text is
            // saved when it is turned on.
            programEndAddressRibbonEditBox.Enabled = (Settings.Default.ProgramRangeDefined);
            programStartAddressRibbonEditBox.Enabled = (Settings.Default.ProgramRangeDefined);
        }

        private void OpenSpFlashToolStripMenuItemClick(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Handle the user clicking on the CRC button in the status bar
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">Not used</param>
        private void CRCRibbonButtonClick(object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(_fileName))
            {
                // The form is kept in the field while the dialog is open. A CRC recalculated after
                // a file change then updates it.
                _crcDisplayForm = new CrcDisplayForm(_crcRibbonButton.Text);
                _crcDisplayForm.ShowDialog();
                _crcDisplayForm = null;
            }
        }

        /// <summary>
        /// The delegate used to close the firmware file
        /// </summary>
        private delegate void CloseFirmwareFileDelegate();

        /// <summary>
        /// The delegate used to update the message list
        /// </summary>
        private delegate void UpdateMessageListDelegate();
    }
}

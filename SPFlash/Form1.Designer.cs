namespace SPFlash
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private C1.Win.C1Ribbon.C1StatusBar statusBar;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private C1.Win.C1Ribbon.RibbonSplitButton ribbonSplitButton1;
        private C1.Win.C1Ribbon.C1Ribbon ribbonBar;
        private C1.Win.C1Ribbon.RibbonApplicationMenu applicationMenu;
        private C1.Win.C1Ribbon.RibbonConfigToolBar ribbonConfigToolBar1;
        private C1.Win.C1Ribbon.RibbonQat ribbonQat1;
        private C1.Win.C1Ribbon.RibbonTab programRibbonTab;
        private C1.Win.C1Ribbon.RibbonGroup ribbonGroup1;
        private C1.Win.C1Ribbon.RibbonSplitButton OpenFileSplitButton;
        private C1.Win.C1Ribbon.RibbonGroup ribbonGroup2;
        private C1.Win.C1Ribbon.RibbonGallery targetGallery;
        private C1.Win.C1Ribbon.RibbonGroup ribbonGroup3;
        private C1.Win.C1Ribbon.RibbonComboBox comPortComboBox;
        private C1.Win.C1Ribbon.RibbonComboBox BaudRateComboBox;
        private C1.Win.C1Ribbon.RibbonGroup ribbonGroup4;
        private C1.Win.C1Ribbon.RibbonButton OneShotProgramButton;
        private C1.Win.C1Ribbon.RibbonButton ExitButton;
        private C1.Win.C1Ribbon.RibbonButton ribbonButton1;
        private System.Windows.Forms.DataGridView messagesDataGridView;
        private System.Windows.Forms.DataGridViewImageColumn MessageImageColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn MessageTimeStampColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn MessageDescriptionColumn;
        private C1.Win.C1Ribbon.RibbonProgressBar statusProgressBar;
        private C1.Win.C1Ribbon.RibbonButton aboutSPFlashButton;
        private C1.Win.C1Ribbon.RibbonComboBox targetTypeFilterComboBox;
        private C1.Win.C1Ribbon.RibbonTab optionsRibbonTab;
        private C1.Win.C1Ribbon.RibbonGroup ribbonGroup5;
        private C1.Win.C1Ribbon.RibbonToggleButton useVerboseMessagingToggleButton;
        private System.Windows.Forms.Timer portScanTimer;
        private C1.Win.C1Ribbon.RibbonGroup eraseRibbonGroup;
        private C1.Win.C1Ribbon.RibbonToggleButton performFullEraseToggleButton;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenuStrip notifyIconContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem notifyIconMenuCancel;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem exitSPFlashToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem StartProgrammingToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem StartCyclicProgrammingToolStripMenuItem;
        private C1.Win.C1Ribbon.RibbonButton cyclicProgramRibbonButton;
        private C1.Win.C1Ribbon.RibbonGroup programRangeRibbonGroup;
        private C1.Win.C1Ribbon.RibbonEditBox programStartAddressRibbonEditBox;
        private C1.Win.C1Ribbon.RibbonEditBox programEndAddressRibbonEditBox;
        private C1.Win.C1Ribbon.RibbonToggleButton programRangeOnlyRibbonToggleButton;
        private System.Windows.Forms.ToolStripMenuItem openSPFlashToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private C1.Win.C1Ribbon.RibbonButton _crcRibbonButton;
        private C1.Win.C1Ribbon.RibbonLabel _selectedTargetRibbonLabel;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            this.statusBar = new C1.Win.C1Ribbon.C1StatusBar();
            this._selectedTargetRibbonLabel = new C1.Win.C1Ribbon.RibbonLabel();
            this.statusProgressBar = new C1.Win.C1Ribbon.RibbonProgressBar();
            this._crcRibbonButton = new C1.Win.C1Ribbon.RibbonButton();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.ribbonSplitButton1 = new C1.Win.C1Ribbon.RibbonSplitButton();
            this.ribbonBar = new C1.Win.C1Ribbon.C1Ribbon();
            this.applicationMenu = new C1.Win.C1Ribbon.RibbonApplicationMenu();
            this.ExitButton = new C1.Win.C1Ribbon.RibbonButton();
            this.ribbonButton1 = new C1.Win.C1Ribbon.RibbonButton();
            this.ribbonConfigToolBar1 = new C1.Win.C1Ribbon.RibbonConfigToolBar();
            this.aboutSPFlashButton = new C1.Win.C1Ribbon.RibbonButton();
            this.ribbonQat1 = new C1.Win.C1Ribbon.RibbonQat();
            this.programRibbonTab = new C1.Win.C1Ribbon.RibbonTab();
            this.ribbonGroup1 = new C1.Win.C1Ribbon.RibbonGroup();
            this.OpenFileSplitButton = new C1.Win.C1Ribbon.RibbonSplitButton();
            this.ribbonGroup2 = new C1.Win.C1Ribbon.RibbonGroup();
            this.targetGallery = new C1.Win.C1Ribbon.RibbonGallery();
            this.targetTypeFilterComboBox = new C1.Win.C1Ribbon.RibbonComboBox();
            this.ribbonGroup3 = new C1.Win.C1Ribbon.RibbonGroup();
            this.comPortComboBox = new C1.Win.C1Ribbon.RibbonComboBox();
            this.BaudRateComboBox = new C1.Win.C1Ribbon.RibbonComboBox();
            this.ribbonGroup4 = new C1.Win.C1Ribbon.RibbonGroup();
            this.OneShotProgramButton = new C1.Win.C1Ribbon.RibbonButton();
            this.cyclicProgramRibbonButton = new C1.Win.C1Ribbon.RibbonButton();
            this.optionsRibbonTab = new C1.Win.C1Ribbon.RibbonTab();
            this.ribbonGroup5 = new C1.Win.C1Ribbon.RibbonGroup();
            this.useVerboseMessagingToggleButton = new C1.Win.C1Ribbon.RibbonToggleButton();
            this.eraseRibbonGroup = new C1.Win.C1Ribbon.RibbonGroup();
            this.performFullEraseToggleButton = new C1.Win.C1Ribbon.RibbonToggleButton();
            this.programRangeRibbonGroup = new C1.Win.C1Ribbon.RibbonGroup();
            this.programRangeOnlyRibbonToggleButton = new C1.Win.C1Ribbon.RibbonToggleButton();
            this.programStartAddressRibbonEditBox = new C1.Win.C1Ribbon.RibbonEditBox();
            this.programEndAddressRibbonEditBox = new C1.Win.C1Ribbon.RibbonEditBox();
            this.messagesDataGridView = new System.Windows.Forms.DataGridView();
            this.MessageImageColumn = new System.Windows.Forms.DataGridViewImageColumn();
            this.MessageTimeStampColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.MessageDescriptionColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.portScanTimer = new System.Windows.Forms.Timer(this.components);
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.notifyIconContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.openSPFlashToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.StartCyclicProgrammingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.StartProgrammingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.notifyIconMenuCancel = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.exitSPFlashToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            ((System.ComponentModel.ISupportInitialize)(this.statusBar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ribbonBar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.messagesDataGridView)).BeginInit();
            this.notifyIconContextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusBar
            // 
            this.statusBar.LeftPaneItems.Add(this._selectedTargetRibbonLabel);
            this.statusBar.LeftPaneItems.Add(this.statusProgressBar);
            this.statusBar.Location = new System.Drawing.Point(0, 409);
            this.statusBar.Name = "statusBar";
            this.statusBar.RightPaneItems.Add(this._crcRibbonButton);
            this.statusBar.RightPaneWidth = 100;
            this.statusBar.Size = new System.Drawing.Size(742, 23);
            // 
            // _selectedTargetRibbonLabel
            // 
            this._selectedTargetRibbonLabel.Name = "_selectedTargetRibbonLabel";
            this._selectedTargetRibbonLabel.Text = "None";
            // 
            // statusProgressBar
            // 
            this.statusProgressBar.Name = "statusProgressBar";
            this.statusProgressBar.Visible = false;
            this.statusProgressBar.Width = 10;
            // 
            // _crcRibbonButton
            // 
            this._crcRibbonButton.Name = "_crcRibbonButton";
            this._crcRibbonButton.SmallImage = global::SPFlash.Properties.Resources.security_16;
            this._crcRibbonButton.SupportedGroupSizing = C1.Win.C1Ribbon.SupportedGroupSizing.TextAlwaysVisible;
            this._crcRibbonButton.Text = "--------";
            this._crcRibbonButton.ToolTip = "Firmware file CRC";
            this._crcRibbonButton.Click += new System.EventHandler(this.CRCRibbonButtonClick);
            // 
            // openFileDialog
            // 
            this.openFileDialog.Filter = resources.GetString("openFileDialog.Filter");
            this.openFileDialog.Title = "Open Firmware File";
            // 
            // ribbonSplitButton1
            // 
            this.ribbonSplitButton1.Name = "ribbonSplitButton1";
            this.ribbonSplitButton1.SmallImage = ((System.Drawing.Image)(resources.GetObject("ribbonSplitButton1.SmallImage")));
            this.ribbonSplitButton1.Text = "Select File";
            // 
            // ribbonBar
            // 
            this.ribbonBar.ApplicationMenuHolder = this.applicationMenu;
            this.ribbonBar.ConfigToolBarHolder = this.ribbonConfigToolBar1;
            this.ribbonBar.Location = new System.Drawing.Point(0, 0);
            this.ribbonBar.Name = "ribbonBar";
            this.ribbonBar.QatHolder = this.ribbonQat1;
            this.ribbonBar.Size = new System.Drawing.Size(742, 152);
            this.ribbonBar.Tabs.Add(this.programRibbonTab);
            this.ribbonBar.Tabs.Add(this.optionsRibbonTab);
            // 
            // applicationMenu
            // 
            this.applicationMenu.BottomPaneItems.Add(this.ExitButton);
            this.applicationMenu.DropDownWidth = 400;
            this.applicationMenu.LargeImage = global::SPFlash.Properties.Resources.CT_Logo;
            this.applicationMenu.LeftPaneItems.Add(this.ribbonButton1);
            this.applicationMenu.Name = "applicationMenu";
            this.applicationMenu.SmallImage = global::SPFlash.Properties.Resources.CT_Logo;
            // 
            // ExitButton
            // 
            this.ExitButton.Name = "ExitButton";
            this.ExitButton.Text = "E&xit SPFlash";
            this.ExitButton.Click += new System.EventHandler(this.ExitButton_Click);
            // 
            // ribbonButton1
            // 
            this.ribbonButton1.LargeImage = global::SPFlash.Properties.Resources.files_24;
            this.ribbonButton1.Name = "ribbonButton1";
            this.ribbonButton1.SmallImage = global::SPFlash.Properties.Resources.files_16;
            this.ribbonButton1.Text = "Select Firmware";
            this.ribbonButton1.Click += new System.EventHandler(this.SelectFirmwareFileButtonClick);
            // 
            // ribbonConfigToolBar1
            // 
            this.ribbonConfigToolBar1.Items.Add(this.aboutSPFlashButton);
            this.ribbonConfigToolBar1.Name = "ribbonConfigToolBar1";
            // 
            // aboutSPFlashButton
            // 
            this.aboutSPFlashButton.LargeImage = global::SPFlash.Properties.Resources.info;
            this.aboutSPFlashButton.Name = "aboutSPFlashButton";
            this.aboutSPFlashButton.SmallImage = global::SPFlash.Properties.Resources.info;
            this.aboutSPFlashButton.Text = "About SPFlash";
            this.aboutSPFlashButton.Click += new System.EventHandler(this.AboutSpFlashButtonClick);
            // 
            // ribbonQat1
            // 
            this.ribbonQat1.Name = "ribbonQat1";
            this.ribbonQat1.Visible = false;
            // 
            // programRibbonTab
            // 
            this.programRibbonTab.Groups.Add(this.ribbonGroup1);
            this.programRibbonTab.Groups.Add(this.ribbonGroup2);
            this.programRibbonTab.Groups.Add(this.ribbonGroup3);
            this.programRibbonTab.Groups.Add(this.ribbonGroup4);
            this.programRibbonTab.Name = "programRibbonTab";
            this.programRibbonTab.Text = "Program Target";
            // 
            // ribbonGroup1
            // 
            this.ribbonGroup1.Items.Add(this.OpenFileSplitButton);
            this.ribbonGroup1.LauncherToolTip = "Select the firmware file to download";
            this.ribbonGroup1.Name = "ribbonGroup1";
            this.ribbonGroup1.Text = "Firmware";
            // 
            // OpenFileSplitButton
            // 
            this.OpenFileSplitButton.Description = "This is where the type of target for re-programming is selected";
            this.OpenFileSplitButton.LargeImage = global::SPFlash.Properties.Resources.files_32;
            this.OpenFileSplitButton.Name = "OpenFileSplitButton";
            this.OpenFileSplitButton.SmallImage = global::SPFlash.Properties.Resources.files_16;
            this.OpenFileSplitButton.Text = "Select Firmware";
            this.OpenFileSplitButton.Click += new System.EventHandler(this.SelectFirmwareFileButtonClick);
            // 
            // ribbonGroup2
            // 
            this.ribbonGroup2.Items.Add(this.targetGallery);
            this.ribbonGroup2.LauncherToolTip = "Select the type of product to program";
            this.ribbonGroup2.Name = "ribbonGroup2";
            this.ribbonGroup2.Text = "Target Product";
            // 
            // targetGallery
            // 
            this.targetGallery.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.targetGallery.ItemSize = new System.Drawing.Size(325, 56);
            this.targetGallery.MenuItems.Add(this.targetTypeFilterComboBox);
            this.targetGallery.Name = "targetGallery";
            this.targetGallery.TextImageRelation = C1.Win.C1Ribbon.TextImageRelation.ImageBeforeText;
            this.targetGallery.VisibleItems = 1;
            this.targetGallery.SelectedIndexChanged += new System.EventHandler(this.TargetGallery_SelectedIndexChanged);
            // 
            // targetTypeFilterComboBox
            // 
            this.targetTypeFilterComboBox.Label = "Filter";
            this.targetTypeFilterComboBox.MaxLength = 50;
            this.targetTypeFilterComboBox.Name = "targetTypeFilterComboBox";
            this.targetTypeFilterComboBox.SmallImage = ((System.Drawing.Image)(resources.GetObject("targetTypeFilterComboBox.SmallImage")));
            this.targetTypeFilterComboBox.TextAreaWidth = 150;
            this.targetTypeFilterComboBox.SelectedIndexChanged += new System.EventHandler(this.TargetTypeFilterComboBoxSelectedIndexChanged);
            // 
            // ribbonGroup3
            // 
            this.ribbonGroup3.Items.Add(this.comPortComboBox);
            this.ribbonGroup3.Items.Add(this.BaudRateComboBox);
            this.ribbonGroup3.LauncherToolTip = "The communications settings";
            this.ribbonGroup3.Name = "ribbonGroup3";
            this.ribbonGroup3.Text = "Serial Port Settings";
            // 
            // comPortComboBox
            // 
            this.comPortComboBox.GapBeforeTextArea = 27;
            this.comPortComboBox.Label = "Port";
            this.comPortComboBox.MaxLength = 10;
            this.comPortComboBox.Name = "comPortComboBox";
            this.comPortComboBox.SmallImage = ((System.Drawing.Image)(resources.GetObject("comPortComboBox.SmallImage")));
            this.comPortComboBox.TextAreaWidth = 70;
            this.comPortComboBox.SelectedIndexChanged += new System.EventHandler(this.ComPortComboBoxSelectedIndexChanged);
            this.comPortComboBox.GotFocus += new System.EventHandler(this.ComPortComboBoxGotFocus);
            this.comPortComboBox.LostFocus += new System.EventHandler(this.ComPortComboBoxLostFocus);
            this.comPortComboBox.TextChanged += new System.EventHandler(this.ComPortComboBoxTextChanged);
            // 
            // BaudRateComboBox
            // 
            this.BaudRateComboBox.Label = "Baud rate";
            this.BaudRateComboBox.Name = "BaudRateComboBox";
            this.BaudRateComboBox.SmallImage = ((System.Drawing.Image)(resources.GetObject("BaudRateComboBox.SmallImage")));
            this.BaudRateComboBox.TextAreaWidth = 70;
            this.BaudRateComboBox.SelectedIndexChanged += new System.EventHandler(this.BaudRateComboBox_SelectedIndexChanged);
            this.BaudRateComboBox.TextChanged += new System.EventHandler(this.BaudRateComboBox_TextChanged);
            // 
            // ribbonGroup4
            // 
            this.ribbonGroup4.Items.Add(this.OneShotProgramButton);
            this.ribbonGroup4.Items.Add(this.cyclicProgramRibbonButton);
            this.ribbonGroup4.LauncherToolTip = "Start/Stop programming";
            this.ribbonGroup4.Name = "ribbonGroup4";
            this.ribbonGroup4.Text = "Download";
            // 
            // OneShotProgramButton
            // 
            this.OneShotProgramButton.Enabled = false;
            this.OneShotProgramButton.LargeImage = ((System.Drawing.Image)(resources.GetObject("OneShotProgramButton.LargeImage")));
            this.OneShotProgramButton.Name = "OneShotProgramButton";
            this.OneShotProgramButton.SmallImage = ((System.Drawing.Image)(resources.GetObject("OneShotProgramButton.SmallImage")));
            this.OneShotProgramButton.Text = global::SPFlash.Properties.Resources.StartProgramming;
            this.OneShotProgramButton.Click += new System.EventHandler(this.OneShotProgramButton_Click);
            // 
            // cyclicProgramRibbonButton
            // 
            this.cyclicProgramRibbonButton.Enabled = false;
            this.cyclicProgramRibbonButton.LargeImage = global::SPFlash.Properties.Resources.Play_Loop_32;
            this.cyclicProgramRibbonButton.Name = "cyclicProgramRibbonButton";
            this.cyclicProgramRibbonButton.SmallImage = global::SPFlash.Properties.Resources.Play_Loop_16;
            this.cyclicProgramRibbonButton.Text = global::SPFlash.Properties.Resources.StartCyclicProgramming;
            this.cyclicProgramRibbonButton.Click += new System.EventHandler(this.CyclicProgramRibbonButtonClick);
            // 
            // optionsRibbonTab
            // 
            this.optionsRibbonTab.Groups.Add(this.ribbonGroup5);
            this.optionsRibbonTab.Groups.Add(this.eraseRibbonGroup);
            this.optionsRibbonTab.Groups.Add(this.programRangeRibbonGroup);
            this.optionsRibbonTab.Name = "optionsRibbonTab";
            this.optionsRibbonTab.Text = "Options";
            // 
            // ribbonGroup5
            // 
            this.ribbonGroup5.Items.Add(this.useVerboseMessagingToggleButton);
            this.ribbonGroup5.Name = "ribbonGroup5";
            this.ribbonGroup5.Text = "General";
            // 
            // useVerboseMessagingToggleButton
            // 
            this.useVerboseMessagingToggleButton.LargeImage = global::SPFlash.Properties.Resources.Notebook_half_full_page_32;
            this.useVerboseMessagingToggleButton.Name = "useVerboseMessagingToggleButton";
            this.useVerboseMessagingToggleButton.SmallImage = global::SPFlash.Properties.Resources.Notebook_half_full_page_16;
            this.useVerboseMessagingToggleButton.Text = "Verbose Messaging";
            this.useVerboseMessagingToggleButton.PressedChanged += new System.EventHandler(this.UseVerboseMessagingToggleButtonPressedChanged);
            // 
            // eraseRibbonGroup
            // 
            this.eraseRibbonGroup.Items.Add(this.performFullEraseToggleButton);
            this.eraseRibbonGroup.Name = "eraseRibbonGroup";
            this.eraseRibbonGroup.Text = "Erase";
            // 
            // performFullEraseToggleButton
            // 
            this.performFullEraseToggleButton.LargeImage = global::SPFlash.Properties.Resources.Full_Erase_32;
            this.performFullEraseToggleButton.Name = "performFullEraseToggleButton";
            this.performFullEraseToggleButton.SmallImage = global::SPFlash.Properties.Resources.Full_Erase_16;
            this.performFullEraseToggleButton.Text = "Perform Full Erase";
            this.performFullEraseToggleButton.PressedChanged += new System.EventHandler(this.PerformFullEraseToggleButtonPressedChanged);
            // 
            // programRangeRibbonGroup
            // 
            this.programRangeRibbonGroup.Items.Add(this.programRangeOnlyRibbonToggleButton);
            this.programRangeRibbonGroup.Items.Add(this.programStartAddressRibbonEditBox);
            this.programRangeRibbonGroup.Items.Add(this.programEndAddressRibbonEditBox);
            this.programRangeRibbonGroup.Name = "programRangeRibbonGroup";
            this.programRangeRibbonGroup.Text = "Programming Range";
            // 
            // programRangeOnlyRibbonToggleButton
            // 
            this.programRangeOnlyRibbonToggleButton.LargeImage = ((System.Drawing.Image)(resources.GetObject("programRangeOnlyRibbonToggleButton.LargeImage")));
            this.programRangeOnlyRibbonToggleButton.Name = "programRangeOnlyRibbonToggleButton";
            this.programRangeOnlyRibbonToggleButton.SmallImage = ((System.Drawing.Image)(resources.GetObject("programRangeOnlyRibbonToggleButton.SmallImage")));
            this.programRangeOnlyRibbonToggleButton.Text = "Define Program Range";
            this.programRangeOnlyRibbonToggleButton.PressedChanged += new System.EventHandler(this.ProgramRangeOnlyRibbonToggleButtonPressedChanged);
            // 
            // programStartAddressRibbonEditBox
            // 
            this.programStartAddressRibbonEditBox.Enabled = false;
            this.programStartAddressRibbonEditBox.Label = "Start block address (hex)";
            this.programStartAddressRibbonEditBox.MaxLength = 16;
            this.programStartAddressRibbonEditBox.Name = "programStartAddressRibbonEditBox";
            this.programStartAddressRibbonEditBox.Text = "0";
            // 
            // programEndAddressRibbonEditBox
            // 
            this.programEndAddressRibbonEditBox.Enabled = false;
            this.programEndAddressRibbonEditBox.GapBeforeTextArea = 4;
            this.programEndAddressRibbonEditBox.Label = "End block address (hex)";
            this.programEndAddressRibbonEditBox.MaxLength = 16;
            this.programEndAddressRibbonEditBox.Name = "programEndAddressRibbonEditBox";
            this.programEndAddressRibbonEditBox.Text = "0";
            // 
            // messagesDataGridView
            // 
            this.messagesDataGridView.AllowUserToAddRows = false;
            this.messagesDataGridView.AllowUserToDeleteRows = false;
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.WhiteSmoke;
            this.messagesDataGridView.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.ControlDark;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.messagesDataGridView.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle2;
            this.messagesDataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.messagesDataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.MessageImageColumn,
            this.MessageTimeStampColumn,
            this.MessageDescriptionColumn});
            this.messagesDataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.messagesDataGridView.GridColor = System.Drawing.SystemColors.ControlLight;
            this.messagesDataGridView.Location = new System.Drawing.Point(0, 152);
            this.messagesDataGridView.Name = "messagesDataGridView";
            this.messagesDataGridView.ReadOnly = true;
            this.messagesDataGridView.RowHeadersVisible = false;
            this.messagesDataGridView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.messagesDataGridView.Size = new System.Drawing.Size(742, 257);
            this.messagesDataGridView.TabIndex = 2;
            this.messagesDataGridView.CellFormatting += new System.Windows.Forms.DataGridViewCellFormattingEventHandler(this.MessagesDataGridViewCellFormatting);
            this.messagesDataGridView.SelectionChanged += new System.EventHandler(this.MessagesDataGridViewSelectionChanged);
            // 
            // MessageImageColumn
            // 
            this.MessageImageColumn.DataPropertyName = "EventImage";
            this.MessageImageColumn.HeaderText = "";
            this.MessageImageColumn.MinimumWidth = 24;
            this.MessageImageColumn.Name = "MessageImageColumn";
            this.MessageImageColumn.ReadOnly = true;
            this.MessageImageColumn.Width = 24;
            // 
            // MessageTimeStampColumn
            // 
            this.MessageTimeStampColumn.DataPropertyName = "TimeStamp";
            this.MessageTimeStampColumn.HeaderText = "Time";
            this.MessageTimeStampColumn.MinimumWidth = 100;
            this.MessageTimeStampColumn.Name = "MessageTimeStampColumn";
            this.MessageTimeStampColumn.ReadOnly = true;
            // 
            // MessageDescriptionColumn
            // 
            this.MessageDescriptionColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.MessageDescriptionColumn.DataPropertyName = "Description";
            this.MessageDescriptionColumn.HeaderText = "Description";
            this.MessageDescriptionColumn.Name = "MessageDescriptionColumn";
            this.MessageDescriptionColumn.ReadOnly = true;
            // 
            // portScanTimer
            // 
            this.portScanTimer.Interval = 1000;
            this.portScanTimer.Tick += new System.EventHandler(this.PortScanTimerTick);
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.notifyIconContextMenuStrip;
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = global::SPFlash.Properties.Resources.ApplicationName;
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.NotifyIconMouseClick);
            // 
            // notifyIconContextMenuStrip
            // 
            this.notifyIconContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openSPFlashToolStripMenuItem,
            this.toolStripSeparator2,
            this.StartCyclicProgrammingToolStripMenuItem,
            this.StartProgrammingToolStripMenuItem,
            this.notifyIconMenuCancel,
            this.toolStripSeparator1,
            this.exitSPFlashToolStripMenuItem});
            this.notifyIconContextMenuStrip.Name = "notifyIconContextMenuStrip";
            this.notifyIconContextMenuStrip.Size = new System.Drawing.Size(211, 126);
            // 
            // openSPFlashToolStripMenuItem
            // 
            this.openSPFlashToolStripMenuItem.Name = "openSPFlashToolStripMenuItem";
            this.openSPFlashToolStripMenuItem.Size = new System.Drawing.Size(210, 22);
            this.openSPFlashToolStripMenuItem.Text = "&Open SPFlash";
            this.openSPFlashToolStripMenuItem.Click += new System.EventHandler(this.OpenSpFlashToolStripMenuItemClick);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(207, 6);
            // 
            // StartCyclicProgrammingToolStripMenuItem
            // 
            this.StartCyclicProgrammingToolStripMenuItem.Image = global::SPFlash.Properties.Resources.Play_Loop_16;
            this.StartCyclicProgrammingToolStripMenuItem.Name = "StartCyclicProgrammingToolStripMenuItem";
            this.StartCyclicProgrammingToolStripMenuItem.Size = new System.Drawing.Size(210, 22);
            this.StartCyclicProgrammingToolStripMenuItem.Text = "Start &Cyclic Programming";
            this.StartCyclicProgrammingToolStripMenuItem.Click += new System.EventHandler(this.StartCyclicProgrammingToolStripMenuItemClick);
            // 
            // StartProgrammingToolStripMenuItem
            // 
            this.StartProgrammingToolStripMenuItem.Image = global::SPFlash.Properties.Resources.PlayHS;
            this.StartProgrammingToolStripMenuItem.Name = "StartProgrammingToolStripMenuItem";
            this.StartProgrammingToolStripMenuItem.Size = new System.Drawing.Size(210, 22);
            this.StartProgrammingToolStripMenuItem.Text = global::SPFlash.Properties.Resources.StartProgramming;
            this.StartProgrammingToolStripMenuItem.Click += new System.EventHandler(this.StartProgrammingToolStripMenuItemClick);
            // 
            // notifyIconMenuCancel
            // 
            this.notifyIconMenuCancel.Image = global::SPFlash.Properties.Resources.CancelImage;
            this.notifyIconMenuCancel.Name = "notifyIconMenuCancel";
            this.notifyIconMenuCancel.Size = new System.Drawing.Size(210, 22);
            this.notifyIconMenuCancel.Text = "&Cancel Programming";
            this.notifyIconMenuCancel.Click += new System.EventHandler(this.NotifyIconMenuCancelClick);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(207, 6);
            // 
            // exitSPFlashToolStripMenuItem
            // 
            this.exitSPFlashToolStripMenuItem.Name = "exitSPFlashToolStripMenuItem";
            this.exitSPFlashToolStripMenuItem.Size = new System.Drawing.Size(210, 22);
            this.exitSPFlashToolStripMenuItem.Text = "E&xit SPFlash";
            this.exitSPFlashToolStripMenuItem.Click += new System.EventHandler(this.ExitButton_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(742, 432);
            this.Controls.Add(this.messagesDataGridView);
            this.Controls.Add(this.ribbonBar);
            this.Controls.Add(this.statusBar);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(750, 437);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SPFlash";
            this.VisualStyleHolder = C1.Win.C1Ribbon.VisualStyle.Office2007Blue;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1FormClosing);
            this.Load += new System.EventHandler(this.Form1Load);
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.SizeChanged += new System.EventHandler(this.Form1_SizeChanged);
            ((System.ComponentModel.ISupportInitialize)(this.statusBar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ribbonBar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.messagesDataGridView)).EndInit();
            this.notifyIconContextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}

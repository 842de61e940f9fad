/*
 * Runs a Windows Forms tool that writes a firmware file to a UE9 (its Comm or Control processor)
 * or to a U3 through the UD driver, and reads back the device's version numbers. The Program
 * button picks the target from the file name's prefix, checks the file and the IP address, sets
 * the programming flag and starts one of three worker threads; Get Version Numbers starts another
 * worker. Each programming worker checks for other processes holding the driver and for duplicate
 * devices, connects, compares device and file versions, runs the serial-number authorization,
 * programs, waits out the reset and reconnects to confirm the new version. Results travel through
 * the shared static ErrorCode.lastError and the errorAppend field. Workers change controls through
 * the Invoke-based setters and clear the programming flag themselves when they end.
 */
namespace VelleTor
{
	using System;
	using System.Drawing;
	using System.IO;
	using System.Threading;
	using System.Text;
	using System.Windows.Forms;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Summary description for VelleTor.
	/// </summary>
	public class VelleTor : System.Windows.Forms.Form
	{
		const bool InternalUse = false;

		//serial # stuff   comparing to serial number on device
		public static uint U3_SERIAL_CHECK = 320014082;
		/// <summary>
		/// isAuthorized applies the firmware-version gate and the hash comparison only to serial
		/// numbers at or above the CHECK value for the product; an in-range serial below it is
		/// accepted with no further test.
		/// </summary>
		public static uint UE9_SERIAL_CHECK = 272260244;
		/// <summary>
		/// A device reporting exactly the DEFAULT serial for its product is refused with
		/// DEVICENOTAUTHORIZED, even though the UE9 value lies inside SERIAL_MIN to SERIAL_MAX.
		/// </summary>
		public static uint U3_SERIAL_DEFAULT = 4294967295;
		public static uint UE9_SERIAL_DEFAULT = 269000009;
		/// <summary>
		/// Version thresholds for isAuthorized: with a serial at or above the CHECK value, a device
		/// below this version is accepted as it is, unless the file is newer than the threshold,
		/// which is refused; a device at or above it must pass the hash test.
		/// </summary>
		public static double U3_FIRMWARE_CHECK = 1.35;
		public static double UE9_FIRMWARE_CHECK = 1.73;
		/// <summary>
		/// Inclusive range a serial must fall in before any other authorization test; for example
		/// 199999999 is refused with DEVICENOTAUTHORIZED.
		/// </summary>
		public static uint SERIAL_MIN = 200000000;
		public static uint SERIAL_MAX = 999999999;

		//current version of the program
		public static double VELLETOR_VERSION = 1.18;

		//the UE9's TCP port
		public const int UE9_PORT = 52360;

		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.Label fileLabel;
		private System.Windows.Forms.Label ipAddressLabel;
		private System.Windows.Forms.RadioButton controlRadioButton;
		private System.Windows.Forms.Button browseButton;
		private System.Windows.Forms.Button sendButton;
		private System.Windows.Forms.RadioButton commRadioButton;
		private System.Windows.Forms.TextBox fileTextBox;
		private System.Windows.Forms.Label statusLabel;

		//the ip address to send to
		private string ipAddress;
		//the filename to send
		private string fileName;
		private System.Windows.Forms.Label localIDLabel;
		private System.Windows.Forms.NumericUpDown localIDBox;
		private System.Windows.Forms.GroupBox sendGroupBox;
		private System.Windows.Forms.RadioButton usbButton;
		private System.Windows.Forms.RadioButton ethernetButton;
		private System.Windows.Forms.GroupBox programChipBox;
		private System.Windows.Forms.TextBox statusBox;
		private System.Windows.Forms.TextBox ip1TextBox;
		private System.Windows.Forms.TextBox ip2TextBox;
		private System.Windows.Forms.TextBox ip3TextBox;
		private System.Windows.Forms.TextBox ip4TextBox;

		/// <summary>
		/// The file being programmed, set by sendButton_Click before a worker starts; the workers
		/// and the version helpers parse its Name for the file's version and hand it to the program
		/// objects.
		/// </summary>
		private FileInfo sendFile;
	
		private System.Windows.Forms.LinkLabel LabjackLink;
		private System.Windows.Forms.CheckBox localIDCheckBox;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label drvVerLabel;
		private System.Windows.Forms.Button versionsButton;
		private System.Windows.Forms.GroupBox verGroupBox;
		private System.Windows.Forms.RadioButton u3RadioButton;
		private System.Windows.Forms.TextBox versionBox;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Label drvVer;
		private System.Windows.Forms.Label ffOnlyText;

		//bool when programming is in progress
		private bool programming = false;
		private Label downloadLabel1;
		private Label downloadLabel2;

		/// <summary>
		/// Extra error detail gathered by the version helpers and by the program objects' errorMsg;
		/// the workers put it below the error text in the status box, and sendButton_Click clears
		/// it for each run.
		/// </summary>
		private string errorAppend = "";

		/// <summary>
		/// Answer to the last standard message box, written by showMessageBox on the window's
		/// thread and read by a worker right after asking; moreInit starts it at No.
		/// </summary>
		private DialogResult dialRes;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public VelleTor()
		{
			// InitializeComponent must run first, because moreInit writes into the drvVer label
			// that it creates.
			InitializeComponent();
			moreInit();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager myResources = new System.Resources.ResourceManager(typeof(VelleTor));
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.browseButton = new System.Windows.Forms.Button();
			this.fileTextBox = new System.Windows.Forms.TextBox();
			this.fileLabel = new System.Windows.Forms.Label();
			this.ip1TextBox = new System.Windows.Forms.TextBox();
			this.ipAddressLabel = new System.Windows.Forms.Label();
			this.sendButton = new System.Windows.Forms.Button();
			this.commRadioButton = new System.Windows.Forms.RadioButton();
			this.controlRadioButton = new System.Windows.Forms.RadioButton();
			this.statusLabel = new System.Windows.Forms.Label();
			this.localIDLabel = new System.Windows.Forms.Label();
			this.localIDBox = new System.Windows.Forms.NumericUpDown();
			this.sendGroupBox = new System.Windows.Forms.GroupBox();
			this.ffOnlyText = new System.Windows.Forms.Label();
			this.ethernetButton = new System.Windows.Forms.RadioButton();
			this.usbButton = new System.Windows.Forms.RadioButton();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.ip4TextBox = new System.Windows.Forms.TextBox();
			this.ip3TextBox = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.ip2TextBox = new System.Windows.Forms.TextBox();
			this.localIDCheckBox = new System.Windows.Forms.CheckBox();
			this.programChipBox = new System.Windows.Forms.GroupBox();
			this.u3RadioButton = new System.Windows.Forms.RadioButton();
			this.statusBox = new System.Windows.Forms.TextBox();
			this.LabjackLink = new System.Windows.Forms.LinkLabel();
			this.downloadLabel1 = new System.Windows.Forms.Label();
			this.downloadLabel2 = new System.Windows.Forms.Label();
			this.drvVerLabel = new System.Windows.Forms.Label();
			this.versionsButton = new System.Windows.Forms.Button();
			this.verGroupBox = new System.Windows.Forms.GroupBox();
			this.versionBox = new System.Windows.Forms.TextBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.drvVer = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.localIDBox)).BeginInit();
			this.sendGroupBox.SuspendLayout();
			this.programChipBox.SuspendLayout();
			this.verGroupBox.SuspendLayout();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.Filter = "All files (*.*)|*.*";
			this.openFileDialog1.InitialDirectory = "upgradefiles";
			this.openFileDialog1.RestoreDirectory = true;
			// 
			// browseButton
			// 
			this.browseButton.BackColor = System.Drawing.Color.Gray;
			this.browseButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.browseButton.ForeColor = System.Drawing.Color.White;
			this.browseButton.Location = new System.Drawing.Point(488, 16);
			this.browseButton.Name = "browseButton";
			this.browseButton.Size = new System.Drawing.Size(75, 24);
			this.browseButton.TabIndex = 0;
			this.browseButton.Text = "Browse";
			this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
			// 
			// fileTextBox
			// 
			this.fileTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left)));
			this.fileTextBox.Location = new System.Drawing.Point(64, 16);
			this.fileTextBox.Name = "fileTextBox";
			this.fileTextBox.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.fileTextBox.Size = new System.Drawing.Size(408, 20);
			this.fileTextBox.TabIndex = 2;
			this.fileTextBox.Text = "";
			this.fileTextBox.TextChanged += new System.EventHandler(this.fileTextBox_TextChanged);
			// 
			// fileLabel
			// 
			this.fileLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.fileLabel.ForeColor = System.Drawing.Color.Red;
			this.fileLabel.Location = new System.Drawing.Point(16, 16);
			this.fileLabel.Name = "fileLabel";
			this.fileLabel.Size = new System.Drawing.Size(48, 20);
			this.fileLabel.TabIndex = 3;
			this.fileLabel.Text = "File";
			this.fileLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// ip1TextBox
			// 
			this.ip1TextBox.Enabled = false;
			this.ip1TextBox.Location = new System.Drawing.Point(232, 88);
			this.ip1TextBox.MaxLength = 3;
			this.ip1TextBox.Name = "ip1TextBox";
			this.ip1TextBox.Size = new System.Drawing.Size(32, 20);
			this.ip1TextBox.TabIndex = 10;
			this.ip1TextBox.Text = "209";
			// 
			// ipAddressLabel
			// 
			this.ipAddressLabel.Enabled = false;
			this.ipAddressLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.ipAddressLabel.ForeColor = System.Drawing.Color.Black;
			this.ipAddressLabel.Location = new System.Drawing.Point(32, 88);
			this.ipAddressLabel.Name = "ipAddressLabel";
			this.ipAddressLabel.Size = new System.Drawing.Size(72, 20);
			this.ipAddressLabel.TabIndex = 5;
			this.ipAddressLabel.Text = "IP Address:";
			this.ipAddressLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// sendButton
			// 
			this.sendButton.BackColor = System.Drawing.Color.Gray;
			this.sendButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.sendButton.ForeColor = System.Drawing.Color.White;
			this.sendButton.Location = new System.Drawing.Point(488, 48);
			this.sendButton.Name = "sendButton";
			this.sendButton.Size = new System.Drawing.Size(75, 24);
			this.sendButton.TabIndex = 1;
			this.sendButton.Text = "Program";
			this.sendButton.Click += new System.EventHandler(this.sendButton_Click);
			// 
			// commRadioButton
			// 
			this.commRadioButton.Checked = true;
			this.commRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.commRadioButton.ForeColor = System.Drawing.Color.Black;
			this.commRadioButton.Location = new System.Drawing.Point(8, 16);
			this.commRadioButton.Name = "commRadioButton";
			this.commRadioButton.Size = new System.Drawing.Size(88, 20);
			this.commRadioButton.TabIndex = 10;
			this.commRadioButton.TabStop = true;
			this.commRadioButton.Text = "UE9 Comm.";
			this.commRadioButton.CheckedChanged += new System.EventHandler(this.commRadioButton_CheckedChanged);
			// 
			// controlRadioButton
			// 
			this.controlRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.controlRadioButton.ForeColor = System.Drawing.Color.Black;
			this.controlRadioButton.Location = new System.Drawing.Point(112, 16);
			this.controlRadioButton.Name = "controlRadioButton";
			this.controlRadioButton.Size = new System.Drawing.Size(88, 20);
			this.controlRadioButton.TabIndex = 11;
			this.controlRadioButton.Text = "UE9 Control";
			this.controlRadioButton.CheckedChanged += new System.EventHandler(this.controlRadioButton_CheckedChanged);
			// 
			// statusLabel
			// 
			this.statusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.statusLabel.ForeColor = System.Drawing.Color.Red;
			this.statusLabel.Location = new System.Drawing.Point(16, 40);
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Size = new System.Drawing.Size(48, 20);
			this.statusLabel.TabIndex = 9;
			this.statusLabel.Text = "Status";
			this.statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// localIDLabel
			// 
			this.localIDLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.localIDLabel.ForeColor = System.Drawing.Color.Black;
			this.localIDLabel.Location = new System.Drawing.Point(32, 40);
			this.localIDLabel.Name = "localIDLabel";
			this.localIDLabel.Size = new System.Drawing.Size(56, 20);
			this.localIDLabel.TabIndex = 13;
			this.localIDLabel.Text = "Local ID:";
			this.localIDLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// localIDBox
			// 
			this.localIDBox.Enabled = false;
			this.localIDBox.Location = new System.Drawing.Point(96, 40);
			this.localIDBox.Maximum = new System.Decimal(new int[] {
																	   255,
																	   0,
																	   0,
																	   0});
			this.localIDBox.Name = "localIDBox";
			this.localIDBox.Size = new System.Drawing.Size(56, 20);
			this.localIDBox.TabIndex = 5;
			// 
			// sendGroupBox
			// 
			this.sendGroupBox.Controls.Add(this.ffOnlyText);
			this.sendGroupBox.Controls.Add(this.ethernetButton);
			this.sendGroupBox.Controls.Add(this.usbButton);
			this.sendGroupBox.Controls.Add(this.label3);
			this.sendGroupBox.Controls.Add(this.label2);
			this.sendGroupBox.Controls.Add(this.ip1TextBox);
			this.sendGroupBox.Controls.Add(this.ip4TextBox);
			this.sendGroupBox.Controls.Add(this.ipAddressLabel);
			this.sendGroupBox.Controls.Add(this.ip3TextBox);
			this.sendGroupBox.Controls.Add(this.label1);
			this.sendGroupBox.Controls.Add(this.ip2TextBox);
			this.sendGroupBox.Controls.Add(this.localIDBox);
			this.sendGroupBox.Controls.Add(this.localIDLabel);
			this.sendGroupBox.Controls.Add(this.localIDCheckBox);
			this.sendGroupBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.sendGroupBox.ForeColor = System.Drawing.Color.Red;
			this.sendGroupBox.Location = new System.Drawing.Point(16, 224);
			this.sendGroupBox.Name = "sendGroupBox";
			this.sendGroupBox.Size = new System.Drawing.Size(288, 120);
			this.sendGroupBox.TabIndex = 20;
			this.sendGroupBox.TabStop = false;
			this.sendGroupBox.Text = "Connect by";
			// 
			// ffOnlyText
			// 
			this.ffOnlyText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.ffOnlyText.ForeColor = System.Drawing.Color.Red;
			this.ffOnlyText.Location = new System.Drawing.Point(160, 16);
			this.ffOnlyText.Name = "ffOnlyText";
			this.ffOnlyText.Size = new System.Drawing.Size(120, 20);
			this.ffOnlyText.TabIndex = 37;
			this.ffOnlyText.Text = "USB first found only";
			this.ffOnlyText.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.ffOnlyText.Visible = false;
			// 
			// ethernetButton
			// 
			this.ethernetButton.ForeColor = System.Drawing.Color.Black;
			this.ethernetButton.Location = new System.Drawing.Point(8, 64);
			this.ethernetButton.Name = "ethernetButton";
			this.ethernetButton.Size = new System.Drawing.Size(72, 24);
			this.ethernetButton.TabIndex = 6;
			this.ethernetButton.Text = "Ethernet";
			this.ethernetButton.CheckedChanged += new System.EventHandler(this.ethernetButton_CheckedChanged);
			// 
			// usbButton
			// 
			this.usbButton.Checked = true;
			this.usbButton.ForeColor = System.Drawing.Color.Black;
			this.usbButton.Location = new System.Drawing.Point(8, 16);
			this.usbButton.Name = "usbButton";
			this.usbButton.Size = new System.Drawing.Size(56, 24);
			this.usbButton.TabIndex = 3;
			this.usbButton.TabStop = true;
			this.usbButton.Text = "USB";
			this.usbButton.CheckedChanged += new System.EventHandler(this.usbButton_CheckedChanged);
			// 
			// label3
			// 
			this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label3.ForeColor = System.Drawing.Color.Black;
			this.label3.Location = new System.Drawing.Point(224, 88);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(8, 23);
			this.label3.TabIndex = 36;
			this.label3.Text = ".";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label2.ForeColor = System.Drawing.Color.Black;
			this.label2.Location = new System.Drawing.Point(184, 88);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(8, 23);
			this.label2.TabIndex = 35;
			this.label2.Text = ".";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// ip4TextBox
			// 
			this.ip4TextBox.Enabled = false;
			this.ip4TextBox.Location = new System.Drawing.Point(112, 88);
			this.ip4TextBox.MaxLength = 3;
			this.ip4TextBox.Name = "ip4TextBox";
			this.ip4TextBox.Size = new System.Drawing.Size(32, 20);
			this.ip4TextBox.TabIndex = 7;
			this.ip4TextBox.Text = "192";
			// 
			// ip3TextBox
			// 
			this.ip3TextBox.Enabled = false;
			this.ip3TextBox.Location = new System.Drawing.Point(152, 88);
			this.ip3TextBox.MaxLength = 3;
			this.ip3TextBox.Name = "ip3TextBox";
			this.ip3TextBox.Size = new System.Drawing.Size(32, 20);
			this.ip3TextBox.TabIndex = 8;
			this.ip3TextBox.Text = "168";
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label1.ForeColor = System.Drawing.Color.Black;
			this.label1.Location = new System.Drawing.Point(144, 88);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(8, 23);
			this.label1.TabIndex = 34;
			this.label1.Text = ".";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// ip2TextBox
			// 
			this.ip2TextBox.Enabled = false;
			this.ip2TextBox.Location = new System.Drawing.Point(192, 88);
			this.ip2TextBox.MaxLength = 3;
			this.ip2TextBox.Name = "ip2TextBox";
			this.ip2TextBox.Size = new System.Drawing.Size(32, 20);
			this.ip2TextBox.TabIndex = 9;
			this.ip2TextBox.Text = "1";
			// 
			// localIDCheckBox
			// 
			this.localIDCheckBox.Checked = true;
			this.localIDCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.localIDCheckBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.localIDCheckBox.ForeColor = System.Drawing.Color.Black;
			this.localIDCheckBox.Location = new System.Drawing.Point(168, 40);
			this.localIDCheckBox.Name = "localIDCheckBox";
			this.localIDCheckBox.Size = new System.Drawing.Size(104, 20);
			this.localIDCheckBox.TabIndex = 4;
			this.localIDCheckBox.Text = "Use first found";
			this.localIDCheckBox.CheckedChanged += new System.EventHandler(this.localIDCheckBox_CheckedChanged);
			// 
			// programChipBox
			// 
			this.programChipBox.Controls.Add(this.u3RadioButton);
			this.programChipBox.Controls.Add(this.controlRadioButton);
			this.programChipBox.Controls.Add(this.commRadioButton);
			this.programChipBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.programChipBox.ForeColor = System.Drawing.Color.Red;
			this.programChipBox.Location = new System.Drawing.Point(16, 176);
			this.programChipBox.Name = "programChipBox";
			this.programChipBox.Size = new System.Drawing.Size(288, 48);
			this.programChipBox.TabIndex = 21;
			this.programChipBox.TabStop = false;
			this.programChipBox.Text = "Target processor";
			// 
			// u3RadioButton
			// 
			this.u3RadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.u3RadioButton.ForeColor = System.Drawing.Color.Black;
			this.u3RadioButton.Location = new System.Drawing.Point(216, 16);
			this.u3RadioButton.Name = "u3RadioButton";
			this.u3RadioButton.Size = new System.Drawing.Size(48, 20);
			this.u3RadioButton.TabIndex = 12;
			this.u3RadioButton.Text = "U3";
			this.u3RadioButton.CheckedChanged += new System.EventHandler(this.u3RadioButton_CheckedChanged);
			// 
			// statusBox
			// 
			this.statusBox.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(239)), ((System.Byte)(239)), ((System.Byte)(239)));
			this.statusBox.Location = new System.Drawing.Point(64, 40);
			this.statusBox.Multiline = true;
			this.statusBox.Name = "statusBox";
			this.statusBox.ReadOnly = true;
			this.statusBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.statusBox.Size = new System.Drawing.Size(408, 60);
			this.statusBox.TabIndex = 27;
			this.statusBox.Text = "Press Program to begin";
			// 
			// LabjackLink
			// 
			this.LabjackLink.Location = new System.Drawing.Point(384, 152);
			this.LabjackLink.Name = "LabjackLink";
			this.LabjackLink.Size = new System.Drawing.Size(160, 20);
			this.LabjackLink.TabIndex = 9;
			this.LabjackLink.TabStop = true;
			this.LabjackLink.Text = "Firmware Upgrade Files";
			this.LabjackLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LabjackLink_LinkClicked);
			// 
			// downloadLabel1
			// 
			this.downloadLabel1.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(239)), ((System.Byte)(239)), ((System.Byte)(239)));
			this.downloadLabel1.Location = new System.Drawing.Point(32, 152);
			this.downloadLabel1.Name = "downloadLabel1";
			this.downloadLabel1.Size = new System.Drawing.Size(352, 20);
			this.downloadLabel1.TabIndex = 32;
			this.downloadLabel1.Text = "download the latest firmware upgrade files, click on the following link: ";
			// 
			// downloadLabel2
			// 
			this.downloadLabel2.Location = new System.Drawing.Point(32, 128);
			this.downloadLabel2.Name = "downloadLabel2";
			this.downloadLabel2.Size = new System.Drawing.Size(512, 20);
			this.downloadLabel2.TabIndex = 33;
			this.downloadLabel2.Text = "Download any desired upgrades and save them in the \\VelleTor\\upgradefiles\\ fo" +
				"lder.  To";
			this.downloadLabel2.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// drvVerLabel
			// 
			this.drvVerLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.drvVerLabel.ForeColor = System.Drawing.Color.Red;
			this.drvVerLabel.Location = new System.Drawing.Point(16, 104);
			this.drvVerLabel.Name = "drvVerLabel";
			this.drvVerLabel.Size = new System.Drawing.Size(88, 20);
			this.drvVerLabel.TabIndex = 35;
			this.drvVerLabel.Text = "Driver Version :";
			this.drvVerLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// versionsButton
			// 
			this.versionsButton.BackColor = System.Drawing.Color.Gray;
			this.versionsButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.versionsButton.ForeColor = System.Drawing.Color.White;
			this.versionsButton.Location = new System.Drawing.Point(40, 16);
			this.versionsButton.Name = "versionsButton";
			this.versionsButton.Size = new System.Drawing.Size(144, 24);
			this.versionsButton.TabIndex = 13;
			this.versionsButton.Text = "Get Version Numbers";
			this.versionsButton.Click += new System.EventHandler(this.versionsButton_Click);
			// 
			// verGroupBox
			// 
			this.verGroupBox.Controls.Add(this.versionBox);
			this.verGroupBox.Controls.Add(this.versionsButton);
			this.verGroupBox.Location = new System.Drawing.Point(320, 176);
			this.verGroupBox.Name = "verGroupBox";
			this.verGroupBox.Size = new System.Drawing.Size(224, 168);
			this.verGroupBox.TabIndex = 23;
			this.verGroupBox.TabStop = false;
			// 
			// versionBox
			// 
			this.versionBox.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(239)), ((System.Byte)(239)), ((System.Byte)(239)));
			this.versionBox.Location = new System.Drawing.Point(16, 48);
			this.versionBox.Multiline = true;
			this.versionBox.Name = "versionBox";
			this.versionBox.ReadOnly = true;
			this.versionBox.Size = new System.Drawing.Size(190, 100);
			this.versionBox.TabIndex = 14;
			this.versionBox.Text = "";
			this.versionBox.WordWrap = false;
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(239)), ((System.Byte)(239)), ((System.Byte)(239)));
			this.panel1.Controls.Add(this.drvVer);
			this.panel1.Controls.Add(this.fileLabel);
			this.panel1.Controls.Add(this.verGroupBox);
			this.panel1.Controls.Add(this.fileTextBox);
			this.panel1.Controls.Add(this.sendButton);
			this.panel1.Controls.Add(this.programChipBox);
			this.panel1.Controls.Add(this.statusBox);
			this.panel1.Controls.Add(this.browseButton);
			this.panel1.Controls.Add(this.LabjackLink);
			this.panel1.Controls.Add(this.sendGroupBox);
			this.panel1.Controls.Add(this.downloadLabel1);
			this.panel1.Controls.Add(this.downloadLabel2);
			this.panel1.Controls.Add(this.statusLabel);
			this.panel1.Controls.Add(this.drvVerLabel);
			this.panel1.Location = new System.Drawing.Point(5, 5);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(579, 355);
			this.panel1.TabIndex = 36;
			// 
			// drvVer
			// 
			this.drvVer.Location = new System.Drawing.Point(112, 104);
			this.drvVer.Name = "drvVer";
			this.drvVer.Size = new System.Drawing.Size(80, 20);
			this.drvVer.TabIndex = 36;
			this.drvVer.Text = "0.000";
			this.drvVer.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// VelleTor
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.Black;
			this.ClientSize = new System.Drawing.Size(590, 364);
			this.Controls.Add(this.panel1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Icon = ((System.Drawing.Icon)(myResources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "VelleTor";
			this.Text = "LJ Self Upgrade V1.18";
			((System.ComponentModel.ISupportInitialize)(this.localIDBox)).EndInit();
			this.sendGroupBox.ResumeLayout(false);
			this.programChipBox.ResumeLayout(false);
			this.verGroupBox.ResumeLayout(false);
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Application.Run blocks until the form closes; STAThread is needed for the dialogs
			// and message boxes the form opens.
			Application.Run(new VelleTor());
		}

		private int moreInit()
		{
			double drvV = 0.0;
			dialRes = DialogResult.No;
			try
			{
				// If the driver cannot report its version, the form still opens, but drvVer keeps
				// its designer text of 0.000 and the thread culture is left unchanged.
				drvV = LabJack.LabJackUD.LJUD.GetDriverVersion();
			}
			catch
			{
				MessageBox.Show("Error getting the driver version.");
				return -1;				
			}

			drvVer.Text = string.Format("{0:f3}", drvV); //print out rounded to three decimal places
			// The window's thread uses en-US so version strings are formatted and parsed with a
			// dot; each worker sets the same culture itself, because a new thread starts with the
			// system culture, not this one.
			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-us");

			return 0;
		}


		private void browseButton_Click(object sender, System.EventArgs e)
		{			
			// Picking a file also preselects a target radio by case-sensitive prefix, testing U3
			// first, then UE9comm, then UE9control; sendButton_Click classifies the name again
			// without regard to case and sets the radios itself.
			if(openFileDialog1.ShowDialog() == DialogResult.OK)
			{
				fileName = openFileDialog1.FileName;
				// Setting the text raises fileTextBox_TextChanged, which disables the target
				// radios before the Checked changes below, so a U3 choice lands in the disabled
				// branch of u3RadioButton_CheckedChanged.
				fileTextBox.Text = fileName;
				FileInfo fileChosen = new FileInfo(fileName);

				if(fileChosen.Name.Length >= 2)
				{
					if(fileChosen.Name.Substring(0, 2) == "U3")
					{
						commRadioButton.Checked = false;
						controlRadioButton.Checked = false;
						u3RadioButton.Checked = true;
					}
					else if(fileChosen.Name.Length >= 7)
					{
						if(fileChosen.Name.Substring(0, 7) == "UE9comm")
						{
							commRadioButton.Checked = true;
							controlRadioButton.Checked = false;
							u3RadioButton.Checked = false;
						}
						else if(fileChosen.Name.Length >= 10)
						{
							if(fileChosen.Name.Substring(0, 10) == "UE9control")
							{
								commRadioButton.Checked = false;
								controlRadioButton.Checked = true;
								u3RadioButton.Checked = false;
							}
						}
					}
				}
			}
		}

		private void fileTextBox_TextChanged(object sender, System.EventArgs e)
		{
			// An empty path re-enables the target radios so a device can be chosen for Get Version
			// Numbers; any text disables them, since the file name then decides the target. The
			// enabled test keeps each keystroke from repeating the disable work.
			if(fileTextBox.Text == "")
			{
				enableTargetProcessor(true);
			}
			else if(this.isTargetProcessorEnabled())
			{
				this.enableTargetProcessor(false);
			}
		}

		//enable or disable the target processor radio buttons
		private void enableTargetProcessor(bool enable)
		{
			// With the radios disabled, or with any target but U3, the local ID controls are
			// locked to first found; only an enabled and checked U3 radio leaves the Use first
			// found box usable.
			commRadioButton.Enabled = enable;
			controlRadioButton.Enabled = enable;
			u3RadioButton.Enabled = enable;

			// setUSB(true) disables all three local ID controls, then the checkbox and label are
			// turned back on, so the number box stays off until the user clears Use first found.
			if(u3RadioButton.Enabled && u3RadioButton.Checked)
			{
				this.setUSB(true);
				this.localIDCheckBox.Enabled = true;
				this.ffOnlyText.Visible = false;
                this.localIDLabel.Enabled = true;
				
			}
			else
			{
				// setUSB(false) runs before the checkbox is checked; checking it then raises
				// localIDCheckBox_CheckedChanged, which disables the number box, and the checkbox
				// itself is disabled last.
				this.setUSB(false);
				this.localIDCheckBox.Checked = true;
				this.localIDCheckBox.Enabled = false;
				this.ffOnlyText.Visible = true;
			    this.localIDLabel.Enabled = false;
			}
		}

		private bool isTargetProcessorEnabled()
		{
			// True only when all three target radios are enabled, which enableTargetProcessor
			// keeps in step, so it holds while the file path is empty.
			if( commRadioButton.Enabled && controlRadioButton.Enabled && u3RadioButton.Enabled)
				return true;
			else
				return false;
		}

		private void sendButton_Click(object sender, System.EventArgs e)
		{
			ErrorCode.lastError = 0;
			fileName = fileTextBox.Text;
			ipAddress = "";
			int prog;
			// The programming flag turns a click during a running worker into a no-op; it is set
			// just before a thread starts and cleared by that worker.
			if(programming)
				return;

			setVersionBox("");
			errorAppend = "";

			if(fileName.Length == 0)
			{
				MessageBox.Show("Please enter a fileName.");
				return;
			}

			FileInfo ljfile = new FileInfo(fileName);

			try
			{
				// The name is classified without regard to case into prog 0 for UE9comm, 1 for
				// UE9control and 2 for the U3 firmware prefixes; every other name throws the
				// marker message no good.
				if(ljfile.Name.Length >= 2)
				{
					if(ljfile.Name.Length >= 7)
					{
						if(String.Compare(ljfile.Name.Substring(0,7), "UE9comm", true) == 0)
						{
							prog = 0;
						}
						else if(ljfile.Name.Length >= 10)
						{
							// A name of exactly U3firmware matches the first compare and stops
							// there, but any other ten-character name reaches Substring(0, 11),
							// throws ArgumentOutOfRangeException, and the catch then also puts
							// that exception in the status box.
							if(String.Compare(ljfile.Name.Substring(0,10), "UE9control", true) == 0)
							{
								prog = 1;
							}
							else if( (String.Compare(ljfile.Name.Substring(0,10), "U3firmware", true) == 0) || (String.Compare(ljfile.Name.Substring(0,11), "U3Afirmware", true) == 0) || (String.Compare(ljfile.Name.Substring(0,11), "U3Bfirmware", true) == 0) || (String.Compare(ljfile.Name.Substring(0,11), "U3Cfirmware", true) == 0))
							{
								prog = 2;
							}
							else
							{
								throw new Exception("no good");
							}
						}
						else
						{
							throw new Exception("no good");
						}
					}
					else
					{
						throw new Exception("no good");
					}
				}
				else
				{
					throw new Exception("no good");
				}
			}
			catch(Exception er)
			{
				// Every rejected name shows this box; only an exception other than the no good
				// marker also writes its details to the status box.
				MessageBox.Show("Please select a valid file.  Current file selected is " + ljfile.Name + ".\nValid file names begin with UE9comm, UE9control, U3firmware, U3Afirmware, U3Bfirmware and U3Cfirmware and are not case sensitive.");
				if(er.Message != "no good")
				{
					setStatusBox("Error: Invalid filename\r\n" + er.ToString());
				}
				return;
			}

			// For Ethernet, ipToString both checks the four boxes and stores the dotted address in
			// ipAddress, which the UE9 workers read; on a bad box it has already shown its own
			// message.
			if(ethernetButton.Checked)//if ethernet was chosen, check the IP address to make sure it's valid
			{
				if(ipToString(ip1TextBox.Text, ip2TextBox.Text, ip3TextBox.Text, ip4TextBox.Text) != 0)
				{
					return;
				}
			}


			sendFile = new FileInfo(fileName);
			// FileInfo only builds a path and Exists checks the disk; sendFile must be set before
			// the thread starts because the worker reads it.
			if(!sendFile.Exists)
			{
				MessageBox.Show("Please choose a file that exists.");
				return;
			}
			else
			{
				if(ErrorCode.lastError == ErrorCode.NOERROR)
				{
					Thread t;
						
					// The flag and the disabled buttons are set on this thread before the worker
					// starts, so no second run or version query can begin in between.
					programming = true;

					EnableVerProgButtons(false);

					if(prog == 0)
					{
						commRadioButton.Checked = true;
						controlRadioButton.Checked = false;
						u3RadioButton.Checked = false;
						//disable the connect by buttons
						this.enableConnectBy(false);

						// The worker runs off the window's thread and changes controls through the
						// Invoke-based setters; the radios are set just before so the display
						// matches the chosen file.
						t = new Thread(new ThreadStart(this.sendComm));
						t.Start();
					}
					if(prog == 1)
					{
						commRadioButton.Checked = false;
						controlRadioButton.Checked = true;
						u3RadioButton.Checked = false;
						//disable the connect by buttons
						this.enableConnectBy(false);

						t = new Thread(new ThreadStart(this.sendControl));
						t.Start();
					}
					if(prog == 2)
					{
						commRadioButton.Checked = false;
						controlRadioButton.Checked = false;
						u3RadioButton.Checked = true;
						//disable the connect by buttons
						this.enableConnectBy(false);

						t = new Thread(new ThreadStart(this.sendU3));
						t.Start();
					}
				}
			}

			try
			{
				Thread.Sleep(500);
			}
			catch (Exception ex)
			{
				ex.ToString();
			}
		}

		//returns true if the DLL is in use by another process
		private bool dllCheck()
		{
			// Returns true only when another process has the driver loaded, and then restores the
			// buttons, the connect-by controls and the programming flag itself, so the caller only
			// returns. A false result with a message, such as the warning when processes cannot be
			// inspected, is shown and programming goes on.
			string processStr = "";
			setStatusBox("Checking for other processes using the UD driver...");
			if(isDLLInUse( ref processStr))
			{
				showMessageBox(processStr, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				EnableVerProgButtons(true);
				enableConnectBy(true);
				programming = false;
				setStatusBox("Programming cancelled - Close other programs using the UD driver and try programming again.");
				return true;
			}
			else
			{
				if(processStr != "")
				{
					showMessageBox(processStr, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			return false;
		}

		/// <summary>
		/// Checks if more than one device of the prodID and localID exists
		/// </summary>
		/// <param name="prodID">The product ID of the device</param>
		/// <param name="localID">
		///		If localID is less than 0, checks for more than one device of prodID.
		///		Otherwise checks for more than one device of prodID and localID
		/// </param>
		/// <returns></returns>
		private int checkForMultipleDevices(int prodID, int localID)
		{
			// The three arrays are sized to MAX_NUM_DEVICES for ListAll to fill; only the first
			// numDevices entries are read.
			int numDevices = 0;
			int[] serialNumbers = new int[LJUD_Constants.MAX_NUM_DEVICES];
			int[] localIDs = new int[LJUD_Constants.MAX_NUM_DEVICES];
			double[] powerSupply = new double[LJUD_Constants.MAX_NUM_DEVICES];
			int numMatchingLocalIDs = 0;
			try
			{
				// Devices are listed over USB only, whatever connection the user picked.
				LabJack.LabJackUD.LJUD.ListAll((LabJack.LabJackUD.LJUD.DEVICE)prodID, 
				                               LabJack.LabJackUD.LJUD.CONNECTION.USB, 
				                               ref numDevices, 
				                               serialNumbers, 
				                               localIDs, 
				                               powerSupply);
				// A local ID of zero or more counts devices sharing it, so two with the same ID
				// return 121 while devices with other IDs do not matter; otherwise more than one
				// device of the product fails. Finding no device passes, and the later connect
				// reports it.
				if(localID >= 0)   //check for multiple devices of prod + local ID
				{
					for(int i = 0; i < numDevices; i++)
					{
						if(localIDs[i] == localID)
						{
							numMatchingLocalIDs++;
						}
					}
					if(numMatchingLocalIDs > 1)
					{
						return 121; //more than one device with this local ID
					}
				}
				else if(numDevices > 1) //check for multiple devices of prodID
				{
					return ErrorCode.MULTIPLE_DEVICES_FOUND;
				}
			}
			catch(Exception e)
			{
				// Any exception from the driver becomes UNEXPECTED_ERROR, with the details only on
				// the console.
				Console.WriteLine("Exception in checkForMultipleDevice: " + e.ToString()); 
				return ErrorCode.UNEXPECTED_ERROR;			
			}

			return ErrorCode.NOERROR;
		}

		private void sendComm()
		{
			ARP arpObj = new ARP();
			int connectionType = LJUD_Constants.CT_USB; //the connection object used to connect by
			int localIDVar = 0;
			string commVer = "";
			string controlVer = "";
			string fileVer = "";

			double cver = 0;
			double ctrlVer = 0;
			double fver = 0;

			string failTest = "nogo";

			Console.Out.WriteLine("Comm started");
			int ctrlerror = 0;

			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-us");

			//check to see if the dll is used
			if( dllCheck() )
			{
				// dllCheck has already restored the controls and the flag, so returning here
				// leaves the form usable.
				return;
			}

			// arpObj.delete() is called before the first Ethernet connect and again before
			// reconnecting after the reset.
			if(ethernetButton.Checked)  //determine connection type
			{
				connectionType = LJUD_Constants.CT_ETHERNET;   
				arpObj.delete();
			}

			// Use first found passes MUST_ENUM as the local ID; checkForMultipleDevices then
			// counts by local ID or by product depending on whether that value is zero or more.
			if(localIDCheckBox.Checked) //determine local ID
			{
				localIDVar = LJUD_Constants.MUST_ENUM;
			}
			else
			{
				localIDVar = Convert.ToInt32(localIDBox.Value);
			}

			//check to see if multiple devices are connected
			if( (ErrorCode.lastError = this.checkForMultipleDevices(LJUD_Constants.dtUE9, localIDVar ) ) == ErrorCode.NOERROR)
			{
				// The assignment inside the if keeps the multiple-device result in lastError, so a
				// duplicate skips everything down to the final status and message boxes.
				UE9CommProgram commObj = new UE9CommProgram(ipAddress, UE9_PORT, localIDVar, connectionType);
					
				Console.Out.WriteLine("connecting");

				setStatusBox("Connecting to UE9...");
				ErrorCode.lastError = commObj.connect();
				setStatusBox(ErrorCode.toString( ErrorCode.lastError ) );

				if (ErrorCode.lastError == ErrorCode.NOERROR)
				{
					// fileVer is empty here, so getCommVer parses the file's version from the name
					// as well as reading the device's Comm version.
					ErrorCode.lastError = getCommVer(commObj.handle, ref commVer, ref fileVer);

					// Passing nogo makes getControlVer skip parsing a version from the name, since
					// a Comm file name holds none at that place, though it still needs a name of
					// at least 14 characters. A control read error overrides the Comm result; a
					// success leaves it.
					ctrlerror = getControlVer( commObj.handle, ref controlVer, ref failTest);
					if(ctrlerror != ErrorCode.NOERROR)
						ErrorCode.lastError = ctrlerror;
				
					// ctrlerror is reused as the error output of isAuthorized, so it is reset
					// first; a false result with it still NOERROR falls back to
					// AUTHENTICATION_FAIL.
					ctrlerror = ErrorCode.NOERROR;

					if(ErrorCode.lastError == ErrorCode.NOERROR)
					{
						cver = Convert.ToDouble(commVer);   //version on device
						fver = Convert.ToDouble(fileVer);   //version of file
						ctrlVer = Convert.ToDouble(controlVer);   //control version on device

						// For the Comm upgrade the file version is passed as 0, which turns off
						// the newer-file refusal in isAuthorized, and the device's Control version
						// is the one compared with UE9_FIRMWARE_CHECK.
						if( !isAuthorized(commObj.handle, LJUD_Constants.dtUE9, 0, ctrlVer, ref ctrlerror))
						{
							if(ctrlerror != ErrorCode.NOERROR)
							{
								ErrorCode.lastError = ctrlerror;
							}
							else
							{
								ErrorCode.lastError = ErrorCode.AUTHENTICATION_FAIL;
							}
						}
					}
					if(ErrorCode.lastError == ErrorCode.NOERROR)
					{
						try
						{
							// An equal or older file asks the user: for example device 1.50 and
							// file 1.42 gives cver >= fver, and answering No sets DONTPROGRAM so
							// nothing is written. showMessageBox holds this thread until the
							// answer is in dialRes.
							if(cver >= fver)
							{
								this.showMessageBox( "The UE9 Comm version number (" + fileVer + ") you want to program is less than or equal to the current UE9 Comm version number (" + commVer + ").  \nDo you want to continue?" , "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

								if(dialRes == DialogResult.No)
								{
									ErrorCode.lastError = ErrorCode.DONTPROGRAM;
								}
							}
							Console.Out.WriteLine("commVer, fileVer are " + commVer + " " + fileVer);
						}
						catch(Exception e)
						{
							this.errorAppend = "Exception when converting string to double, commVer, fileVer are " + commVer + " " + fileVer + " .\r\n" + e.ToString();
							ErrorCode.lastError = ErrorCode.ERR_TYPE;
						}

					}
					else if(ErrorCode.lastError == ErrorCode.BAD_FILENAME)
					{
						// A name too short to hold a version is reported as
						// COULD_NOT_READ_FILENAME instead.
						ErrorCode.lastError = ErrorCode.COULD_NOT_READ_FILENAME;
					}			
				}

				if(ErrorCode.lastError == ErrorCode.NOERROR)
				{
					setStatusBox("Programming UE9 Comm...");
					// program receives this form so it can report progress through setStatus; a
					// RESET result leads to the reconnect below, and any other result is final.
					ErrorCode.lastError = commObj.program(sendFile, this);
				}

				if (ErrorCode.lastError == ErrorCode.RESET)
				{		
					Console.Out.WriteLine("Comm resetting");

					setStatusBox("Resetting UE9 Comm... Please wait");
				
					// The device gets 11 seconds before the reconnect; the Control path waits 4
					// and the U3 path 5 plus retries.
					Thread.Sleep(11000);
				

					Console.Out.WriteLine("Comm sleep done - opening ue9 again");

					if(connectionType == LJUD_Constants.CT_ETHERNET)
					{
						arpObj.delete();
					}

					if(commObj.connect() == ErrorCode.NOERROR)
					{
						// After reconnecting, the result is GOOD_FIRMWARE only when the device's
						// Comm version matches the digits in the file name, and then the version
						// box is filled; otherwise lastError holds BAD_TEST or a read error.
						ErrorCode.lastError = this.checkCommVer( commObj.handle );
						if(ErrorCode.lastError == ErrorCode.GOOD_FIRMWARE)
						{
							this.getVersion( commObj.handle, LJUD_Constants.dtUE9);
						}
					}
					else
					{
						ErrorCode.lastError = ErrorCode.COULD_NOT_CONNECT_AFTER_RESET;
					}
				}

				// The header line is added only when there is extra detail; the trailing line
				// break is always added.
				errorAppend += commObj.errorMsg;
				if(errorAppend != "")
				{
					errorAppend = errorAppend.Insert(0, "Additional Error Info:\r\n");
				}
				errorAppend = errorAppend + "\r\n";
			}

			// This final line replaces every progress message whatever the outcome; codes from 660
			// to 669 and from 670 to 679 also raise a warning box with a matching caption.
			setStatusBox( ErrorCode.toString(ErrorCode.lastError) + "\r\n" + errorAppend );

			if(ErrorCode.lastError < 670  &&  ErrorCode.lastError >= 660)
			{
				showMessageBox(ErrorCode.toString(ErrorCode.lastError), "Authorized Device Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}

			if(ErrorCode.lastError < 680  &&  ErrorCode.lastError >= 670)
			{
				showMessageBox(ErrorCode.toString(ErrorCode.lastError), "Issue Before Upgrading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}

			// Controls and the flag are restored last, after any blocking warning box, so another
			// run cannot start before the outcome is shown.
			EnableVerProgButtons(true);
			
			//enable the connect by buttons
			enableConnectBy(true);

			programming = false;
		}

		private void sendControl()
		{
			ARP arpObj = new ARP();
			int connectionType = LJUD_Constants.CT_USB; //the connection object used to connect by
			int localIDVar = 0;
			string controlVer = "";
			string fileVer = "";

			double ctrlVer = 0;
			double fver = 0;

			int aut = 0;

			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-us");

			//check to see if the dll is used
			if( dllCheck() )
			{
				return;
			}

			if(ethernetButton.Checked)  //determine connection type
			{
				connectionType = LJUD_Constants.CT_ETHERNET;   
				arpObj.delete();
			}

			if(localIDCheckBox.Checked) //determine local ID
			{
				localIDVar = LJUD_Constants.MUST_ENUM;
			}
			else
			{
				localIDVar = Convert.ToInt32(localIDBox.Value);
			}

			//check to see if multiple devices are connected
			if( (ErrorCode.lastError = this.checkForMultipleDevices(LJUD_Constants.dtUE9, localIDVar ) ) == ErrorCode.NOERROR)
			{
				Console.Out.WriteLine("Control started");
				// Unlike the Comm object, the control object receives the file when it is built.
				UE9ControlProgram controlObj = new UE9ControlProgram(ipAddress, UE9_PORT, localIDVar, connectionType, sendFile);
					
				setStatusBox("Connecting to UE9...");
				ErrorCode.lastError = controlObj.connect();
				setStatusBox(ErrorCode.toString( ErrorCode.lastError ) );

				if (ErrorCode.lastError == ErrorCode.NOERROR)
				{
					// fileVer is empty here, so getControlVer parses the version from characters
					// 11 to 13 of the name.
					ErrorCode.lastError = getControlVer(controlObj.handle, ref controlVer, ref fileVer);

					if(ErrorCode.lastError == ErrorCode.NOERROR)
					{
						ctrlVer = Convert.ToDouble(controlVer);
						fver = Convert.ToDouble(fileVer);

						// The Control path passes the real file version, so with a serial at or
						// above UE9_SERIAL_CHECK, a device at 1.60 and a file at 1.80 straddle
						// 1.73 and give AUTHENTICATION_FAIL_UE9.
						if( !isAuthorized(controlObj.handle, LJUD_Constants.dtUE9, fver, ctrlVer, ref aut))
						{
							if(aut != ErrorCode.NOERROR)
							{
								ErrorCode.lastError = aut;
							}
							else
							{
								ErrorCode.lastError = ErrorCode.AUTHENTICATION_FAIL;
							}
						}
					}

					if(ErrorCode.lastError == ErrorCode.NOERROR)
					{
						try
						{
							if(ctrlVer >= fver)
							{
								this.showMessageBox( "The UE9 Control version number (" + fileVer + ") you want to program is less than or equal to the current UE9 Control version number (" + controlVer + ").  \nDo you want to continue?" , "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

								if(dialRes == DialogResult.No)
								{
									ErrorCode.lastError = ErrorCode.DONTPROGRAM;
								}
							}
							Console.Out.WriteLine("commVer, fileVer are " + controlVer + " " + fileVer);
						}
						catch(Exception e)
						{
							this.errorAppend = "Exception when converting string to double, commVer, fileVer are " + controlVer + " " + fileVer + ".\r\n" + e.ToString();
							ErrorCode.lastError = ErrorCode.ERR_TYPE;
						}
					}
					else if(ErrorCode.lastError == ErrorCode.BAD_FILENAME)
					{
						ErrorCode.lastError = ErrorCode.COULD_NOT_READ_FILENAME;
					}
				}

				if(ErrorCode.lastError == ErrorCode.NOERROR)
				{
					setStatusBox("Programming UE9 Control...");
					ErrorCode.lastError = controlObj.program(sendFile, this);
				}
				if (ErrorCode.lastError == ErrorCode.RESET)
				{		
					Console.Out.WriteLine("Control resetting");

					setStatusBox("Resetting UE9 Control... Please wait");
				
					// Four seconds for the Control processor before reconnecting; checkControlVer
					// then compares the device's Control version with the file's.
					Thread.Sleep(4000);
				

					Console.Out.WriteLine("Control sleep done - opening ue9 again");

					if(connectionType == LJUD_Constants.CT_ETHERNET)
					{
						arpObj.delete();
					}

					if(controlObj.connect() == ErrorCode.NOERROR)
					{
						ErrorCode.lastError = this.checkControlVer( controlObj.handle );
						if(ErrorCode.lastError == ErrorCode.GOOD_FIRMWARE)
						{
							this.getVersion( controlObj.handle, LJUD_Constants.dtUE9);
						}
					}
					else
					{
						ErrorCode.lastError = ErrorCode.COULD_NOT_CONNECT_AFTER_RESET;
					}
				}

				errorAppend += controlObj.errorMsg;
				if(errorAppend != "")
				{
					errorAppend = errorAppend.Insert(0, "Additional Error Info:\r\n");
				}
				errorAppend = errorAppend + "\r\n";
			}

			// A file that needs a newer VelleTor keeps the file's line that program() showed.
			if(ErrorCode.lastError != 4000)
			{
				setStatusBox( ErrorCode.toString(ErrorCode.lastError) + "\r\n" + errorAppend );
			}

			if(ErrorCode.lastError < 670  &&  ErrorCode.lastError >= 660)
			{
				showMessageBox(ErrorCode.toString(ErrorCode.lastError), "Authorized Device Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}

			if(ErrorCode.lastError < 680  &&  ErrorCode.lastError >= 670)
			{
				showMessageBox(ErrorCode.toString(ErrorCode.lastError), "Issue Before Upgrading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}

			EnableVerProgButtons(true);
			
			//enable the connect by buttons
			this.enableConnectBy(true);

			programming = false;
		}

		private void sendU3()
		{
			// authErr receives the error from isAuthorized; this path has no Ethernet branch,
			// since the U3 is reached by USB only.
			int authErr = 0;
			Console.Out.WriteLine("U3 started");

			int localIDVar = 0;
			string firmwareVer = "0.00";
			string fileVer = "0.00";
			string fileType = "";

			double oldV = 0;
			double newV = 0;

			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-us");

			//check to see if the dll is used
			if( dllCheck() )
			{
				return;
			}

			if(localIDCheckBox.Checked) //determine local ID
			{
				localIDVar = LJUD_Constants.MUST_ENUM;
			}
			else
			{
				localIDVar = Convert.ToInt32(localIDBox.Value);
			}

			//check to see if multiple devices are connected
			if( (ErrorCode.lastError = this.checkForMultipleDevices(LJUD_Constants.dtU3, localIDVar ) ) == ErrorCode.NOERROR)
			{
				// U3Program takes only the local ID, so the connection is always USB.
				U3Program u3Obj = new U3Program(localIDVar);
				// authFailed keeps a failed authorization from going on to the version prompt, the
				// programming and the U3 stage message.
				bool authFailed = false;
					
				setStatusBox("Connecting to U3...");
				ErrorCode.lastError = u3Obj.connect();
				setStatusBox(ErrorCode.toString( ErrorCode.lastError) );

				int i;
				if (ErrorCode.lastError == ErrorCode.NOERROR)
				{
					System.Console.WriteLine("here-1");
					ErrorCode.lastError = getU3FirmwareVer(u3Obj.handle, ref firmwareVer, ref fileVer, ref fileType);
					System.Console.Out.WriteLine("\nfile version - " +fileVer +"\n");

					// Except for names with non-digits, the file version (still 0.00 if the name
					// was too short) and its A, B or C letter are passed to u3Obj, even when the
					// device read failed.
					if(ErrorCode.lastError != ErrorCode.BAD_FILENAME_U3)
					{
						newV = Convert.ToDouble(fileVer);
						u3Obj.setFileVersion(Convert.ToDouble(fileVer), fileType);
					}

					if(ErrorCode.lastError == ErrorCode.NOERROR)
					{
						oldV = Convert.ToDouble(firmwareVer);
						u3Obj.setFirmwareVersion(oldV);

						// isAuthorized runs only after both versions were read; for example a
						// serial at or above U3_SERIAL_CHECK, a device at 1.30 and a file at 1.40
						// straddle 1.35 and give AUTHENTICATION_FAIL_U3.
						if( !isAuthorized(u3Obj.handle, LJUD_Constants.dtU3, newV, oldV, ref authErr))
						{
							if(authErr != ErrorCode.NOERROR)
							{
								ErrorCode.lastError = authErr;
							}
							else
							{
								ErrorCode.lastError = ErrorCode.AUTHENTICATION_FAIL;
							}
							authFailed = true;
						}
					}

					if(!authFailed)
					{
						if (ErrorCode.lastError == ErrorCode.NOERROR)
						{
							try
							{
								if (oldV >= newV)
								{
									this.showMessageBox("The U3 Firmware version number (" + fileVer + ") you want to program is less than or equal to the current U3 Firmware version number (" + firmwareVer + ").  \nDo you want to continue?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

									if (dialRes == DialogResult.No)
									{
										ErrorCode.lastError = ErrorCode.DONTPROGRAM;
									}
								}
								Console.Out.WriteLine("fwVer, fileVer are " + firmwareVer + " " + fileVer);
							}
							catch (Exception e)
							{
								this.errorAppend = "Exception when converting string to double, commVer, fileVer are " + firmwareVer + " " + fileVer + ".\r\n" + e.ToString();
								ErrorCode.lastError = ErrorCode.ERR_TYPE;
							}

						}
						else if (ErrorCode.lastError == ErrorCode.BAD_FILENAME)
						{
							ErrorCode.lastError = ErrorCode.COULD_NOT_READ_FILENAME;
						}

						// Only a firmware version that could not be read is cleared: a U3 left in
						// intermediate mode answers no UD query and is still programmed. A
						// filename error stops here.
						if(ErrorCode.lastError == ErrorCode.ERR_TYPE)
						{
							ErrorCode.lastError = ErrorCode.NOERROR;
						}

						// The detail from the version reads is dropped here, so it does not reach
						// the status box when programming goes on.
						errorAppend = "";
					}
				}
			
				if(!authFailed)
				{
					if (ErrorCode.lastError == ErrorCode.NOERROR)
					{
						setStatusBox("Programming U3 Firmware...");
						ErrorCode.lastError = u3Obj.program(sendFile, this);
					}

					if (ErrorCode.lastError == ErrorCode.RESET)
					{
						setStatusBox(ErrorCode.toString(authErr));
						setStatusBox("Resetting U3... Please wait");
				
				
						// After five seconds, up to four reconnects one second apart are tried,
						// the first at about 5 s and the last at about 8 s; the loop stops at the
						// first GOOD_FIRMWARE, otherwise the last attempt's result stands.
						Thread.Sleep(5000);

						for (i = 0; i < 4; i++)
						{
							if(u3Obj.connect() == ErrorCode.NOERROR)
							{
								ErrorCode.lastError = this.checkU3FirmwareVer( u3Obj.handle );
								if(ErrorCode.lastError == ErrorCode.GOOD_FIRMWARE)
								{
									this.getVersion( u3Obj.handle, LJUD_Constants.dtU3);
									break;
								}
							}
							else
							{
								ErrorCode.lastError = ErrorCode.COULD_NOT_CONNECT_AFTER_RESET;
							}

							Thread.Sleep(1000);
						}

						// If no attempt confirmed the version, the message chosen for u3Obj's
						// stageError is shown.
						if(ErrorCode.lastError != ErrorCode.GOOD_FIRMWARE)
						{
							displayU3MessageBox( u3Obj.stageError );
						}
					}
					else if( ErrorCode.lastError != 3)
					{
						displayU3MessageBox( u3Obj.stageError );
					}
				}

				errorAppend += u3Obj.errorMsg;
				if(errorAppend != "")
				{
					errorAppend = errorAppend.Insert(0, "Additional Error Info:\r\n");
				}
			}


			Console.WriteLine("errorcode: " + ErrorCode.lastError);
			if(ErrorCode.lastError < 670  &&  ErrorCode.lastError >= 660)
			{
				showMessageBox(ErrorCode.toString(ErrorCode.lastError), "Authorized Device Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}

			if(ErrorCode.lastError < 680  &&  ErrorCode.lastError >= 670)
			{
				showMessageBox(ErrorCode.toString(ErrorCode.lastError), "Issue Before Upgrading", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}

			if(ErrorCode.lastError != 4000)
			{
				 setStatusBox(ErrorCode.toString( ErrorCode.lastError ) + "\r\n" + errorAppend );
			}

			EnableVerProgButtons(true);
			
			// Only USB is re-enabled here, on the window's thread. Ethernet stays disabled while
			// the U3 target is selected.
			this.Invoke((MethodInvoker)delegate
			{
				usbButton.Enabled = true;
				setUSB(false);
			});

			programming = false;		
		}

		//finds if device is authorized to upgrade the firmware
		private bool isAuthorized(int handle, int prodID, double fileVer, double devVer, ref int error)
		{
			// Returns true when the device may be upgraded and leaves the reason in error on a
			// false result. The tests run in order: serial read, serial range and DEFAULT, then,
			// only for serials at or above the CHECK value, the version gate and the hash
			// comparison.
			uint serNum = 0;

			byte[] macBytes  = new byte[16]; 
			byte[] authBytes = new byte[4];

			uint firstSerNumCheck = 0;
			uint secondSerNumCheck = 0;

			double firwCheck = 0;

			// An unknown prodID leaves the serial and version checks at 0, so every in-range
			// serial goes on to the hash test.
			if(prodID == LJUD_Constants.dtU3)
			{
				firstSerNumCheck = VelleTor.U3_SERIAL_CHECK;
				secondSerNumCheck = VelleTor.U3_SERIAL_DEFAULT;
				firwCheck = VelleTor.U3_FIRMWARE_CHECK;
			}
			if(prodID == LJUD_Constants.dtUE9)
			{
				firstSerNumCheck = VelleTor.UE9_SERIAL_CHECK;
				secondSerNumCheck = VelleTor.UE9_SERIAL_DEFAULT;
				firwCheck = VelleTor.UE9_FIRMWARE_CHECK;
			}

			try
			{
				//get the serial number
				error = getSerialNum(handle, ref serNum);
				if(error != ErrorCode.NOERROR)
				{
					return false;
				}
				System.Console.WriteLine("ser num " + serNum);

				// Out-of-range serials and the DEFAULT serial are refused before any version or
				// hash test.
				if( !(serNum >= VelleTor.SERIAL_MIN &&  serNum <= VelleTor.SERIAL_MAX) || (serNum == secondSerNumCheck) )
				{
					error = ErrorCode.DEVICENOTAUTHORIZED;
					return false;
				}

				//check to see if the device is compatible with the file
				if(serNum >= firstSerNumCheck )
				{
					// A fileVer of 0 means no file version was supplied, as on the Comm path, so
					// the refusal needs a real file newer than the threshold and a device below
					// it.
					if(fileVer > firwCheck && devVer < firwCheck && fileVer != 0)
					{
						if(prodID == LJUD_Constants.dtU3)
						{
							error = ErrorCode.AUTHENTICATION_FAIL_U3;
						}
						if(prodID == LJUD_Constants.dtUE9)
						{
							error = ErrorCode.AUTHENTICATION_FAIL_UE9;
						}

						return false;
					}
					else if(devVer < firwCheck)
					{
						// A device still below the threshold, with a file not past it, is accepted
						// without the hash test.
						return true;
					}

					//if the device serial # is not the default and > the firstSerNumCheck 
					//then this device needs to be authenticated
					getLJMD5(serNum, ref macBytes);
					// The device's four code bytes are read with a raw command; its reply byte
					// lands in error, and anything but NOERROR is turned into AUTHENTICATION_FAIL.
					authorizeCode(handle, ref authBytes, ref error);
					if(error != ErrorCode.NOERROR)
					{
						System.Console.WriteLine("authorize code error " + error);
						error = ErrorCode.AUTHENTICATION_FAIL;
						return false;
					}

						

					System.Console.WriteLine("\nauth codes on dev: " + authBytes[0] + ", " + authBytes[1] + ", " + authBytes[2] + ", " + authBytes[3]);
					System.Console.WriteLine("auth codes from serial: "+ macBytes[12] + ", " + macBytes[7] + ", " + macBytes[2] + ", " + macBytes[9]);

					// The device's codes must equal bytes 12, 7, 2 and 9 of the serial's MD5 hash,
					// in that order.
					if(authBytes[0] != macBytes[12] || authBytes[1] != macBytes[7] || authBytes[2] != macBytes[2] || authBytes[3] != macBytes[9])
					{
						System.Console.WriteLine("auth here ");
						error = ErrorCode.AUTHENTICATION_FAIL;
						return false;
					}

					return true;
				}
				
				//otherwise the serial number is below the check value, so there is nothing more to do
				
			}
			catch(Exception e)
			{
				System.Console.WriteLine( e.ToString() );
				// Exceptions thrown by authorizeCode, getLJMD5 or the driver end here as
				// AUTHENTICATION_FAIL.
				error = ErrorCode.AUTHENTICATION_FAIL;
				return false;
			}

			// Reached only for serials below the CHECK value that passed the range test.
			return true;
		}
		private void displayU3MessageBox(int stage)
		{
			// The text goes through showMessageBox, so an empty string shows nothing and FAILURE
			// opens ProgWarning instead of a standard box.
			showMessageBox(U3Program.getErrorForMessageBox(stage), "Warning", MessageBoxButtons.OK, MessageBoxIcon.None);
		}

		//calculates the md5 hash into md5Bytes (16 bytes)  
		private void getLJMD5(uint serial, ref byte[] md5Bytes)
		{
			System.Console.WriteLine("calculating md5 hash:");

			string p1 = "PLACEHOLDER_SALT";

			System.Security.Cryptography.MD5 md5Obj = new System.Security.Cryptography.MD5CryptoServiceProvider();

			// The loop below reads 16 bytes of this encoding, so the string must encode to at
			// least 16 bytes in the system code page.
			byte[] password = Encoding.Default.GetBytes(p1);

			// The serial overwrites bytes 7 to 10, with its lowest byte at index 10 and the next
			// one at index 9.
			password[10] = (byte)((serial & 0x000000ff));
			password[9]  = (byte)((serial/0x00000100)   & 0x000000ff);
			password[8]  = (byte)((serial/0x0000ffff)   & 0x000000ff);
			password[7]  = (byte)((serial/0x00ffffff)   & 0x000000ff);

			int i;
			byte[] passwordShift = new byte[16];
			// Bytes at indexes divisible by 3 get their index added and the rest get it
			// subtracted, wrapping within a byte; for example index 3 adds 3 and index 4 subtracts
			// 4.
			for(i = 0; i != 16; i++)
			{
				if(i%3 == 0)
				{	
					passwordShift[i] = (byte)(password[i] + i);
				}
				else
				{
					passwordShift[i] = (byte)(password[i] - i);
				}
			}

			// ComputeHash returns 16 bytes, copied into the caller's array, which must hold at
			// least 16.
			byte[] hash = md5Obj.ComputeHash(passwordShift);

			for(i = 0; i != 16; i++)
			{
				md5Bytes[i] = hash[i];
			}
		}

		private void authorizeCode(int handle, ref byte[] codes, ref int error)
		{

			// Both buffers are 12 bytes; the command goes out with IO_RAW_OUT and the 12-byte
			// reply comes back with IO_RAW_IN on the same handle, in that order.
			byte[] rawOut = new byte[12];
			byte[] rawIn = new byte[12];
			
			rawOut[0] = 51;
			rawOut[1] = 248;
			rawOut[2] = 3;
			rawOut[3] = 55;
			rawOut[4] = 0;
			rawOut[5] = 0;
			rawOut[6] = 0;
			rawOut[7] = 0;
			rawOut[8] = 0;
			rawOut[9] = 0;
			rawOut[10] = 0;
			rawOut[11] = 0;
			
			double numSent = 12;

			try
			{
				LabJack.LabJackUD.LJUD.eGet(handle, LJUD_Constants.IO_RAW_OUT, 0, ref numSent, rawOut);
			}
			catch(Exception e)
			{
				throw new Exception("AuthorizeCode RAW_OUT error : " + e.ToString());
			}

			// A driver exception or a short transfer in either direction is thrown as an
			// exception, which isAuthorized turns into AUTHENTICATION_FAIL.
			if(numSent != 12)
			{
				throw new Exception("Error: did not write all of the buffer(" + numSent + ")");
			}

			numSent = 12;

			try
			{
				LabJack.LabJackUD.LJUD.eGet(handle, LJUD_Constants.IO_RAW_IN, 0, ref numSent, rawIn);
			}
			catch(Exception e)
			{
				throw new Exception("AuthorizeCode RAW_IN error : " + e.ToString());
			}

			if(numSent != 12)
			{
				throw new Exception("AuthorizeCode Error: did not read all of the buffer (" + numSent + ")");
			}

			// Reply byte 6 goes to error and bytes 8 to 11 become the four codes that isAuthorized
			// compares.
			error = rawIn[6];
			
			for(int i = 0; i<4; i++)
			{
				codes[i] = rawIn[i+8];
			}

			
		}


		public void setStatus(int status, int programmingChip)
		{
			// programmingChip uses the prog numbers of sendButton_Click, 0 Comm, 1 Control and 2
			// U3, and any other value shows nothing; setStatusBox marshals the text, so this may
			// be called from a worker.
			if(programmingChip == 0)
			{
				setStatusBox("Programming UE9 Comm... " + status + "% done");
			}
			if(programmingChip == 1)
			{
				setStatusBox("Programming UE9 Control... " + status + "% done");
			}
			if(programmingChip == 2)
			{
				setStatusBox("Programming U3 Firmware... " + status + "% done");
			}
		}

		public void setStatus(string status)
		{
			setStatusBox(status);
		}

		private void usbButton_CheckedChanged(object sender, System.EventArgs e)
		{
			// setIPAddressBoxes(true) disables the address boxes, and setUSB(false) enables the
			// local ID controls, with the number box only when Use first found is cleared.
			if(usbButton.Checked)
			{
				setIPAddressBoxes(true);
				setUSB(false);
				
			}
			
		}

		private void ethernetButton_CheckedChanged(object sender, System.EventArgs e)
		{
			// The reverse of USB: the address boxes are enabled and all local ID controls
			// disabled.
			if(ethernetButton.Checked)
			{
				setIPAddressBoxes(false);
				setUSB(true);
			}
		}

		private void commRadioButton_CheckedChanged(object sender, System.EventArgs e)
		{
			// Choosing a UE9 target re-enables Ethernet, which u3RadioButton_CheckedChanged
			// disables, and sets the address boxes to match the chosen connection.
			if(commRadioButton.Checked)
			{
				if(usbButton.Checked)
					setIPAddressBoxes(true);
									
				if(!ethernetButton.Enabled)
					ethernetButton.Enabled = true;
				
				if(ethernetButton.Checked)
					setIPAddressBoxes(false);
				
				localIDCheckBox.AutoCheck = true;
						
			}
		}

		private void controlRadioButton_CheckedChanged(object sender, System.EventArgs e)
		{
			if(controlRadioButton.Checked)
			{
				if(usbButton.Checked)
					setIPAddressBoxes(true);
									
				if(!ethernetButton.Enabled)
					ethernetButton.Enabled = true;
				
				if(ethernetButton.Checked)
					setIPAddressBoxes(false);				
				
				localIDCheckBox.AutoCheck = true;
			}
		}

		private int ipToString(string ip1, string ip2, string ip3, string ip4)
		{
			uint[] ipVal = new uint[4];

			try
			{
				// Convert.ToUInt32 throws on empty, non-numeric or negative text and values above
				// 255 throw below, so every bad box reaches the one message and returns 1.
				ipVal[0] = Convert.ToUInt32(ip1);
				ipVal[1] = Convert.ToUInt32(ip2);
				ipVal[2] = Convert.ToUInt32(ip3);
				ipVal[3] = Convert.ToUInt32(ip4);

				//check each value
				for(int i = 0; i < 4; i++)
				{
					if(ipVal[i] > 255)
					{
						throw new Exception();
					}
				}
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Please enter a valid IP Address.");
				return 1;
			}

			// ip4TextBox sits leftmost on the form and ip1TextBox rightmost, so ipVal[3] becomes
			// the first part of the dotted address and ipVal[0] the last.
			ipAddress = ipVal[3].ToString() + '.' + ipVal[2].ToString() + '.' + ipVal[1].ToString() + '.' + ipVal[0].ToString();
			return 0;
		}

		private void setIPAddressBoxes(bool ReadOnly)
		{
			// ReadOnly true disables the four boxes and their label; false enables them.
			if(ReadOnly)
			{
				ip1TextBox.Enabled = false;
				ip2TextBox.Enabled = false;
				ip3TextBox.Enabled = false;
				ip4TextBox.Enabled = false;
				ipAddressLabel.Enabled =false;
			}
			else
			{
				ip1TextBox.Enabled = true;
				ip2TextBox.Enabled = true;
				ip3TextBox.Enabled = true;
				ip4TextBox.Enabled = true;
				ipAddressLabel.Enabled =true;
			}
		}

		private void setUSB(bool readOnly)
		{
			if(readOnly)
			{
				localIDBox.Enabled = false;
				localIDCheckBox.Enabled = false;
				localIDLabel.Enabled = false;
			}
			else
			{
				// The number box is enabled only when Use first found is cleared, so a fixed local
				// ID can be typed only when it will be used.
				if(!localIDCheckBox.Checked)
					localIDBox.Enabled = true;

				localIDCheckBox.Enabled = true;
				localIDLabel.Enabled = true;
			}
		}

 		#region start thread for firmware link
		private void LabjackLink_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// The link opens on its own thread so the window stays responsive while the shell
			// starts it.
			Thread t = new Thread(new ThreadStart(openLabjackLink));
			t.Start();
		}
		#endregion 

		private void openLabjackLink()
		{
			try
			{
				// Process.Start hands the location to the shell; any failure shows a message from
				// this thread.
				System.Diagnostics.Process.Start("www.firmware-downloads.example/files/firmware");
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Error opening the website");
			}

		}

		private void localIDCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			// The number box is enabled exactly when Use first found is cleared.
			if(localIDCheckBox.Checked)
			{
				localIDBox.Enabled = false;
			}

			if(!localIDCheckBox.Checked)
			{
				localIDBox.Enabled = true;
			}

		}

		private void versionsButton_Click(object sender, System.EventArgs e)
		{
			// Version reading runs on a worker so the window keeps responding while the driver
			// connects.
			Thread t = new Thread(new ThreadStart(getVersionButton));
			t.Start();
		}

		private void getVersionButton()
		{
			int type = LJUD_Constants.CT_USB;
			int localIDVar = 0;
			int handle = 0;
			ARP arpObj = new ARP();
			UE9ControlProgram labjackObj = new UE9ControlProgram();
			U3Program u3Obj = new U3Program();
			bool isU3 = false;

			this.setStatusBox("");
			
			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-us");

			// The programming flag shared with the programming workers stops this from running
			// alongside one; it is set again here, and every return below clears it and re-enables
			// the buttons.
			if(this.programming)
				return;

			this.programming = true;
			EnableVerProgButtons(false);

			Console.Out.WriteLine("getVersion start...");
			// For Ethernet the address is checked and stored in ipAddress before connecting; a bad
			// address ends the query.
			if(ethernetButton.Checked)  //determine connection type
			{
				type = LJUD_Constants.CT_ETHERNET;   
				arpObj.delete();

				if( this.ipToString(ip1TextBox.Text, ip2TextBox.Text, ip3TextBox.Text, ip4TextBox.Text) != 0)
				{
					this.EnableVerProgButtons(true);
					this.programming = false;
					return;
				}
			}

			if(localIDCheckBox.Checked) //determine local ID
			{
				localIDVar = LJUD_Constants.MUST_ENUM;
			}
			else
			{
				localIDVar = Convert.ToInt32(localIDBox.Value);
			}
			
			// With no file chosen the target radios decide the device; with a file chosen a UE9 is
			// tried first and, over USB only, a U3 after it.
			if(isTargetProcessorEnabled())
			{
				//connect to the u3 if its enabled
				if(u3RadioButton.Checked)
				{
					u3Obj = new U3Program(localIDVar);
					if(u3Obj.connect() == ErrorCode.NOERROR)
					{
						isU3 = true;
					}
					else
					{
						setVersionBox("Unable to connect to a U3 device.");
						this.EnableVerProgButtons(true);
						this.programming = false;
						return;
					}
				}
				else	//connect to the UE9 otherwise
				{
					Console.Out.WriteLine("getVersion connecting (enabled)...");
					labjackObj = new UE9ControlProgram(ipAddress, UE9_PORT, localIDVar, type, new System.IO.FileInfo("whoCares"));
					if(labjackObj.connect() == ErrorCode.NOERROR)
					{
						isU3 = false;
					}
					else
					{
						setVersionBox("Unable to connect to a UE9 device.");
						this.EnableVerProgButtons(true);
						this.programming = false;
						return;
					}
				}
			}
			else //target processor is not enabled, connect by the connect by radio buttons.  connect to u3 last
			{
				labjackObj = new UE9ControlProgram(ipAddress, UE9_PORT, localIDVar, type, new System.IO.FileInfo("whoCares"));

				Console.Out.WriteLine("getVersion connecting...");

				if(labjackObj.connect() != ErrorCode.NOERROR)
				{
					if(type == LJUD_Constants.CT_USB)//if usb, check for u3
					{
						u3Obj = new U3Program(localIDVar);
						if(u3Obj.connect() == ErrorCode.NOERROR)
						{
							isU3 = true;
						}
					}

					if(!isU3)
					{
						this.EnableVerProgButtons(true);
						this.programming = false;
						setVersionBox("Unable to connect to a device.");
						return;
					}
				}
			}

			// A negative result from either version reader is turned into an exception so both
			// outcomes share the same restore steps.
			try
			{
				if(!isU3)
				{
					handle = labjackObj.handle;					
					setVersionBox("Getting UE9 version numbers...\r\n");
					if(this.getVersionUE9(handle) < 0)
						throw new Exception();
				}
				else
				{
					handle = u3Obj.handle;
					setVersionBox("Getting U3 version numbers...\r\n");
					if(this.getVersionU3(handle) < 0)
						throw new Exception();
				}
				
				EnableVerProgButtons(true);
				programming = false;
				return;
			}
			catch
			{
				this.setVersionBox("Error getting version numbers.");
				EnableVerProgButtons(true);
				programming = false;
				return;
			}

		}

		//returns a negative number on error
		private int getVersion(int handle, int deviceType)
		{
			// Used after a reset to fill the version box; an unknown device type returns -1
			// without touching it.
			switch(deviceType)
			{
				case LJUD_Constants.dtU3:
				{
					return getVersionU3(handle);
				}
				
				case LJUD_Constants.dtUE9:
				{
					return getVersionUE9(handle);
				}
				
				default:
				{
					return -1;
				}
			}
		}

		//returns the versions of the devices rounded to the third decimal place and returns a negative number on error
		private int getVersionUE9(int handle)
		{
			double commVer = 0;
			double cntlVer = 0;
			double bootVer = 0;
			double err = 0;

			// command records which request was last tried, so the console message names it.
			string command = "";

			Console.Out.WriteLine("getVersion go...");
			try
			{
				Console.Out.WriteLine("getVersion for ue9 go...");
				try
				{	
					command = "LJ_chCOMM_FIRMWARE_VERSION";
					// The three reads are queued with AddRequest, sent together by GoOne and
					// collected with GetResult in the same order; a failure at any stage returns
					// -1 and leaves the version box as it was.
					LabJack.LabJackUD.LJUD.AddRequest(handle, LJUD_Constants.IO_GET_CONFIG, LJUD_Constants.LJ_chCOMM_FIRMWARE_VERSION, 0, 0, err);  //comm firmware version

					command = "LJ_chCONTROL_FIRMWARE_VERSION";
					LabJack.LabJackUD.LJUD.AddRequest(handle, LJUD_Constants.IO_GET_CONFIG, LJUD_Constants.LJ_chCONTROL_FIRMWARE_VERSION, 0, 0, err);  //control firmware version

					command = "LJ_chCONTROL_BOOTLOADER_FIRMWARE_VERSION";
					LabJack.LabJackUD.LJUD.AddRequest(handle, LJUD_Constants.IO_GET_CONFIG, LabJack.LabJackUD.LJUD.CHANNEL.BOOTLOADER_VERSION, 0, 0, err);  //control bootloader version

				}
				catch(Exception e)
				{
					Console.Out.WriteLine("AddRequest (LJ_ioGET_CONFIG, " + command + ") error : " + e.ToString());
					throw new Exception();
				}
				
				//Wait o go
				try
				{
					LabJack.LabJackUD.LJUD.GoOne(handle);
				}
				catch(Exception e)
				{
					Console.Out.WriteLine("GoOne error : " + e.ToString());
					throw new Exception();
				}
				
				try
				{	
					command = "LJ_chCOMM_FIRMWARE_VERSION";
					LabJack.LabJackUD.LJUD.GetResult(handle, LJUD_Constants.IO_GET_CONFIG, LJUD_Constants.LJ_chCOMM_FIRMWARE_VERSION, ref commVer);  //comm firmware version

					command = "LJ_chCONTROL_FIRMWARE_VERSION";
					LabJack.LabJackUD.LJUD.GetResult(handle, LJUD_Constants.IO_GET_CONFIG, LJUD_Constants.LJ_chCONTROL_FIRMWARE_VERSION, ref cntlVer);  //control firmware version

					command = "LJ_chCONTROL_BOOTLOADER_FIRMWARE_VERSION";
					LabJack.LabJackUD.LJUD.GetResult(handle, LJUD_Constants.IO_GET_CONFIG, LabJack.LabJackUD.LJUD.CHANNEL.BOOTLOADER_VERSION, ref bootVer);  //control bootloader version
				}
				catch(Exception e)
				{
					Console.Out.WriteLine("GetRequest error (LJ_ioGET_CONFIG, " + command + ") : " + e.ToString());
					throw new Exception();
				}
				
				Console.WriteLine(commVer.ToString() + "\r\n" + cntlVer.ToString() + "\r\n" + bootVer.ToString());
			
				// Each version is shown with three decimals, for example 1.73 as 1.730.
				this.setVersionBox("UE9 Comm. Version: "+ string.Format("{0:f3}", commVer) + 
					"\r\nUE9 Control Version: " + string.Format("{0:f3}", cntlVer) + 
					"\r\nUE9 Bootloader Version: " + string.Format("{0:f3}", bootVer));

				return 0;
			}
			catch
			{
				return -1;
			}
		}

		//returns the versions of the devices rounded to the third decimal place and returns a negative number on error
		private int getVersionU3(int handle)
		{
			double firmware = 0;
			double bootloader = 0;
			double hardware = 0;
			double err = 0;
			string command = "";

			
			Console.Out.WriteLine("getVersion go...");
			try
			{
				Console.Out.WriteLine("getVersion for u3 go...");
				try
				{	
					command = "LJ_chFIRMWARE_VERSION";
					// Same queue, GoOne and GetResult sequence as getVersionUE9, for the firmware,
					// bootloader and hardware versions.
					LabJack.LabJackUD.LJUD.AddRequest(handle, LJUD_Constants.IO_GET_CONFIG, LJUD_Constants.LJ_chFIRMWARE_VERSION, 0, 0, err);  //firmware version

					command = "LJ_chBOOTLOADER_VERSION";
					LabJack.LabJackUD.LJUD.AddRequest(handle, LJUD_Constants.IO_GET_CONFIG, LabJack.LabJackUD.LJUD.CHANNEL.BOOTLOADER_VERSION, 0, 0, err);  //bootloader version

					command = "LJ_chHARDWARE_VERSION";
					LabJack.LabJackUD.LJUD.AddRequest(handle, LJUD_Constants.IO_GET_CONFIG, LabJack.LabJackUD.LJUD.CHANNEL.HARDWARE_VERSION, 0, 0, err);  //hardware version
				}
				catch(Exception e)
				{
					Console.Out.WriteLine("AddRequest (LJ_ioGET_CONFIG, " + command + ") error : " + e.ToString());
					throw new Exception();
				}
				
				//Wait o go
				try
				{
					LabJack.LabJackUD.LJUD.GoOne(handle);
				}
				catch(Exception e)
				{
					Console.Out.WriteLine("GoOne error : " + e.ToString());
					throw new Exception();
				}
				
				try
				{	
					command = "LJ_chFIRMWARE_VERSION";
					LabJack.LabJackUD.LJUD.GetResult(handle, LJUD_Constants.IO_GET_CONFIG, LJUD_Constants.LJ_chFIRMWARE_VERSION, ref firmware);  //firmware version

					command = "LJ_chBOOTLOADER_VERSION";
					LabJack.LabJackUD.LJUD.GetResult(handle, LJUD_Constants.IO_GET_CONFIG, LabJack.LabJackUD.LJUD.CHANNEL.BOOTLOADER_VERSION, ref bootloader);  //bootloader version

					command = "LJ_chHARDWARE_VERSION";
					LabJack.LabJackUD.LJUD.GetResult(handle, LJUD_Constants.IO_GET_CONFIG, LabJack.LabJackUD.LJUD.CHANNEL.HARDWARE_VERSION, ref hardware);  //hardware version
				}
				catch(Exception e)
				{
					Console.Out.WriteLine("GetRequest (LJ_ioGET_CONFIG, " + command + ") error : " + e.ToString());
					throw new Exception();
				}
			
				this.setVersionBox("U3 Firmware Version: "+ string.Format("{0:f3}", firmware) + 
					"\r\nU3 Bootloader Version: " + string.Format("{0:f3}", bootloader) + 
					"\r\nU3 Hardware Version: " + string.Format("{0:f3}", hardware));
				return 0;
			}
			catch
			{
				return -1;
			}
		}

		// The workers call EnableVerProgButtons and enableConnectBy when they end, so these run
		// the change on the window's thread.
		delegate void enableControlsDelegate(bool set);

		//sets or unsets the sendButton and versionButton
		private void EnableVerProgButtons(bool set)
		{
			// Invoke waits for the window's thread, so the buttons have changed before the caller
			// goes on. Disabling also makes the file box read-only, so the file cannot change
			// under a running worker.
			if (this.InvokeRequired == true)
			{
				this.Invoke(new enableControlsDelegate(EnableVerProgButtons), new object[] { set });
				return;
			}
			sendButton.Enabled = set;
			versionsButton.Enabled = set;

			if(set)
				fileTextBox.ReadOnly = false;
			else
				fileTextBox.ReadOnly = true;

			browseButton.Enabled = set;
		}

		private int checkCommVer(int handle)
		{
			string realCommVer = "";
			string fileCommVer = "";
			string name = "";
			// The device version is in the form d.dd, so the string compare with name works.
			// For example, a device at 1.42 gives "1.42", which matches "142" from the name with
			// the dot inserted.
			if( getCommVer(handle, ref realCommVer, ref fileCommVer) != ErrorCode.NOERROR)
			{
				return ErrorCode.COULD_NOT_READ_VERSION;
			}
			try
			{
				name = this.sendFile.Name.Substring(8, 3);
				name = name.Insert(1, ".");
				if( name == realCommVer )
				{
					System.Console.Out.WriteLine("Current comm firmware version matches with file");
					System.Console.Out.WriteLine("  Comm = " +realCommVer +", File = " +name);
					return ErrorCode.GOOD_FIRMWARE;
				}
				else
				{
					System.Console.Out.WriteLine("Current comm firmware version does not match with file");
					System.Console.Out.WriteLine("  Comm = " +realCommVer +", File = " +name);
				}
			}
			catch{}

			// A mismatch, or a name too short for Substring, which throws into the empty catch,
			// returns BAD_TEST.
			return ErrorCode.BAD_TEST;
		}
		private int checkControlVer(int handle)
		{
			string realControlVer = "";
			string fileControlVer = "";
			// getControlVer gets an empty file string, so it parses the file's version from the
			// name; both sides come out in the form d.dd.
			if( getControlVer(handle, ref realControlVer, ref fileControlVer) != ErrorCode.NOERROR)
			{
				return ErrorCode.COULD_NOT_READ_VERSION;
			}

			try
			{
				if( realControlVer == fileControlVer )
				{
					System.Console.Out.WriteLine("Current control firmware version matches with file");
					System.Console.Out.WriteLine("  Control = " +realControlVer +", File = " +fileControlVer);
					return ErrorCode.GOOD_FIRMWARE;
				}
				else
				{
					System.Console.Out.WriteLine("Current control firmware version does not match with file");
					System.Console.Out.WriteLine("  Control = " +realControlVer +", File = " +fileControlVer);
				}
			}
			catch{}

			return ErrorCode.BAD_TEST;
		}
		private int checkU3FirmwareVer(int handle)
		{
			string realFirmwareVer = "";
			string fileFirmwareVer = "";
			string fileType = "";
			if( getU3FirmwareVer(handle, ref realFirmwareVer, ref fileFirmwareVer, ref fileType) != ErrorCode.NOERROR)
			{
				return ErrorCode.COULD_NOT_READ_VERSION;
			}
			try
			{
				// Both strings are d.dd: the device version formatted with two decimals and the
				// name's digits with a dot after the first, so 1.40 matches a name holding 140.
				if( realFirmwareVer == fileFirmwareVer )
				{
					System.Console.Out.WriteLine("Current u3 firmware version matches with file");
					System.Console.Out.WriteLine("  U3 Firmware = " +realFirmwareVer +", File = " +fileFirmwareVer);
					return ErrorCode.GOOD_FIRMWARE;
				}
				else
				{
					System.Console.Out.WriteLine("Current U3 firmware version does not match with file");
					System.Console.Out.WriteLine("  U3 firmware = " +realFirmwareVer +", File = " +fileFirmwareVer);
				}
			}
			catch{}

			return ErrorCode.BAD_TEST;
		}
		//returns errors if the .hex filename does not exist 
		private int getCommVer(int handle, ref string commV, ref string fileV)
		{
			double ver = 0;
			try
			{

				try
				{
					// The device is read before the name is checked, so a driver error returns
					// ERR_TYPE even when the name is also bad.
					LabJack.LabJackUD.LJUD.eGet(handle, LJUD_Constants.IO_GET_CONFIG, LJUD_Constants.LJ_chCOMM_FIRMWARE_VERSION, ref ver, 0);  //comm firmware version
				}
				catch(Exception e)
				{
					Console.Out.WriteLine("eGet (COMM_FIRMWARE_VERSION) error : " +e.ToString());
					errorAppend = "eGet (LJ_ioGET_CONFIG, LJ_chCOMM_FIRMWARE_VERSION) error : " +e.ToString() +"\r\n";
					throw new Exception();
				}

				//get the file version
				if( sendFile.Name.Length < 11)
				{
					System.Console.Out.WriteLine("File name is not correct");
					errorAppend = "Could not read version # (filename is " + sendFile.Name +") \r\n"; 
					return ErrorCode.BAD_FILENAME;
				}
				// nogo skips parsing; otherwise characters 8 to 10 of the name must all be digits,
				// else BAD_FILENAME_U3, and a dot goes after the first, so 142 becomes 1.42.
				if(fileV != "nogo")
				{
					fileV = sendFile.Name.Substring(8, 3);
				
					for(int i = 0; i < fileV.Length; i++)
					{
						if( !Char.IsDigit(fileV, i) )
						{
							return ErrorCode.BAD_FILENAME_U3;
						}
					}
					fileV = fileV.Insert(1, ".");
				}


				// The device version is rounded to two decimals, so 1.4200 reads as 1.42 for the
				// string comparisons.
				commV = string.Format("{0:f2}", ver);
				return ErrorCode.NOERROR;
			}
			catch(Exception e)
			{
				errorAppend = errorAppend + e.ToString();
				return ErrorCode.ERR_TYPE;				
			}

		}

		private int getControlVer(int handle, ref string controlV, ref string fileV)
		{
			double ver = 0;
			try
			{

				try
				{
					LabJack.LabJackUD.LJUD.eGet(handle, LJUD_Constants.IO_GET_CONFIG, LJUD_Constants.LJ_chCONTROL_FIRMWARE_VERSION, ref ver, 0);  //control firmware version
				}
				catch(Exception e)
				{
					Console.Out.WriteLine("eGet error (CONTROL_FIRMWARE_VERSION) : " +e.ToString());
					errorAppend = "eGet error (LJ_ioGET_CONFIG, LJ_chCONTROL_FIRMWARE_VERSION) : " +e.ToString() +"\r\n";
					throw new Exception();
				}

				//get the file version
				if(sendFile.Name.Length < 14)
				{
					System.Console.Out.WriteLine("File name is not correct");
					errorAppend = "Could not read version # (filename is " + sendFile.Name +")\r\n"; 
					return ErrorCode.BAD_FILENAME;
				}
				if(fileV != "nogo")
				{
					// Characters 11 to 13 hold the version, after the ten letters of UE9control
					// and one more character; for example digits 173 become 1.73.
					fileV = sendFile.Name.Substring(11, 3);
				
					for(int i = 0; i < fileV.Length; i++)
					{
						if( !Char.IsDigit(fileV, i) )
						{
							return ErrorCode.BAD_FILENAME_U3;
						}
					}

					fileV = fileV.Insert(1, ".");
				}
				controlV = string.Format("{0:f2}", ver);
				return ErrorCode.NOERROR;
			}
			catch(Exception e)
			{
				errorAppend = errorAppend + e.ToString();
				return ErrorCode.ERR_TYPE;				
			}

		}

		//returns errors if the .hex filename does not exist or
		//when the fileType 'A' 'B' or 'C' different from what the .hexcase does 
		//returns the version in firmwareV
		private int getU3FirmwareVer(int handle, ref string firmwareV, ref string fileV, ref string fileType)
		{
			double ver = 0;
			// Unlike the UE9 readers, the name is parsed before the device is read, so a bad name
			// returns without a driver call, and fileV is already set if only the device read
			// fails.
			fileType = ""; 
			try
			{

				//get the file version
				if(sendFile.Name.Length < 14)
				{
					System.Console.Out.WriteLine("File name is not correct");
					errorAppend = "Could not read version # (filename is " + sendFile.Name +")\r\n"; 
					return ErrorCode.BAD_FILENAME;
				}
				else if(String.Compare(sendFile.Name.Substring(0, 3), "U3A", true) == 0 || String.Compare(sendFile.Name.Substring(0, 3), "U3B", true) == 0 || String.Compare(sendFile.Name.Substring(0, 3), "U3C", true) == 0)
				{
					// An A, B or C after U3 moves the digits one place right to index 12 and sets
					// fileType to that letter in lower case.
					fileV = sendFile.Name.Substring(12, 3);
					fileType = sendFile.Name.Substring(2, 1).ToLower();
				}
				else
				{
					// Plain U3firmware names keep the digits at index 11 and leave fileType empty.
					fileV = sendFile.Name.Substring(11, 3);
				}

				for(int i = 0; i < fileV.Length; i++)
				{
					if( !Char.IsDigit(fileV, i) )
					{
						return ErrorCode.BAD_FILENAME_U3;
					}
				}
				fileV = fileV.Insert(1, ".");
				//done getting the file version

				try
				{
					LabJack.LabJackUD.LJUD.eGet(handle, LJUD_Constants.IO_GET_CONFIG, LJUD_Constants.LJ_chFIRMWARE_VERSION, ref ver, 0);  //firmware version
				}
				catch(Exception e)
				{
					Console.Out.WriteLine("eGet error (U3 FIRMWARE_VERSION) : " +e.ToString());
					errorAppend = "eGet error (LJ_ioGET_CONFIG, LJ_chFIRMWARE_VERSION) : " +e.ToString() +"\r\n";
					throw new Exception();
				}

				firmwareV = string.Format("{0:f2}", ver);
				
				return ErrorCode.NOERROR;
			}
			catch(Exception e)
			{
				errorAppend = errorAppend + e.ToString();
				return ErrorCode.ERR_TYPE;				
			}

		}

		private int getSerialNum(int handle, ref uint serialNum)
		{			
			double ver = 0;
			try
			{

				try
				{
					LabJack.LabJackUD.LJUD.eGet(handle, LJUD_Constants.IO_GET_CONFIG, LJUD_Constants.LJ_chSERIAL_NUMBER, ref ver, 0);  //serial number
				}
				catch(Exception e)
				{
					Console.Out.WriteLine("eGet error (SERIAL_NUMBER) : " +e.ToString());
					errorAppend = "eGet error (LJ_ioGET_CONFIG, LJ_chSERIAL_NUMBER) : " +e.ToString() +"\r\n";
					throw new Exception();
				}

				// The driver returns the serial as a double; Convert.ToUInt32 rounds it, and a
				// value outside the uint range throws into SERIAL_READ_ERR.
				serialNum = Convert.ToUInt32(ver);

				return ErrorCode.NOERROR;
			}
			catch(Exception e)
			{
				errorAppend = errorAppend + e.ToString();
				return ErrorCode.SERIAL_READ_ERR;				
			}

		}
		


		private void enableConnectBy(bool set)
		{
			// Invoke holds the worker until the change is done. Besides the two connection radios,
			// only the controls of the selected connection change: the address boxes for Ethernet,
			// the local ID controls for USB.
			if (this.InvokeRequired == true)
			{
				this.Invoke(new enableControlsDelegate(enableConnectBy), new object[] { set });
				return;
			}
			usbButton.Enabled = set;
			ethernetButton.Enabled = set;
			if(set)  //if enable is true - set the radio buttons
			{
				if(ethernetButton.Checked)
				{
					setIPAddressBoxes(false);
				}
				else
				{
					setUSB(false);
				}
			}
			else	//if enable is false - reset the radio buttons
			{
				if(ethernetButton.Checked)
				{
					setIPAddressBoxes(true);
				}
				else
				{
					setUSB(true);
				}
			}
		}

		
		private void enableConnectByUSB(bool set)
		{
			// Same changes as enableConnectBy without marshaling, so it must be called on the
			// window's thread.
			usbButton.Enabled = set;
			ethernetButton.Enabled = set;
			if(set)  //if set is true - set the radio buttons
			{
				if(ethernetButton.Checked)
				{
					setIPAddressBoxes(false);
				}
				else
				{
					setUSB(false);
				}
			}
			else	//if set is false - reset the radio buttons
			{
				if(ethernetButton.Checked)
				{
					setIPAddressBoxes(true);
				}
				else
				{
					setUSB(true);
				}
			}
		}

		private void u3RadioButton_CheckedChanged(object sender, System.EventArgs e)
		{
			if(u3RadioButton.Checked)
			{
				// Choosing U3 forces USB, disables the address boxes and Ethernet, and checks Use
				// first found.
				this.usbButton.Checked = true;
				this.setIPAddressBoxes(true);
				this.ethernetButton.Enabled = false;
				localIDCheckBox.Checked = true;
				
				// With the radio enabled, which means no file is chosen, the checkbox stays
				// usable; with it disabled the local ID is locked to first found and the note is
				// shown.
				if(u3RadioButton.Enabled)
				{
					setUSB(true);
					this.localIDCheckBox.Enabled = true;
					this.ffOnlyText.Visible = false;
					localIDLabel.Enabled = true;
				}
				else
				{
					setUSB(false);
					this.localIDCheckBox.Enabled = false;
					this.ffOnlyText.Visible = true;
					localIDLabel.Enabled = false;
				}
			}
			else
			{
				this.ffOnlyText.Visible = false;
				this.localIDCheckBox.Enabled = true;
				localIDLabel.Enabled = true;
			}
		}

		#region set invoke stuff for text update
		delegate void setStatusBoxDelegate(string status);
		private void setStatusBox(string status)
		{
			// BeginInvoke queues the update without waiting, so a worker is never held up by
			// status text; queued updates run in order, so the last one sent is the one left.
			if (this.InvokeRequired == true)
			{
				setStatusBoxDelegate InvDel = new setStatusBoxDelegate(setStatusBox);
				object[] args = new object[] { status };
				this.BeginInvoke(InvDel, args);
				return;
			}
			this.statusBox.Text = status;
		}

		delegate void setVersionBoxDelegate(string message);
		private void setVersionBox(string message)
		{
			// Same queued, non-waiting update as setStatusBox, for the version box.
			if (this.InvokeRequired == true)
			{
				setVersionBoxDelegate InvDel = new setVersionBoxDelegate(setVersionBox);
				object[] args = new object[] { message };
				this.BeginInvoke(InvDel, args);
				return;
			}
			this.versionBox.Text = message;
		}

		delegate void showMessageBoxDelegate(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon);
		private void showMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			// Invoke is used here instead of BeginInvoke so the worker waits for the user and
			// reads dialRes only after it is set.
			if (this.InvokeRequired == true)
			{
				showMessageBoxDelegate InvDel = new showMessageBoxDelegate(showMessageBox);
				object[] args = new object[] { text, caption, buttons, icon };
				this.Invoke(InvDel, args);
				return;
			}
			// Empty text shows nothing and leaves dialRes unchanged. The text "FAILURE" opens
			// the U3's ProgWarning and also leaves dialRes unchanged. So only a standard box updates the
			// answer that the workers test.
			if(text != "")
			{
				if(text == "FAILURE")
				{
					ProgWarning W = new ProgWarning("U3");
					W.ShowDialog();
				}
				else
				{
					dialRes = MessageBox.Show(text, caption, buttons, icon);
				}
			}
		}
		#endregion

		//returns true if the DLL is in use by another process
		// if there is no error (no other process using labjackud.dll)
		// then errorMessage will point to an emptystring
		public bool isDLLInUse(ref string errorMessage)
		{
			// errorMessage is filled only when a process is found or the scan fails, so callers
			// read the text and the result together.
			errorMessage = "";
			try
			{
				System.Diagnostics.Process [] processes = System.Diagnostics.Process.GetProcesses();
				System.Diagnostics.Process currentProc = System.Diagnostics.Process.GetCurrentProcess();
				foreach(System.Diagnostics.Process p in processes)
				{
					string modName = "";
					try
					{
						// Reading MainModule throws for processes this one may not inspect; those
						// are skipped, not counted.
						modName = p.MainModule.ModuleName;
					}
					catch(Exception e)
					{
						Console.WriteLine(e.ToString());						
						continue;
					}
					//don't consider the current process
					if(modName != currentProc.MainModule.ModuleName)
					{
						// Only module names are compared, so every process whose main module has
						// this program's name is skipped, not just this one.
						System.Diagnostics.ProcessModuleCollection modCol = p.Modules;
						
						//go through the process' dynamic linked libraries to make sure they don't
						//match the UD dll
						foreach(System.Diagnostics.ProcessModule mod in modCol)
						{
							// The driver is matched by file name without regard to case, and each
							// process is listed once because the loop breaks at the first match.
							if( mod.ModuleName.ToLower() == "labjackud.dll")
							{
								if(errorMessage == "")
								{
									errorMessage = "Other processes were found using the UD driver.  Please close the following processes and try programming again: \r\n";
								}
								errorMessage = errorMessage + modName + "\r\n";
								break;
							}
						}
					}
				}
				if(errorMessage != "")
				{				
					return true;
				}
				else
				{
					return false;
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e.ToString());
				// A failure of the scan itself returns false with a warning, so dllCheck shows it
				// and programming goes on.
				errorMessage = "Warning:  VelleTor cannot check for other processes using the UD driver, because " +
					"performance counters are disabled on your system.  Please make sure any other programs using the " +
					"UD driver are closed, and then click OK to continue programming.\n";
				errorMessage += "To stop seeing this warning, you will need to enable " +
					"performance counters on your system.  Refer to the following Microsoft article for " +
					"information on enabling/disabling performance counters: " +
					"http://support.microsoft.com/default.aspx?scid=kb;en-us;Q248993";
				return false;
			}
		}
	}
}

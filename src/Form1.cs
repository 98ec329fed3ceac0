using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Cathexis.IDBlue;

namespace RFID_test
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		IDBlueNET _driver;

		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Button connectButton;
		private System.Windows.Forms.Button scanButton;
		private System.Windows.Forms.TextBox console;
		private System.Windows.Forms.RadioButton write;
		private System.Windows.Forms.RadioButton read;
		private System.Windows.Forms.Button goButton;
		private System.Windows.Forms.TextBox writeBox;
		private System.Windows.Forms.RadioButton clear;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.connectButton = new System.Windows.Forms.Button();
			this.scanButton = new System.Windows.Forms.Button();
			this.console = new System.Windows.Forms.TextBox();
			this.write = new System.Windows.Forms.RadioButton();
			this.read = new System.Windows.Forms.RadioButton();
			this.goButton = new System.Windows.Forms.Button();
			this.writeBox = new System.Windows.Forms.TextBox();
			this.clear = new System.Windows.Forms.RadioButton();
			this.SuspendLayout();
			// 
			// connectButton
			// 
			this.connectButton.Location = new System.Drawing.Point(3, 246);
			this.connectButton.Name = "connectButton";
			this.connectButton.Size = new System.Drawing.Size(72, 20);
			this.connectButton.TabIndex = 0;
			this.connectButton.Text = "Connect";
			this.connectButton.Click += new System.EventHandler(this.connectButton_Click);
			// 
			// scanButton
			// 
			this.scanButton.Location = new System.Drawing.Point(165, 246);
			this.scanButton.Name = "scanButton";
			this.scanButton.Size = new System.Drawing.Size(72, 20);
			this.scanButton.TabIndex = 1;
			this.scanButton.Text = "ID mode";
			this.scanButton.Click += new System.EventHandler(this.scanButton_Click_1);
			// 
			// console
			// 
			this.console.Location = new System.Drawing.Point(0, 0);
			this.console.Multiline = true;
			this.console.Name = "console";
			this.console.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.console.Size = new System.Drawing.Size(240, 185);
			this.console.TabIndex = 2;
			// 
			// write
			// 
			this.write.Checked = true;
			this.write.Location = new System.Drawing.Point(3, 191);
			this.write.Name = "write";
			this.write.Size = new System.Drawing.Size(62, 20);
			this.write.TabIndex = 3;
			this.write.Text = "write";
			this.write.CheckedChanged += new System.EventHandler(this.write_CheckedChanged);
			// 
			// read
			// 
			this.read.Location = new System.Drawing.Point(3, 217);
			this.read.Name = "read";
			this.read.Size = new System.Drawing.Size(50, 20);
			this.read.TabIndex = 4;
			this.read.TabStop = false;
			this.read.Text = "read";
			// 
			// goButton
			// 
			this.goButton.Location = new System.Drawing.Point(81, 246);
			this.goButton.Name = "goButton";
			this.goButton.Size = new System.Drawing.Size(78, 20);
			this.goButton.TabIndex = 5;
			this.goButton.Text = "Data mode";
			this.goButton.Click += new System.EventHandler(this.goButton_Click);
			// 
			// writeBox
			// 
			this.writeBox.Location = new System.Drawing.Point(71, 191);
			this.writeBox.Name = "writeBox";
			this.writeBox.Size = new System.Drawing.Size(169, 21);
			this.writeBox.TabIndex = 6;
			// 
			// clear
			// 
			this.clear.Location = new System.Drawing.Point(187, 217);
			this.clear.Name = "clear";
			this.clear.Size = new System.Drawing.Size(53, 20);
			this.clear.TabIndex = 7;
			this.clear.Text = "clear";
			// 
			// Form1
			// 
			this.Font = new System.Drawing.Font("Tahoma", 8F);
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.clear);
			this.Controls.Add(this.writeBox);
			this.Controls.Add(this.goButton);
			this.Controls.Add(this.read);
			this.Controls.Add(this.write);
			this.Controls.Add(this.console);
			this.Controls.Add(this.scanButton);
			this.Controls.Add(this.connectButton);
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Name = "Form1";
			this.Text = "SelviTor RFID scanner";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing_1);
			this.Load += new System.EventHandler(this.Form1_Load);
			this.ResumeLayout(false);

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

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new Form1());
		}

		private void connectButton_Click(object sender, System.EventArgs e)
		{
			Append("Connecting...");
			Connect();
		}

		/// <summary>
		/// Every other handler uses _driver, so this must run before any button or driver event.
		/// </summary>
		private void Form1_Load(object sender, System.EventArgs e)
		{
			Append ("Loading drivers...");

			// Configure the driver to use a bluetooth connection
			_driver = new IDBlueNET(IDBlueConnectionMethod.Bluetooth);

			// Hook up as many events as are necessary.
			_driver.OnSearchComplete += new Cathexis.IDBlue.SearchComplete(
				_driver_OnSearchComplete);
			_driver.OnConnectFailed += new Cathexis.IDBlue.DeviceEvent(
				_driver_OnConnectFailed);
			_driver.OnDeviceActivated += new Cathexis.IDBlue.DeviceActivated(
				_driver_OnDeviceActivated);
			_driver.OnDeviceDeactivated += new Cathexis.IDBlue.DeviceDeactivated(
				_driver_OnDeviceDeactivated);
			_driver.OnAsyncButtonPress += new Cathexis.IDBlue.ButtonPressed(
				_driver_OnAsyncButtonPress);
			_driver.OnAsyncTagID += new Cathexis.IDBlue.AsyncTagID(
				_driver_OnAsyncTagID);

			Append ("driver successfully loaded.");
		}

		private void _driver_OnSearchComplete()
		{
			MessageBox.Show("SearchComplete");
			Append ("SearchComplete");
		}

		private void _driver_OnConnectFailed()
		{
			Append ("Connect Failed");
		}

		private void _driver_OnDeviceActivated()
		{
			_driver.Timestamp = DateTime.Now;
			Append ("Device activated");
			

		}

		private void _driver_OnDeviceDeactivated()
		{
		}

		/// <summary>
		/// Handle the asynchronous press of the button while a device is connected.
		/// Scans for a tag, then reads, writes or clears its data depending on
		/// the selected option.
		/// </summary>
		/// <remarks>
		/// The ScanMediaId command returns ErrorCode.Success, which is 0, when
		/// it succeeds.  Any other value is treated as failure.
		/// </remarks>
		private void _driver_OnAsyncButtonPress()
		{
			Cathexis.IDBlue.SelectMediaObject mediaObject = default(Cathexis.IDBlue.SelectMediaObject);
			Append ("ASYNC Button press received");

			// read a tag (or see if one exists)
			_driver.BeginCommands();
			ErrorCode ret = _driver.ScanMediaId(ref mediaObject);
			if (ret != ErrorCode.Success) //sucess is actually defined as zero, not the error iddue
			{
				// must be a fail
				_driver.EndCommands(true);
			}
			else
			{
				// Options are tested in the order read, write, clear, and only the first checked
				// one runs.
				if (read.Checked)
				{
					ArrayList data = new ArrayList();
					ArrayList result = new ArrayList();

					// Two passes of 16 blocks each, at offsets 0 and 16, so 32 blocks in all are
					// read.
					for (int i = 0; i < 32; i+=16)
					{
						// A new list is needed each pass because the previous one is already
						// stored in data, and reusing it would overwrite that chunk.
						result = new ArrayList();
						ret = _driver.ReadBlocks(mediaObject.MediaID, i, 16, ref result);
						if (ret != ErrorCode.Success) 
						{
							// must be a fail, print the error
							_driver.EndCommands(true);
							Append ("Error reading tag! i=" + i);
							return;
						} 
						data.Add(result);
						Append("Read 16 blocks of data");
					}
					_driver.EndCommands(false);

					string output = "";
					foreach (ArrayList a in data)
					{
						// Chunks are joined in read order, so blocks 0 to 15 come before blocks 16
						// to 31.
						output += Utils.GetStringFromArrayList(a);
					}
					Append("Read data: \"" + output + "\"");
				} 
				else if (write.Checked && writeBox.Text.Length > 0)
				{
					int l = 0;
					foreach (ArrayList al in Utils.SplitAndCreateArrayList(writeBox.Text, 12))
					{
						ret = _driver.WriteBlocks(mediaObject.MediaID, l, al);
						// The offset advances by each list's element count, so lists land back to
						// back; lists of 12, 12 and 5 start at 0, 12 and 24.
						l += al.Count;
						// On failure the batch is ended with true and the handler returns, so
						// EndCommands(false) is not also reached.
						if (ret != ErrorCode.Success) 
						{
							// must be a fail, print the error
							_driver.EndCommands(true);
                            Append("Error writing to tag!");
							return;
						} 
						Append ("Wrote " + al.Count + " blocks");
					}					
					// Runs only after every list has been written.
					_driver.EndCommands(false); // commit changes
					Append ("Wrote some data");
				}
				else if (clear.Checked)
				{
					int l = 0;
					// Uses the same offset scheme as the write branch.
					foreach (ArrayList al in Utils.CreateClearTagList())
					{
						ret = _driver.WriteBlocks(mediaObject.MediaID, l, al);
						l += al.Count;
						if (ret != ErrorCode.Success) 
						{
							// must be a fail, print the error
							_driver.EndCommands(true);
							Append("Error writing to tag!");
							return;
						} 
						Append ("Wrote " + al.Count + " blocks");
					}					
					_driver.EndCommands(false); // commit changes
					Append ("Cleared tag");
				}
				else _driver.EndCommands(true); // nothing to write: end the batch begun above
			}
		}

		private void _driver_OnAsyncTagID()
		{
			string id = _driver.AsyncData.TagId;
			Append ("Received async tag ID: " + id);
		}

		private void Append(string txt)
		{
			// The TextBox needs "\r\n" to break lines in multiline mode.
			console.Text += (txt + "\r\n");
		}

		private void Connect()
		{
			ErrorCode ret;
		
			// The button toggles: a second press while connected disconnects.
			if (_driver.IsConnected)
			{
				// Disconnect was executed, so disconnect!
				Append("Disconnecting from device " + _driver.Device);
				_driver.Disconnect();
				connectButton.Text = "Connect";
			}
			else 
			{
				// Set the device to scan. On a Bluetooth connection, this is
				// the address of the device.
				_driver.Device = ("00:11:22:33:44:55");
				Append ("Connecting to device: " + _driver.Device);
				
				// Tell the driver to start connecting to the device.  This command
				// is aynchronous because it may take some time.  Your program
				// will attempt to connect to the device now, and when it has 
				// see if it was able to successfully initiate the connection.
				ret = _driver.BeginConnection();
				if (ret != ErrorCode.Success) 
				{
					// Not much we can do if the first step failed.
					MessageBox.Show("Error: could not initiate connection to device");
				}
				else connectButton.Text = "Disconnect";
			}			
		}

		private void goButton_Click(object sender, System.EventArgs e)
		{
			// Both mode buttons turn continuous scanning off before switching the connected mode.
			_driver.ContinuousScanEnabled = false;
			_driver.SetConnectedMode (ConnectedOpMode.ReactiveButton);
			Append ("Connected operating mode set to:");
			Append ("Button pressed / reaktive");
		}

		private void scanButton_Click_1(object sender, System.EventArgs e)
		{
			_driver.ContinuousScanEnabled = false;
			_driver.SetConnectedMode (ConnectedOpMode.SelectedTagId);
			Append ("Connected operating mode set to:");
			Append ("Select Tag ID");
			Append ("Ready to scan...");
		}

		private void write_CheckedChanged(object sender, System.EventArgs e)
		{
			// write starts checked, so writeBox starts enabled.
			if (write.Checked) writeBox.Enabled = true;
			else writeBox.Enabled = false;
		}

		private void Form1_Closing_1(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
				// Exceptions are swallowed so the form still closes when _driver is null or the
				// disconnect or dispose throws.
				Append("Disconnecting from device " + _driver.Device);
				_driver.Disconnect();
				_driver.Dispose();
			}
			catch (Exception) {}
		}
	}
}

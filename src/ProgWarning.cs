/*
 * Shows a fixed-size warning dialog that reports a failed upgrade and gives recovery steps for a
 * named device. The constructor builds the form first, then fills the lower text box with steps
 * naming the device passed in. The OK button is the only control that closes it.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using LabJack.LabJackUD;

namespace VelleTor
{
	/// <summary>
	/// A box that comes up when the programmer is aborted
	/// </summary>
	public class ProgWarning : System.Windows.Forms.Form
	{
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Button okbtn;
		private System.Windows.Forms.TextBox textBox2;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.TextBox textBox1;
		private string deviceName = "";

		/// <summary>
		/// The class constructor
		/// </summary>
		/// <param name="deviceName">The name displayed in the error box, typically should be UE9 or U3</param>
		public ProgWarning(string deviceName)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Runs after InitializeComponent, so this assignment replaces the resource text loaded
			// there. Calling it before InitializeComponent would fail, because textBox2 does not
			// exist yet.
			textBox2.Text = "Recovery procedure:\r\n";
			textBox2.Text += 
			"1. Unplug the " + deviceName + ", wait 5 " +
			"seconds then reconnect the " + deviceName + ", " +
			"and try programming again.\r\n";
			textBox2.Text += 
			"2. If step 1 does not solve the problem, please consult Section 1.2 of the " + 
			deviceName + " Datasheet revision 1.00 or later.";
		}

		/// <summary>
		/// Standard Disposer.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Owned components are released only on an explicit Dispose, not during finalization.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		#region Windows Form Designer generated code
		/// <summary>
		/// Form Designer's InitializeComponent function.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgWarning));
			this.okbtn = new System.Windows.Forms.Button();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.textBox2 = new System.Windows.Forms.TextBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// okbtn
			// 
			this.okbtn.BackColor = System.Drawing.Color.Gray;
			this.okbtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.okbtn.ForeColor = System.Drawing.Color.White;
			this.okbtn.Location = new System.Drawing.Point(168, 200);
			this.okbtn.Name = "okbtn";
			this.okbtn.Size = new System.Drawing.Size(75, 24);
			this.okbtn.TabIndex = 1;
			this.okbtn.Text = "OK";
			this.okbtn.UseVisualStyleBackColor = false;
			this.okbtn.Click += new System.EventHandler(this.okbtn_Click);
			// 
			// textBox1
			// 
			this.textBox1.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(244)), ((System.Byte)(244)), ((System.Byte)(244)));
			this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.textBox1.ForeColor = System.Drawing.Color.Red;
			this.textBox1.Location = new System.Drawing.Point(8, 16);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(392, 80);
			this.textBox1.TabIndex = 2;
			this.textBox1.Text = "!!! WARNING !!!\r\nUPGRADE FAILED\r\nRUNNING PROGRAMS OTHER THAN VelleTor MAY CAUSE D" +
    "AMAGE REQUIRING FACTORY REPAIR!\r\n ";
			this.textBox1.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// textBox2
			// 
			this.textBox2.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(244)), ((System.Byte)(244)), ((System.Byte)(244)));
			this.textBox2.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBox2.Location = new System.Drawing.Point(8, 104);
			this.textBox2.Multiline = true;
			this.textBox2.Name = "textBox2";
			this.textBox2.Size = new System.Drawing.Size(392, 80);
			this.textBox2.TabIndex = 3;
			this.textBox2.Text = resources.GetString("textBox2.Text");
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(244)), ((System.Byte)(244)), ((System.Byte)(244)));
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panel1.Controls.Add(this.textBox1);
			this.panel1.Controls.Add(this.okbtn);
			this.panel1.Controls.Add(this.textBox2);
			this.panel1.Location = new System.Drawing.Point(7, 7);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(407, 235);
			this.panel1.TabIndex = 4;
			// 
			// ProgWarning
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.AutoSize = true;
			this.BackColor = System.Drawing.Color.Black;
			this.ClientSize = new System.Drawing.Size(422, 250);
			this.ControlBox = false;
			this.Controls.Add(this.panel1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ProgWarning";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "!!!WARNING!!!";
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Closes the page when the button is pressed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void okbtn_Click(object sender, System.EventArgs e)
		{
			// ControlBox is false, so this button is the only way inside the form to dismiss it.
			this.Close();
		}
	}
}

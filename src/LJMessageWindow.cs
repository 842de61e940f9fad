/*
 * A fixed-size message box with no title-bar buttons. The constructor builds the designer layout,
 * then puts the caller's title and text over the placeholders. The OK button carries
 * DialogResult.OK, so when the form is shown with ShowDialog, clicking it sets that result and
 * closes the form.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace VelleTor
{
	/// <summary>
	/// Summary description for LJMessageWindow.
	/// </summary>
	public class LJMessageWindow : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Button okbtn;
		private System.Windows.Forms.Label message;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public LJMessageWindow(string windowTitle, string message)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Both assignments must follow InitializeComponent, because the label does not exist
			// before it and the designer's placeholder text would otherwise replace these values.
			this.Text = windowTitle;
			this.message.Text = message;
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LJMessageWindow));
            this.panel1 = new System.Windows.Forms.Panel();
            this.message = new System.Windows.Forms.Label();
            this.okbtn = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(244)))), ((int)(((byte)(244)))), ((int)(((byte)(244)))));
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel1.Controls.Add(this.message);
            this.panel1.Controls.Add(this.okbtn);
            this.panel1.Location = new System.Drawing.Point(8, 8);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(416, 176);
            this.panel1.TabIndex = 0;
            // 
            // message
            // 
            this.message.Location = new System.Drawing.Point(16, 16);
            this.message.Name = "message";
            this.message.Size = new System.Drawing.Size(384, 96);
            this.message.TabIndex = 3;
            this.message.Text = "default";
            this.message.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // okbtn
            // 
            this.okbtn.BackColor = System.Drawing.Color.Gray;
            this.okbtn.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okbtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.okbtn.ForeColor = System.Drawing.Color.White;
            this.okbtn.Location = new System.Drawing.Point(168, 136);
            this.okbtn.Name = "okbtn";
            this.okbtn.Size = new System.Drawing.Size(75, 24);
            this.okbtn.TabIndex = 2;
            this.okbtn.Text = "OK";
            this.okbtn.UseVisualStyleBackColor = false;
            // 
            // LJMessageWindow
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.AutoSize = true;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(430, 196);
            this.ControlBox = false;
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LJMessageWindow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "LJMessageWindow";
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion
	}
}

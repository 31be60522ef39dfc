/*
 * Shows a borderless, centered window with the about bitmap from the embedded resources and a
 * read-only version line beneath it; clicking the picture closes it.
 */
using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace certstoreupdater
{

	public class AboutForm : Form
	{
		private PictureBox pictureBox;

		private TextBox versionTextBox;

		private Image image;

		private System.ComponentModel.Container components;

		public AboutForm(InstallSettings installSettings)
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager("certstoreupdater.certstoreupdater.bitmaps", System.Reflection.Assembly.GetExecutingAssembly());
			// Loaded before InitializeComponent because the picture box size, the text box
			// position and the client size are all taken from this image. A missing image leaves
			// it null, and those lines would throw.
			image = (Image)resources.GetObject("about");
			InitializeComponent();
			pictureBox.Image = image;
			versionTextBox.Text = "Version " + InstallSettings.getVersion();
		}

		private void DisposeComponents()
		{
			if (components != null)
			{
				components.Dispose();
			}
		}

		private void InitializeComponent()
		{
			pictureBox = new PictureBox();
			versionTextBox = new TextBox();
			((System.ComponentModel.ISupportInitialize)pictureBox).BeginInit();
			SuspendLayout();
			pictureBox.Location = new Point(0, 0);
			pictureBox.Name = "pictureBox";
			pictureBox.Size = new Size(image.Width, image.Height);
			pictureBox.TabIndex = 0;
			pictureBox.TabStop = false;
			pictureBox.Click += pictureBox2_Click;
			versionTextBox.BackColor = SystemColors.ControlDark;
			versionTextBox.BorderStyle = BorderStyle.None;
			versionTextBox.Location = new Point(5, image.Height);
			versionTextBox.Name = "versionTextBox";
			versionTextBox.ReadOnly = true;
			versionTextBox.Size = new Size(463, 13);
			versionTextBox.TabIndex = 1;
			versionTextBox.TabStop = false;
			base.BackColor = SystemColors.ControlDark;
			ClientSize = new Size(image.Width, image.Height + 13);
			Controls.Add(versionTextBox);
			Controls.Add(pictureBox);
			FormBorderStyle = FormBorderStyle.None;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "AboutForm";
			SizeGripStyle = SizeGripStyle.Hide;
			StartPosition = FormStartPosition.CenterScreen;
			((System.ComponentModel.ISupportInitialize)pictureBox).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}

		private void pictureBox2_Click(object sender, EventArgs e)
		{
			Close();
		}

		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				try
				{
					DisposeComponents();
				}
				finally
				{
					base.Dispose(true);
				}
				return;
			}
			base.Dispose(false);
		}
	}
}

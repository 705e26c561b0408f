/*
 * Shows a modal question dialog about one file and lets the user pick one of four update choices.
 * The constructor builds the controls, attaches a context-help id to each, fills the message from
 * a localized format string and starts the choice at SkipThis. Each button carries
 * DialogResult.OK, so any of them closes the dialog, and its Click handler records the choice in
 * m_updateOption for the caller to read through UpdateOption. Closing the window any other way
 * leaves the SkipThis default in place.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DataExtraction
{
    internal class OutOfDateDialog : Form
    {
        private const string DEXT_HIDC_PICTUREBOX = "DEXT_HIDC_PICTUREBOX";
        private const string DEXT_HIDC_TEXTBOX = "DEXT_HIDC_TEXTBOX";
        private const string DEXT_HIDC_SKIPTHIS_BTN = "DEXT_HIDC_SKIPTHIS_BTN";
        private const string DEXT_HIDC_UPDATEALL_BTN = "DEXT_HIDC_UPDATEALL_BTN";
        private const string DEXT_HIDC_UPDATETHIS_BTN = "DEXT_HIDC_UPDATETHIS_BTN";
        private const string DEXT_HIDC_SKIPALL_BTN = "DEXT_HIDC_SKIPALL_BTN";
        // Returns the selected user option.
        public UpdateOptionEnum UpdateOption
        {
            get { return m_updateOption; }
            set { m_updateOption = value; }
        }

        public enum UpdateOptionEnum {UpdateThis, UpdateAll, SkipThis, SkipAll};

        /// <summary>
        /// The file name is substituted into the OutOfDataDialogText resource string, and the
        /// question icon comes from the system icons rather than from the designer resources.
        /// </summary>
        public OutOfDateDialog(string filename)
        {
            InitializeComponent();
            helpProvider = new Autodesk.AutoCAD.Internal.Forms.HelpProvider();
            helpProvider.HelpTopic = "OutOfDateDialog";
            // Controls
            helpProvider.Add(pictureBox, DEXT_HIDC_PICTUREBOX);
            helpProvider.Add(textBox, DEXT_HIDC_TEXTBOX);
            helpProvider.Add(skipThisButton, DEXT_HIDC_SKIPTHIS_BTN);
            helpProvider.Add(updateAllButton, DEXT_HIDC_UPDATEALL_BTN);
            helpProvider.Add(updateThisButton, DEXT_HIDC_UPDATETHIS_BTN);
            helpProvider.Add(skipAllButton, DEXT_HIDC_SKIPALL_BTN);
            m_updateOption = UpdateOptionEnum.SkipThis;
            m_fileName = filename;
            textBox.Text = String.Format(LocalResources.GetString("OutOfDataDialogText"), m_fileName);
            pictureBox.Image = SystemIcons.Question.ToBitmap();
        }

        /// <summary>
        /// Each handler runs on the button click before ShowDialog returns, so UpdateOption already
        /// holds the choice when the caller reads it.
        /// </summary>
        private void updateThisButton_Click(object sender, System.EventArgs e)
        {
            m_updateOption = UpdateOptionEnum.UpdateThis;
        }

        private void updateAllButton_Click(object sender, System.EventArgs e)
        {
            m_updateOption = UpdateOptionEnum.UpdateAll;
        }

        private void skipThisButton_Click(object sender, System.EventArgs e)
        {
            m_updateOption = UpdateOptionEnum.SkipThis;
        }

        private void skipAllButton_Click(object sender, System.EventArgs e)
        {
            m_updateOption = UpdateOptionEnum.SkipAll;
        }

        /// <summary>
        /// Disposes the designer components container only when called from Dispose rather than a
        /// finalizer, then lets Form release the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
			  }
			}
			base.Dispose( disposing );
        }

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OutOfDateDialog));
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.skipThisButton = new System.Windows.Forms.Button();
			this.updateAllButton = new System.Windows.Forms.Button();
			this.updateThisButton = new System.Windows.Forms.Button();
			this.textBox = new System.Windows.Forms.Label();
			this.skipAllButton = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
			this.SuspendLayout();
			// 
			// pictureBox
			// 
			resources.ApplyResources(this.pictureBox, "pictureBox");
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.TabStop = false;
			// 
			// skipThisButton
			// 
			resources.ApplyResources(this.skipThisButton, "skipThisButton");
			this.skipThisButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.skipThisButton.Name = "skipThisButton";
			this.skipThisButton.UseVisualStyleBackColor = true;
			this.skipThisButton.Click += new System.EventHandler(this.skipThisButton_Click);
			// 
			// updateAllButton
			// 
			resources.ApplyResources(this.updateAllButton, "updateAllButton");
			this.updateAllButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.updateAllButton.Name = "updateAllButton";
			this.updateAllButton.UseVisualStyleBackColor = true;
			this.updateAllButton.Click += new System.EventHandler(this.updateAllButton_Click);
			// 
			// updateThisButton
			// 
			resources.ApplyResources(this.updateThisButton, "updateThisButton");
			this.updateThisButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.updateThisButton.Name = "updateThisButton";
			this.updateThisButton.UseVisualStyleBackColor = true;
			this.updateThisButton.Click += new System.EventHandler(this.updateThisButton_Click);
			// 
			// textBox
			// 
			resources.ApplyResources(this.textBox, "textBox");
			this.textBox.Name = "textBox";
			// 
			// skipAllButton
			// 
			this.skipAllButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			resources.ApplyResources(this.skipAllButton, "skipAllButton");
			this.skipAllButton.Name = "skipAllButton";
			this.skipAllButton.UseVisualStyleBackColor = true;
			this.skipAllButton.Click += new System.EventHandler(this.skipAllButton_Click);
			// 
			// OutOfDateDialog
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.skipAllButton);
			this.Controls.Add(this.textBox);
			this.Controls.Add(this.pictureBox);
			this.Controls.Add(this.skipThisButton);
			this.Controls.Add(this.updateAllButton);
			this.Controls.Add(this.updateThisButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.HelpButton = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "OutOfDateDialog";
			this.ShowInTaskbar = false;
			((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

        private IContainer components;
        private PictureBox pictureBox;
        private Button skipThisButton;
        private Button updateAllButton;
        private Button updateThisButton;
        private Autodesk.AutoCAD.Internal.Forms.HelpProvider helpProvider;
        private Label textBox;
        private Button skipAllButton;
        private UpdateOptionEnum m_updateOption;
        private string m_fileName;
    }
}

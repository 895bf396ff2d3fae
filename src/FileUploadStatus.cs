/*
 * A user control with a caption and a progress bar ranged 0 to 100. The bar is public so the
 * owning form can set its value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selvotro
{
    #region class FileUploadStatus

    /// <summary>
    /// The panel that shows a file transfer's progress; ProVis6's timer writes progressBar1.
    /// </summary>
    public class FileUploadStatus : UserControl
    {
        public ProgressBar progressBar1;
        private Label label1;

        /// <summary>
        /// Without the SupportsTransparentBackColor style, Windows Forms throws an
        /// ArgumentException when a BackColor with alpha below 255 is set.
        /// </summary>
        public FileUploadStatus()
        {
            // ProVis6 gives the panel a semi-transparent BackColor.
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            InitializeComponent();
        }

        #region Designer

        private void InitializeComponent()
        {
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Location = new System.Drawing.Point(12, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(221, 20);
            this.label1.Text = "File transfer in progress ...";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 48);
            this.progressBar1.Maximum = 100;
            this.progressBar1.Minimum = 0;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(221, 23);
            this.progressBar1.TabIndex = 0;
            // 
            // FileUploadStatus
            // 
            this.Controls.Add(this.label1);
            this.Controls.Add(this.progressBar1);
            this.Name = "FileUploadStatus";
            this.Size = new System.Drawing.Size(245, 96);
            this.ResumeLayout(false);
        }

        #endregion
    }

    #endregion
}

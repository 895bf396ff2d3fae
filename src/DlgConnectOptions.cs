/*
 * Lets the user pick a past device address or type a new one. It parses the address into a host
 * and port and writes them into the shared Conn, then records the entry in the history file before
 * closing with OK. Cancel closes without touching Conn.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selvotro
{
    #region class DlgConnectOptions

    /// <summary>
    /// Asks which device to connect to: an entry of the history or a typed host, host:port or
    /// host::port. OK sets the connection's host and port and records the entry.
    /// </summary>
    public class DlgConnectOptions : Form
    {
        private Conn conn;
        private ConnHist connHist;

        private Label label1;
        private ComboBox cmbHost;
        private Button btnOK;
        private Button btnCancel;

        public DlgConnectOptions(Conn conn)
        {
            this.conn = conn;
            InitializeComponent();
            // An unreadable or missing history file gives an empty list here, so the box simply
            // starts blank.
            connHist = new ConnHist(Helper.HistoryFilename);
            cmbHost.Items.AddRange(connHist.Entries.ToArray());
            // Entries are stored newest first, so the most recent device is preselected.
            if (cmbHost.Items.Count > 0)
                cmbHost.SelectedIndex = 0;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // As in Load, the last ':' part is the port, 5900 when there is none.
            String[] parts = cmbHost.Text.Trim().Split(':');
            int port = 5900;
            if (parts[0].Length == 0 || (parts.Length > 1 && !Int32.TryParse(parts[parts.Length - 1], out port)))
            {
                MessageBox.Show("Enter the device's address as host, host:port or host::port.", "Connect", MessageBoxButtons.OK);
                return;
            }

            conn.Host = parts[0];
            conn.Port = port;
            // The entry is always stored as host::port, even if no port was typed, so a history
            // entry parses back to the same host and port.
            connHist.Add(conn.Host + "::" + conn.Port);
            connHist.Save(Helper.HistoryFilename);
            // Setting DialogResult closes the modal dialog. The invalid-input path returns before
            // this, so the dialog stays open for correction.
            DialogResult = DialogResult.OK;
        }

        #region Designer

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.cmbHost = new System.Windows.Forms.ComboBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Text = "Device:";
            // 
            // cmbHost
            // 
            this.cmbHost.Location = new System.Drawing.Point(62, 12);
            this.cmbHost.Name = "cmbHost";
            this.cmbHost.Size = new System.Drawing.Size(210, 21);
            this.cmbHost.TabIndex = 0;
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(116, 45);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(197, 45);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            // 
            // DlgConnectOptions
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(284, 80);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cmbHost);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DlgConnectOptions";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Connect to a Device";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }

    #endregion
}

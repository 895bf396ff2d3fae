/*
 * Runs a remote-screen viewer window that connects through a Conn object to an RFB server, draws
 * the 1024x768 frame buffer below a toolbar, and forwards keyboard and mouse input as RFB client
 * messages. On load, the target comes from the command line or from a connection dialog. The form
 * then subscribes to Conn's painting, screen, transfer and alert events and starts the session
 * with conn.Run, passing it the frame buffer bitmap by reference. Screen updates invalidate
 * regions that OnPaint redraws from that bitmap, and a one-second timer mirrors the transfer
 * progress that OnFileTransferUpdate records. Key and pointer senders stop the connection and
 * blank the display when a write fails, and closing waits for an active transfer before stopping
 * the connection and closing the log file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using System.Reflection;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using Vnc.RfbProto;
using Vnc.Exceptions;
using Vnc.Utils;

using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Security;
using System.Security.Permissions;


namespace Selvotro
{
    #region class ProVis6   

    public class ProVis6 : Form
    {

        /// <summary>
        /// Win32 message number for a left button press in the non-client area, and the hit-test
        /// code for the caption.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        /// <summary>
        /// X keysym values sent in RFB key events; TranslateKeyto_VNC_XK_Key and SpecKeyUp send
        /// these in place of Windows key codes.
        /// </summary>
        protected const uint CtrlKey = 0xFFE3;
        protected const uint AltKey = 0xFFE9;
        protected const uint EnterKey = 0xFF0D;
        protected const uint DelKey = 0xFFFF;
        protected const uint EscKey = 0xFF1B;
        protected const uint ShiftKey = 0xFFE1;

        #region Variable Declatations

        private Point start_point = new Point(0, 0);

        /// <summary>
        /// Static, and set in Load to the executing assembly's folder; screen captures and the log
        /// file go under it.
        /// </summary>
        public static string execPath = String.Empty;
        private string[] args;

        /// <summary>
        /// The one connection used by every handler; NewConnection_Click stops it and runs it again
        /// rather than creating another.
        /// </summary>
        private Conn conn = new Conn();

        private POM PwdOftheMonth = new POM();

        MenuStrip ms = new MenuStrip();

        /// <summary>
        /// Opened in Load over ProVIS6.txt and closed at the end of FormClosing; Logit writes
        /// through it.
        /// </summary>
        private StreamWriter sw;

        private ToolStripMenuItem windowMenu;
        private ToolStripMenuItem windowAboutMenu;
        private ToolStripMenuItem windowNewMenu;
        private ToolStripMenuItem windowScreenCaptureMenu;
        private ToolStripMenuItem windowFileTransferMenu;
        private ToolStripMenuItem windowExit;

        /// <summary>
        /// Set by OnAlertUpdate from Conn's alert event; OnMouseEvent reads it to decide whether
        /// pointer events are sent.
        /// </summary>
        private bool MaintenanceModeFlag = false;
        
        /// <summary>
        /// Position of the frame buffer inside the client area. They are static, so all instances
        /// share them. Load sets offset_Y to the toolbar height, and the paint, invalidate and
        /// pointer code all apply them.
        /// </summary>
        private static int offset_X = 0;
        private static int offset_Y = 0;

        private System.Windows.Forms.Timer FileDownloadTimer;
        /// <summary>
        /// Written by OnFileTransferUpdate and read by the timer tick and by the closing wait loop,
        /// which polls them while the UI thread sleeps; volatile makes each read see the latest
        /// write.
        /// </summary>
        private volatile Boolean downloading_flag = false;
        private volatile int percent_complete = 0;

        /// <summary>
        /// Built from the offsets as they stand when the form is constructed, before Load sets
        /// offset_Y.
        /// </summary>
        Rectangle MaintenanceModemouseExclusionRect = new Rectangle(offset_X, 400 + offset_Y, 1024 + offset_X, 100);

        /// <summary>
        /// Remote screen image, 1024x768 at 32 bits per pixel. It is passed to conn.Run by
        /// reference, drawn by OnPaint, saved by ScreenCapture_Click and replaced by BlackoutRFB.
        /// </summary>
        private Bitmap bmpFrameBuffer = new Bitmap(1024, 768, PixelFormat.Format32bppRgb);

        private FileUploadStatus fileUploadStatus1;
        private ToolStrip toolStrip1;
        private ToolStripButton toolStripButton1;
        private ToolStripButton toolStripButton2;
        private ToolStripButton toolStripButton3;

        private System.ComponentModel.IContainer components = null;

        #endregion

        #region Init Methods

        public ProVis6()
        {
            InitializeComponent();
            fileUploadStatus1.Visible = false;
        }

        /// <summary>
        /// Runs once, when the form is first shown: it sets paths, sizes the window, opens the log,
        /// picks the target and starts the session. The finally block closes the form whenever the
        /// connection is not up afterwards, whether setup finished, was cancelled or threw.
        /// </summary>
        private void Pro6Remote_Load(object sender, System.EventArgs e)
        {
            #region Init Vars

            execPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            args = Environment.GetCommandLineArgs();

            // The frame buffer is drawn below the toolbar, so every vertical coordinate is shifted
            // by the toolbar's height.
            offset_Y = toolStrip1.Height;

            // The client area is sized to hold the 1024x768 frame plus the toolbar, whatever the
            // borders and title bar take.
            ClientSize = new Size(1024, 768 + toolStrip1.Height);

            // This StreamWriter constructor replaces the contents of any earlier log file.
            sw = new StreamWriter(Path.Combine(execPath, "ProVIS6.txt"));
            #endregion

            try
            {
                String IP = String.Empty;
                // IP is filled from the command line; only its length decides whether the dialog
                // is skipped.
                bool goodArgs = Security.FindIPinArgs(args, ref IP);

                if (IP.Length > 0)
                {
                    // The port defaults to 5900 and is replaced by the text after the last colon,
                    // so "host:5901" gives host "host" and port 5901, while "host" alone keeps
                    // 5900. A non-numeric port makes Convert.ToInt32 throw, and the finally block
                    // then closes the form.
                    conn.Port = 5900;
                    String[] _ip = IP.Split(':');
                    IP = _ip[0];

                    if (_ip.Length > 1)
                        conn.Port = Convert.ToInt32(_ip[_ip.Length - 1]);

                    conn.Host = IP;
                    // Each target taken from the arguments is added to the history file as
                    // host::port and saved at once.
                    ConnHist conHist = new ConnHist(Helper.HistoryFilename);
                    conHist.Add(conn.Host + "::" + conn.Port);
                    conHist.Save(Helper.HistoryFilename);
                }
                else
                {
                    // Let the user pick who to connect to and how to connect.
                    DlgConnectOptions dlg = new DlgConnectOptions(conn);

                    DialogResult rslt = dlg.ShowDialog();
                    // The dialog receives conn as its argument; on OK, conn is used as it stands
                    // afterwards.
                    dlg.Dispose();

                    if (rslt != System.Windows.Forms.DialogResult.OK)
                    {
                        ResetMenus();
                        // Cancelling closes the form and connects to nothing.
                        this.Close();
                        return;
                    }
                }

                /// Wire up events.
                Cursor = Cursors.WaitCursor;
                // Handlers are attached before Run, so events raised once the session starts reach
                // the form.
                conn.IsPainting += new Conn.IsPaintingUpdateEventHandler(IsPainting);
                conn.ScreenUpdate += new Conn.ScreenUpdateEventHandler(OnChanged);
                conn.FileTransferUpdate += new Conn.FileUploadUpdateEventHandler(OnFileTransferUpdate);
                conn.AlertUpdate += new Conn.AlertModeEventHandler(OnAlertUpdate);
                ResetMenus();
                // The ref parameter lets Run replace the bitmap that this form draws and saves.
                conn.Run(ref bmpFrameBuffer);                

                Cursor = Cursors.Default;
            }
            finally
            {
                if (!conn.IsConected)
                    this.Close();
            }
        }
        #endregion

        #region Routines to Update the State of the RFB Display

        private void ResetMenus()
        {
        }

        public void OnChanged(Rectangle r)
        {
            // The dirty rectangle is widened by 40 pixels and its height doubled before
            // invalidating, so an update of 100x20 at (10,50) repaints 140x40. It is moved by the
            // offsets first, since the bitmap is drawn below the toolbar.
            r.Offset(offset_X, offset_Y);
            r.Width = r.Width + 40; r.Height = r.Height * 2;
            Invalidate(r, false);
        }

        public void IsPainting(bool wait)
        {
        }

        public void OnAlertUpdate(bool flag)
        {
            MaintenanceModeFlag = flag;
        }

        /// <summary>
        /// Clamps progress above 100 to 100. A report of 0 marks a transfer as started, and 100
        /// marks it finished and re-enables the window menu items; values in between only update
        /// the percentage. Exceptions from the menu updates are ignored, so the flags stay set.
        /// </summary>
        public void OnFileTransferUpdate(int percent)
        {
            if (percent > 100) percent = 100;

            percent_complete = percent;

            if (percent_complete == 0)
            {
                downloading_flag = true;
            }

            if (percent_complete == 100)
            {
                downloading_flag = false;

                try
                {
                    windowNewMenu.Enabled = true;
                    windowFileTransferMenu.Enabled = true;
                    windowExit.Enabled = true;
                }
                catch (Exception) { }               
            }
        }

        // Blanks the frame buffer and resets the menus.
        private void BlackoutRFB(bool AttemptReconnect)
        {
            // A new bitmap replaces the old one, and Format32bppRgb starts all black, so the last
            // remote image is cleared. The caller has stopped the connection that drew the old one.
            bmpFrameBuffer.Dispose();
            bmpFrameBuffer = new Bitmap(1024, 768, PixelFormat.Format32bppRgb);
            Invalidate();            
            
            ResetMenus();

            if (AttemptReconnect)
            {
            }
        }

        #endregion
        
        #region Menu Event Handlers

        // Click handler for the 'About' button.  Displays the about form.
        public  void About_Click(Object Sender, EventArgs e)
        {
            AboutPro6Remote about = new AboutPro6Remote();
            about.ShowDialog();
        }

        // Close the Selvotro Program
        public void Exit_Click(Object Sender, EventArgs e)
        {
            // Close raises FormClosing, which may wait for a running transfer; hence the wait
            // cursor.
            Cursor = Cursors.WaitCursor;
            this.Close();
        }

        private void lblmachine_Click(object sender, EventArgs e)
        {
            // Passes its own non-null EventArgs, so NewConnection_Click shows its dialog.
            NewConnection_Click(sender, e);
        }

        #endregion

        #region Add NEW Connection Event Handlers

        /// <summary>
        /// Saves the current frame buffer as a BMP in a screencapture folder beside the executable,
        /// creating the folder if needed. Any failure, from folder creation to saving, is reported
        /// in a message box and the cursor is reset.
        /// </summary>
        public void ScreenCapture_Click(Object Sender, EventArgs e)
        {
            try
            {
                Cursor = Cursors.WaitCursor;

                DateTime dt = DateTime.Now;

                String ScreenCapturePath = Path.Combine(execPath, "screencapture");

                if (!Directory.Exists(ScreenCapturePath))
                    Directory.CreateDirectory(ScreenCapturePath);

                // The name is the server name, "_Image_", the short date and the long time in the
                // current culture. Colons and slashes are removed because Windows file names
                // cannot hold them, and " AM"/" PM" suffixes are dropped.
                String Bmpfilename = conn.RemoteServerName + "_Image_" + dt.ToShortDateString();
                Bmpfilename = Bmpfilename + "_" + dt.ToLongTimeString() + ".bmp";
                Bmpfilename = Bmpfilename.Replace(":", "");
                Bmpfilename = Bmpfilename.Replace("/", "");
                Bmpfilename = Bmpfilename.Replace(" AM", "");
                Bmpfilename = Bmpfilename.Replace(" PM", "");

                bmpFrameBuffer.Save(Path.Combine(ScreenCapturePath, Bmpfilename), ImageFormat.Bmp);
                MessageBox.Show("Image saved as " + Bmpfilename, "Screen Capture", MessageBoxButtons.OK);

                Cursor = Cursors.Default;
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                MessageBox.Show("Image not saved: " + ex.Message, "Screen Capture", MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Does nothing when disconnected. Otherwise it places the progress panel under the toolbar
        /// at the right edge, resets progress and sends the file-transfer event; the timer starts
        /// only after the send succeeds. If the send fails, progress is set to 100 and downloading
        /// is cleared, so the state reads as finished.
        /// </summary>
        public void FileTransfer_Click(Object Sender, EventArgs e)
        { 
            if (!conn.IsConected)
                return;

            fileUploadStatus1.Top = toolStrip1.Height;
            fileUploadStatus1.Left = this.Width - fileUploadStatus1.Width;

            percent_complete = 0;

            byte[] msg = RfbProtoUtil.GetFileTransferEventMsg();

            try
            {
                conn.WriteBytes(msg, RfbCliMsgType.MsgTypeFileTransferEvent);
                FileDownloadTimer.Enabled = true;
            }
            catch (Exception)
            {
                downloading_flag = false;
                percent_complete = 100;
            }
        }

        /// <summary>
        /// Creates a new Connection to a Host, if the user chooses.  Otherwise the current session
        /// is continued.
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="e"></param>
        public void NewConnection_Click(Object Sender, EventArgs e)
        {
            // A null EventArgs makes the whole call do nothing.
            if (e != null)
            {
                DlgConnectOptions dlg = new DlgConnectOptions(conn);

                DialogResult rslt = dlg.ShowDialog();

                if (rslt == DialogResult.OK)
                {
                    Cursor = Cursors.WaitCursor;
                    // The order is: stop the old session, blank the display, wait, then run again
                    // into the new bitmap.
                    conn.Stop();
                    BlackoutRFB(false);

                    // This delay is necessary ... it gives the RFB client a chance to settle
                    // properly after re-establishing communications with the MODIT.
                    System.Threading.Thread.Sleep(750);
                    conn.Run(ref bmpFrameBuffer);
                    System.Threading.Thread.Sleep(50);
                    // A left press and release at client point (1,1) follow the restart, sent
                    // through OnMouseEvent and so subject to its argument, connection and mode
                    // checks.
                    OnMouseEvent(1, 1, true, false);
                    System.Threading.Thread.Sleep(50);
                    OnMouseEvent(1, 1, false, false);
                    Cursor = Cursors.Default;
                }

                // The dialog is disposed and ResetMenus runs whether or not the user chose OK.
                dlg.Close();
                dlg.Dispose();

                ResetMenus();
            }
        }

        #endregion
        private void Pro6Remote_FormClosed(object sender, FormClosedEventArgs e)
        {
        }
        #region Message Handlers

        // Overrides the base OnPaintBackguard method so as to limit drawing overhead.
        protected override void OnPaintBackground(PaintEventArgs e) { }

        // The Primary Repainting Methods for the Drawing of the Fame Buffer
        private void OnPaint(object sender, PaintEventArgs e)
        {
            // Always draws the whole 1024x768 bitmap at the offsets; the paint clip limits what
            // reaches the screen to the invalidated region.
            Rectangle rect = new Rectangle(offset_X, offset_Y, 1024, 768);
            try
            {
                // FrameBufferLocked is raised around the draw, and OnMouseEvent also reads it.
                // Exceptions during drawing are swallowed.
                conn.FrameBufferLocked = true;
                e.Graphics.DrawImage(bmpFrameBuffer, rect);
                conn.FrameBufferLocked = false;
            }
            catch { }
        }

        // Mouse Event Routines

        private void SendSimplekey(uint KeyVal)
        {
            // A press followed by a release; button_Click uses it for values stored in a button's
            // Tag.
            SendKey(KeyVal, true);
            SendKey(KeyVal, false);
        }

        /// <summary>
        /// Receives only characters whose KeyDown was not suppressed. Letters, digits, punctuation,
        /// whitespace and the listed symbols are sent with their character code as the keysym. Any
        /// other character sends nothing, and exceptions are swallowed.
        /// </summary>
        private void Pro6Remote_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                if (char.IsLetterOrDigit(e.KeyChar) || Char.IsPunctuation(e.KeyChar) || Char.IsWhiteSpace(e.KeyChar) ||
                    e.KeyChar == '~' || e.KeyChar == '`' || e.KeyChar == '<' || e.KeyChar == '>' || e.KeyChar == '|' || e.KeyChar == '=' || e.KeyChar == '+'
                    || e.KeyChar == '$' || e.KeyChar == '[' || e.KeyChar == ']' || e.KeyChar == '(' || e.KeyChar == ')' || e.KeyChar == '&' || e.KeyChar == '#' || e.KeyChar == '=' || e.KeyChar == '*' || e.KeyChar == '@'
                    || e.KeyChar == '/' || e.KeyChar == '.' || e.KeyChar == '-' || e.KeyChar == '^'
                    )
                {
                    SendKey(e.KeyChar, true);
                    SendKey(e.KeyChar, false);
                }

                // Send Backspace
                else if (e.KeyChar == 8)
                {
                    // Backspace arrives as 8; ORing it with 0xFF00 gives 0xFF08, and that value is
                    // sent.
                    uint val = e.KeyChar;
                    val = val | 0xff00;
                    SendKey(val, true);
                    SendKey(val, false);
                }
                SpecKeyUp();
            }
            catch (Exception)
            {
            }
        }

        private void Pro6Remote_KeyDown(object sender, KeyEventArgs e)
        {
            // Keys that TranslateKeyto_VNC_XK_Key sends itself are suppressed, so no KeyPress
            // follows and the remote side does not receive them twice. KeyPreview is on, so this
            // runs before any child control sees the key.
            e.SuppressKeyPress = TranslateKeyto_VNC_XK_Key(e.KeyCode);
        }

        /// <summary>
        /// Maps a Windows key code to a keysym. When a mapping exists, it sends a press and release
        /// at once, then any pending modifier releases; modifier keys are sent as a full press and
        /// release like any other key. Returns whether the key was handled, and unmapped keys
        /// return false and are left to KeyPress. Every call ends by clearing both hold flags.
        /// </summary>
        private bool TranslateKeyto_VNC_XK_Key(Keys keyCode)
        {
            uint KeyVAl = 0;

            bool result = true;
            switch (keyCode)
            {
                case (Keys)0xFFB7: KeyVAl = 0xFFB7; break;
                case (Keys)0xFFB9: KeyVAl = 0xFFB9; break;
                case (Keys)0xFFB4: KeyVAl = 0xFFB4; break;
                case (Keys)0xFFB5: KeyVAl = 0xFFB5; break;
                case (Keys)0xFFB6: KeyVAl = 0xFFB6; break;
                case (Keys)0xFFB1: KeyVAl = 0xFFB1; break;
                case (Keys)0xFFB2: KeyVAl = 0xFFB2; break;
                case (Keys)0xFFB3: KeyVAl = 0xFFB3; break;
                case (Keys.OemQuestion): KeyVAl = 0xFFAF; break;
                case Keys.OemMinus: KeyVAl = 0xffad; break;
                case Keys.Return: KeyVAl = EnterKey; break;
                case Keys.Tab: KeyVAl = 0xFF09; break;
                case Keys.Escape: KeyVAl = EscKey; break;
                case Keys.ShiftKey: KeyVAl = ShiftKey; break;
                case Keys.ControlKey: KeyVAl = CtrlKey; break;
                case Keys.Menu: KeyVAl = AltKey; break;
                case Keys.Insert: KeyVAl = 0xFF63; break;
                case Keys.Delete: KeyVAl = DelKey; break;
                case Keys.Home: KeyVAl = 0xFF50; break;
                case Keys.End: KeyVAl = 0xFF57; break;
                case Keys.Prior: KeyVAl = 0xFF55; break;
                case Keys.Next: KeyVAl = 0xFF56; break;
                case Keys.Left: KeyVAl = 0xFF51; break;
                case Keys.Up: KeyVAl = 0xFF52; break;
                case Keys.Right: KeyVAl = 0xFF53; break;
                case Keys.Down: KeyVAl = 0xFF54; break;
                case Keys.Oemtilde: KeyVAl = 0xFF20; break;
                case Keys.OemQuotes: KeyVAl = 0xFF21; break;
                case Keys.Oemcomma: KeyVAl = 0xFF22; break;
                case Keys.F1: KeyVAl = 0xFFBE; break;
                case Keys.F2: KeyVAl = 0xFFBF;break;
                case Keys.F3: KeyVAl = 0xffc0; break;
                case Keys.F4: KeyVAl = 0xffc1; break;
                case Keys.F5: KeyVAl = 0xffc2; break;
                case Keys.F6: KeyVAl = 0xffc3; break;
                case Keys.F7: KeyVAl = 0xffc4; break;
                case Keys.F8: KeyVAl = 0xffc5; break;
                case Keys.F9: KeyVAl = 0xffc6; break;
                case Keys.F10: KeyVAl = 0xffc7; break;
                case Keys.F11: KeyVAl = 0xffc8; break;
                case Keys.F12: KeyVAl = 0xffc9; break;
                default: result = false; break;
            }

            if (result)
            {
                try
                {
                    SendKey(KeyVAl, true);
                    SendKey(KeyVAl, false);
                    SpecKeyUp();
                }
                catch (Exception)
                {
                }
            }

            _ChangeCtrlAlt(false, false);

            return result;
        }

        /// <summary>
        /// Pending-release flags read by SpecKeyUp, and hold flags set by _ChangeCtrlAlt.
        /// </summary>
        bool toKeyUpCtrl = false;
        bool toKeyUpAlt = false;
        bool _HoldCtrl = false;
        bool _HoldAlt = false;

        private void _ChangeCtrlAlt(bool? HoldCtrl, bool? HoldAlt)
        {
            // A null argument keeps the current flag, and a value replaces it: (null, true) sets
            // only the Alt hold.
            _HoldCtrl = HoldCtrl.GetValueOrDefault(_HoldCtrl);
            _HoldAlt = HoldAlt.GetValueOrDefault(_HoldAlt);
        }

        /// <summary>
        /// Sends one RFB key event, but only while connected; otherwise it returns silently. A
        /// failed write stops the connection and blanks the display with the reconnect flag set.
        /// </summary>
        protected void SendKey(uint keyChar, bool isDown)
        {
            if (conn.IsConected)
            {

                try
                {
                    /// Create and Send the Key Dwon/UP Event Messages
                    byte[] msg = RfbProtoUtil.GetKeyEventMsg(isDown, keyChar);
                    conn.WriteBytes(msg, RfbCliMsgType.MsgTypeKeyboardEvent);
                }
                catch
                {
                    conn.Stop();
                    BlackoutRFB(true);                    
                }
            }
        }

        private void SpecKeyUp()
        {
            // Releases Alt and then Ctrl, each only if its release is pending, clearing the flag
            // after sending.
            if (toKeyUpAlt) { SendKey(AltKey, false); toKeyUpAlt = false; }
            if (toKeyUpCtrl) { SendKey(CtrlKey, false); toKeyUpCtrl = false; }
        }

        private void button_Click(object sender, EventArgs e)
        {
            // Sends the key number stored in the clicked button's Tag. A missing Tag does nothing,
            // 13 becomes EnterKey (0xFF0D), and zero or negative values send nothing. A Tag that
            // is not an integer makes Convert.ToInt32 throw.
            Button bt = (Button)sender;
            if (bt.Tag == null) return;
            int val = Convert.ToInt32(bt.Tag.ToString());
            if (val == 13) val = (int)EnterKey;

            if (val > 0)
            {
                SendSimplekey((uint)val);
            }
        }

        private void Pro6Remote_MouseUp(object sender, MouseEventArgs e)
        {
            OnMouseEvent(e.X, e.Y, false, false);
        }

        /// <summary>
        /// Nothing is sent unless "mouse" is found in the command-line arguments. The event goes
        /// out when maintenance mode is off, or when the frame buffer is unlocked, the connection
        /// is up and the cursor is not Cursors.No. Subtracting the offsets turns client coordinates
        /// into frame buffer coordinates, so a click at (100,125) with offset_Y of 25 becomes
        /// (100,100).
        /// </summary>
        protected void OnMouseEvent(int x, int y, bool leftBtnDown, bool rightBtnDown)
        {
            if (Security.FindinArgs(args, "mouse"))
            {
                if ((!conn.FrameBufferLocked && conn.IsConected && (Cursor != Cursors.No)) || !MaintenanceModeFlag)
                {
                    byte[] msg = RfbProtoUtil.GetPointerEventMsg((ushort)(x - offset_X), (ushort)(y - offset_Y), leftBtnDown, rightBtnDown);

                    try
                    {
                        // Pressing both buttons at once shows a message and sends nothing.
                        if (leftBtnDown && rightBtnDown)
                            MessageBox.Show("Both left and Right Mouse Buttons are pressed", "Invalid Mouse Event", MessageBoxButtons.OK);
                        else
                        {
                            // The write is padded by 15 ms on each side, which blocks the UI
                            // thread for 30 ms per event.
                            System.Threading.Thread.Sleep(15);
                            conn.WriteBytes(msg, RfbCliMsgType.MsgTypePointerEvent);
                            System.Threading.Thread.Sleep(15);
                        }
                    }
                    catch (Exception)
                    {
                        // As in SendKey, a failed write ends the session and blanks the display.
                        conn.Stop();
                        BlackoutRFB(true);
                    }
                }
            }
        }

        private void Pro6Remote_MouseDown(object sender, MouseEventArgs e)
        {
            // Only the button that raised the event counts; a release always reports both buttons
            // as up.
            OnMouseEvent(e.X, e.Y, (e.Button == MouseButtons.Left), (e.Button == MouseButtons.Right));
        }


        private void Pro6Remote_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Tries to disable the first menu strip item, ignoring any exception.
                ms.Items[0].Enabled = false;
            }
            catch { }

            Cursor = Cursors.WaitCursor;

            // Closing blocks the UI thread until OnFileTransferUpdate reports 100, the connection
            // drops or no new progress comes for 30 s. Timer ticks and repaints do not run during
            // this wait.
            int lastPercent = -1, idleSeconds = 0;
            while (downloading_flag && conn.IsConected && idleSeconds < 30)
            {
                Thread.Sleep(1000);
                idleSeconds = (percent_complete == lastPercent) ? idleSeconds + 1 : 0;
                lastPercent = percent_complete;
            }
            // After the wait, the connection is stopped, and a further second passes before the
            // log writer is closed.
            conn.Stop();
            Thread.Sleep(1000);
            sw.Close();
        }

        /// <summary>
        /// Runs every second while enabled. It copies the shared progress into the panel and hides
        /// the file-transfer button while downloading. At 100 it stops itself, hides the panel,
        /// resets progress to 0 and restores the button.
        /// </summary>
        private void FileDownloadTimer_Tick(object sender, EventArgs e)
        {
            this.toolStripButton3.Visible = toolStripButton3.Enabled = !downloading_flag;
            fileUploadStatus1.progressBar1.Value = percent_complete;
            fileUploadStatus1.Visible = downloading_flag;
            fileUploadStatus1.Refresh();
            fileUploadStatus1.Visible = downloading_flag;

            if (downloading_flag && (percent_complete == 0))
            {
                toolStripButton3.Enabled = false;
                toolStripButton3.Visible = false;
            }

            if (percent_complete == 100)
            {
                FileDownloadTimer.Enabled = false;
                fileUploadStatus1.Visible = false;
                percent_complete = 0;
                toolStripButton3.Enabled = true;
                toolStripButton3.Visible = true;
            }
        }

        #region Future Development
        private void Logit(string txt)
        {
            // Each line is flushed at once, so it reaches the file before any later failure.
            sw.WriteLine(txt);
            sw.Flush();
        }
        #endregion

        private void pictureBox1_Click(object sender, EventArgs e)
        {

        }

        #endregion

        #region Designer

        protected override void Dispose(bool disposing)
        {
            // The designer container holds the timer, so disposing it also disposes the timer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the timer interval to 1000 ms and wires the three toolbar buttons to About, screen
        /// capture and file transfer. It also turns on KeyPreview so the form's key handlers see
        /// keys first. The 1133x861 client size set here is replaced in Load.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProVis6));
            this.FileDownloadTimer = new System.Windows.Forms.Timer(this.components);
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton2 = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton3 = new System.Windows.Forms.ToolStripButton();
            this.fileUploadStatus1 = new FileUploadStatus();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // FileDownloadTimer
            // 
            this.FileDownloadTimer.Interval = 1000;
            this.FileDownloadTimer.Tick += new System.EventHandler(this.FileDownloadTimer_Tick);
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButton1,
            this.toolStripButton2,
            this.toolStripButton3});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(1133, 25);
            this.toolStrip1.TabIndex = 1;
            this.toolStrip1.Text = "About ProVIS";
            // 
            // toolStripButton1
            // 
            this.toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton1.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton1.Image")));
            this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton1.Name = "toolStripButton1";
            this.toolStripButton1.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton1.Text = "About ProVIS";
            this.toolStripButton1.Click += new System.EventHandler(this.About_Click);
            // 
            // toolStripButton2
            // 
            this.toolStripButton2.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton2.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton2.Image")));
            this.toolStripButton2.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton2.Name = "toolStripButton2";
            this.toolStripButton2.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton2.Text = "Screen Snapshot";
            this.toolStripButton2.Click += new System.EventHandler(this.ScreenCapture_Click);
            // 
            // toolStripButton3
            // 
            this.toolStripButton3.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton3.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton3.Image")));
            this.toolStripButton3.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton3.Name = "toolStripButton3";
            this.toolStripButton3.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton3.Text = "File Transfer";
            this.toolStripButton3.Click += new System.EventHandler(this.FileTransfer_Click);
            // 
            // fileUploadStatus1
            // 
            this.fileUploadStatus1.BackColor = System.Drawing.Color.FromArgb(180, 255, 255, 255);
            this.fileUploadStatus1.Location = new System.Drawing.Point(888, 28);
            this.fileUploadStatus1.Name = "fileUploadStatus1";
            this.fileUploadStatus1.Size = new System.Drawing.Size(245, 96);
            this.fileUploadStatus1.TabIndex = 0;
            this.fileUploadStatus1.Visible = false;
            // 
            // ProVis6
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.White;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.ClientSize = new System.Drawing.Size(1133, 861);
            this.Controls.Add(this.toolStrip1);
            this.Controls.Add(this.fileUploadStatus1);
            this.Cursor = System.Windows.Forms.Cursors.Arrow;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Name = "ProVis6";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Selvotro ProVIS 6";
            this.TransparencyKey = System.Drawing.Color.Purple;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Pro6Remote_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Pro6Remote_FormClosed);
            this.Load += new System.EventHandler(this.Pro6Remote_Load);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.OnPaint);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Pro6Remote_KeyDown);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Pro6Remote_KeyPress);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Pro6Remote_MouseDown);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Pro6Remote_MouseUp);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
    #endregion
    
    #region Classes and important structs
    /// <summary>
    /// Holds the history file name that Load passes to ConnHist, both to create the history and to
    /// save it.
    /// </summary>
    public class Helper
    {
        public static string HistoryFilename = "ConnHistory.xml";
    }
    #endregion
}

/*
 * Drives the built viewer end to end. Each test starts a Modit device on its own port, then
 * launches ProVis6.exe, or Tests.exe for the Host entry point, under mono in a fresh temp folder,
 * and types and clicks into its windows with xdotool. Results come from the device's log text, the
 * history file the program writes in its working folder, and pixel colours copied from the screen
 * at window-relative points. Start sets window, which Pixel needs, so Start must come before any
 * Pixel call; Dispose kills a program still running and stops the device.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Selvotro.Stubs;
using Vnc.RfbProto;
using Xunit;

namespace Selvotro.Tests
{
    /// <summary>
    /// Runs the built program as a user does, against the device stand-in, on the X display that
    /// xvfb-run gives, and types and clicks into it with xdotool.
    /// </summary>
    public class ViewerTests : IDisposable
    {
        /// <summary>
        /// Tests.exe and ProVis6.exe are started from here, and snapshots are looked for under it,
        /// unlike the history file, which is read from folder.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new random folder for each test instance; as the program's working directory it keeps
        /// each test's history file apart.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly StringWriter log = new StringWriter();
        private readonly Modit device = new Modit(0);
        private Process program;
        private string window;

        public ViewerTests()
        {
            Directory.CreateDirectory(folder);
            // The device writes from its own threads while the test reads Log, so writes go
            // through a synchronized wrapper.
            device.Out = TextWriter.Synchronized(log);
            device.Start();
        }

        public void Dispose()
        {
            if (program != null && !program.HasExited)
                Kill();
            device.Stop();
        }

        private string Address { get { return "127.0.0.1:" + device.Port; } }

        /// <summary>
        /// Carriage returns are dropped so expected text can use plain \n.
        /// </summary>
        private string Log { get { return log.ToString().Replace("\r", String.Empty); } }

        #region Helpers

        // Starts ProVis6.exe, or with host the test host, in a folder of its own.
        private void Run(bool host, params string[] args)
        {
            // All arguments are joined by spaces into one mono command line after the program
            // path.
            ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(Bin, host ? "Tests.exe " : "ProVis6.exe ") + String.Join(" ", args));
            psi.WorkingDirectory = folder;
            psi.UseShellExecute = false;
            program = Process.Start(psi);
        }

        // Starts the program and waits until the device shows in its window.
        private void Start(params string[] args)
        {
            Run(false, args);
            window = Window("Selvotro ProVIS 6");
            // Red at (64, 400) means the device's frame has been drawn, not just that the window
            // opened.
            Assert.True(ConnTests.WaitFor(() => Pixel(64, 400) == Color.Red.ToArgb()));
        }

        private static string Xdo(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("xdotool", args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall xdotool.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }

        // The first shown window whose name fits the pattern, or an empty string.
        private static string Window(string pattern)
        {
            string found = String.Empty;
            // Retries the search until something matches or WaitFor gives up; several matches come
            // one per line and only the first is used, and a timeout yields an empty string.
            ConnTests.WaitFor(() => (found = Xdo("search --onlyvisible --name \"" + pattern + "\"")).Length > 0);
            return found.Split('\n')[0];
        }

        private void Click(string win, int x, int y)
        {
            Xdo("mousemove --window " + win + " " + x + " " + y + " click 1");
            Thread.Sleep(300);
        }

        private void Keys(string win, string keys)
        {
            // --sync waits for the focus so the keys go to this window, and --delay spaces them 50
            // ms apart.
            Xdo("windowfocus --sync " + win + " key --delay 50 " + keys);
            Thread.Sleep(300);
        }

        // The colour on the screen at a point of the window.
        private int Pixel(int x, int y)
        {
            // The shell form prints lines such as WINDOW=, X= and Y=; elements 1 and 2 lose their
            // two-letter prefix, so X=100 gives left 100.
            string[] at = Xdo("getwindowgeometry --shell " + window).Split('\n');
            int left = Int32.Parse(at[1].Substring(2)), top = Int32.Parse(at[2].Substring(2));
            using (Bitmap b = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(b))
            {
                // The colour comes from the real screen, so whatever covers the window at that
                // point is what gets read.
                g.CopyFromScreen(left + x, top + y, 0, 0, new Size(1, 1));
                return b.GetPixel(0, 0).ToArgb();
            }
        }

        // Waits for the end too, so that the next window looked for is not this one's.
        private void Kill()
        {
            program.Kill();
            program.WaitForExit();
        }

        private bool Exits()
        {
            // False if the program is still running after 15 seconds.
            return program.WaitForExit(15000);
        }

        #endregion

        [Fact]
        public void ConnectsToTheAddressGivenAndRecordsIt()
        {
            Start(Address);
            // Connecting records the address in host::port form.
            Assert.Contains("127.0.0.1::" + device.Port, File.ReadAllText(Path.Combine(folder, Helper.HistoryFilename)));

            Kill();
            // An address whose port is not a number, and then one with no device listening, must
            // both make the program end by itself.
            Run(false, "127.0.0.1:59x1");
            Assert.True(Exits());
            device.Stop();
            Run(false, Address);
            Assert.True(Exits());
        }

        [Fact]
        public void DialogRefusesAnEmptyFieldThenConnects()
        {
            Run(false);
            // Escape on the connect dialog ends the program.
            Keys(Window("Connect to a Device"), "Escape");
            Assert.True(Exits());

            Run(false);
            string dlg = Window("Connect to a Device");
            // Return on the empty field raises a message box titled exactly Connect; the anchors
            // keep the search from matching the dialog itself.
            Keys(dlg, "Return");
            Keys(Window("^Connect$"), "Return");
            // Clicks into the address field before typing.
            Click(dlg, 120, 16);
            Xdo("type " + Address);
            Keys(dlg, "Return");
            Assert.True(ConnTests.WaitFor(() => Log.Contains("viewer connected")));
            Assert.Contains("127.0.0.1::" + device.Port, File.ReadAllText(Path.Combine(folder, Helper.HistoryFilename)));
        }

        [Fact]
        public void ShowsTheDevicesScreenBelowTheToolbar()
        {
            Start(Address);
            Assert.Equal(Color.Lime.ToArgb(), Pixel(192, 400));
            Assert.Equal(Color.Blue.ToArgb(), Pixel(320, 780));
            // The frame's last row shows whole at its bottom right.
            Assert.Equal(Color.Gray.ToArgb(), Pixel(1020, 27 + 767));
            // y 10 lies in the toolbar, so no device colour shows there.
            Assert.NotEqual(Color.Red.ToArgb(), Pixel(64, 10));
        }

        [Fact]
        public void TypedKeysReachTheDeviceDownThenUp()
        {
            Start(Address);
            Keys(window, "a 1 period BackSpace Return Tab Escape Left Home Next Delete F12");
            // The X keysyms of the keys typed, in the same order: for instance a is 61, Return
            // ff0d and F12 ffc9.
            string[] keys = { "61", "31", "2e", "ff08", "ff0d", "ff09", "ff1b", "ff51", "ff50", "ff56", "ffff", "ffc9" };
            string expected = String.Concat(keys.Select(k => "key down " + k + "\nkey up " + k + "\n"));
            // Exact equality also proves nothing else reaches the device, such as pointer events
            // without mouse.
            Assert.Equal("viewer connected\n" + expected, Log);
        }

        [Fact]
        public void ClicksReachTheDeviceUnderThePointerOnlyWithMouse()
        {
            Start(Address);
            Click(window, 200, 300);
            // Without the mouse argument, clicks are not forwarded.
            Assert.DoesNotContain("pointer", Log);
            Kill();

            Start(Address, "mouse");
            Click(window, 200, 300);
            // Only x is pinned: the device reports 200 for a click 200 pixels into the window.
            Assert.Contains("pointer 200 ", Log);
            // The device marks the press where it got it; the mark shows under the pointer.
            Assert.True(ConnTests.WaitFor(() => Pixel(200, 300) == Color.Black.ToArgb()));
        }

        [Fact]
        public void MaintenanceAlertHoldsClicksOnALostConnection()
        {
            Start(Address, "mouse");
            // Turns on the device's alert mode before the device goes away.
            device.Send(new byte[] { (byte)RfbSrvMsgType.MsgTypeAlertMode, 1 });
            Thread.Sleep(300);
            device.Stop();
            Thread.Sleep(500);
            Click(window, 200, 300);
            Thread.Sleep(1000);
            // The screen keeps its last frame; compare AFailedWriteBlanksTheScreen, where the same
            // click without alert mode turns it black.
            Assert.Equal(Color.Red.ToArgb(), Pixel(64, 400));
        }

        [Fact]
        public void AboutBoxOpensAndCloses()
        {
            Start(Address);
            Click(window, 16, 13);
            Keys(Window("About Selvotro ProVIS 6"), "Return");
            Thread.Sleep(500);
            // An empty search result means no About window is still visible.
            Assert.Equal(String.Empty, Xdo("search --onlyvisible --name \"About Selvotro\""));
        }

        [Fact]
        public void SnapshotSavesTheScreenAsABitmap()
        {
            Start(Address);
            string folderOfShots = Path.Combine(Bin, "screencapture");
            // One second back allows for coarse file times, and Single demands exactly one shot
            // newer than this.
            DateTime before = DateTime.Now.AddSeconds(-1);
            Click(window, 40, 13);
            Keys(Window("Screen Capture"), "Return");
            string shot = Directory.GetFiles(folderOfShots, "MODIT_Image_*.bmp").Single(f => File.GetLastWriteTime(f) > before);
            using (Bitmap bmp = new Bitmap(shot))
            {
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Bmp, bmp.RawFormat);
                Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(64, 300).ToArgb());
            }
            File.Delete(shot);
        }

        [Fact]
        public void FileTransferShowsItsProgressUntilDone()
        {
            Start(Address);
            // The button's colour before the click, used to tell when it hides and when it comes
            // back.
            int button = Pixel(62, 13);
            Click(window, 62, 13);
            Thread.Sleep(1000);
            // The panel covers the grey band at the top right, and the button is hidden.
            Assert.NotEqual(Color.Gray.ToArgb(), Pixel(950, 60));
            Assert.NotEqual(button, Pixel(62, 13));
            // With the earlier second this makes about five seconds in all, beyond the three the
            // device takes to finish.
            Thread.Sleep(4000);
            Assert.Equal(Color.Gray.ToArgb(), Pixel(950, 60));
            Assert.Equal(button, Pixel(62, 13));
        }

        [Fact]
        public void NewConnectionSwitchesToTheChosenDevice()
        {
            Modit other = new Modit(0);
            StringWriter otherLog = new StringWriter();
            other.Out = TextWriter.Synchronized(otherLog);
            other.Start();
            // The history in the program's working folder already holds the other device.
            ConnHist hist = new ConnHist(Path.Combine(folder, Helper.HistoryFilename));
            hist.Add("127.0.0.1::" + other.Port);
            hist.Save(Path.Combine(folder, Helper.HistoryFilename));
            try
            {
                // Load puts the first device on top of the list; Down picks the other.
                Run(true, Address, "new");
                string dlg = Window("Connect to a Device");
                Click(dlg, 120, 16);
                Keys(dlg, "Down Return");
                Assert.True(ConnTests.WaitFor(() => otherLog.ToString().Contains("viewer connected")));
                // Switching also disconnects the first device.
                Assert.True(ConnTests.WaitFor(() => Log.Contains("viewer left")));
            }
            finally
            {
                other.Stop();
            }
        }

        [Fact]
        public void ClosingWaitsForTheTransferThenStops()
        {
            // Host with exit starts a transfer and then asks to close.
            Run(true, Address, "exit");
            Assert.True(ConnTests.WaitFor(() => Log.Contains("file transfer")));
            Stopwatch watch = Stopwatch.StartNew();
            Assert.True(Exits());
            // The device takes three seconds to report 100.
            Assert.True(watch.ElapsedMilliseconds > 2500);
            Assert.True(ConnTests.WaitFor(() => Log.Contains("viewer left")));

            // A device lost during the transfer never reports 100; closing must not wait for it.
            // The first run's request is already logged, so only a later one counts.
            int seen = Log.Length;
            Run(true, Address, "exit");
            Assert.True(ConnTests.WaitFor(() => Log.IndexOf("file transfer", seen) >= 0));
            // Lets the transfer get under way before the device is lost.
            Thread.Sleep(1000);
            device.Stop();
            Assert.True(Exits());
        }

        [Fact]
        public void AFailedWriteBlanksTheScreen()
        {
            Start(Address, "mouse");
            device.Stop();
            Thread.Sleep(500);
            Click(window, 200, 300);
            // With no alert mode set, the failed click turns the screen black.
            Assert.True(ConnTests.WaitFor(() => Pixel(64, 400) == Color.Black.ToArgb()));
        }
    }
}

/*
 * Checks how the viewer chooses a device. It looks up an address and a flag in command-line
 * arguments, keeps the ConnHist list of past addresses, and has DlgConnectOptions fill a Conn from
 * either a history entry or a typed address. The dialog test points the static
 * Helper.HistoryFilename at a temp file and restores it afterwards. Each accepted dialog writes to
 * that history, which the last assertion reads back.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Selvotro.Tests
{
    public class ChoosingTests
    {
        [Fact]
        public void ArgumentsGiveTheAddressAndMouse()
        {
            string ip = String.Empty;
            // The address token is returned whole, port text included even when it is not a
            // number, and the mouse token before it does not stop the search.
            Assert.True(Security.FindIPinArgs(new[] { "ProVis6.exe", "mouse", "10.0.0.7:59x1" }, ref ip));
            Assert.Equal("10.0.0.7:59x1", ip);
            // ip is not reset first; the new address replaces the old one.
            Assert.True(Security.FindIPinArgs(new[] { "ProVis6.exe", "10.0.0.8" }, ref ip));
            Assert.Equal("10.0.0.8", ip);
            ip = String.Empty;
            Assert.False(Security.FindIPinArgs(new[] { "10.0.0.9", "device", "300.0.0.1" }, ref ip));
            Assert.Equal(String.Empty, ip);

            // Flag matching ignores case.
            Assert.True(Security.FindinArgs(new[] { "ProVis6.exe", "10.0.0.7", "MOUSE" }, "mouse"));
            Assert.False(Security.FindinArgs(new[] { "ProVis6.exe", "10.0.0.7" }, "mouse"));
        }

        [Fact]
        public void HistoryKeepsEachEntryOnceNewestFirst()
        {
            string file = Path.GetTempFileName();
            // Unreadable history content loads as an empty list instead of failing.
            File.WriteAllText(file, "not xml");
            ConnHist hist = new ConnHist(file);
            Assert.Empty(hist.Entries);
            hist.Add("10.0.0.1::5900");
            hist.Add("10.0.0.2::5901");
            hist.Add("10.0.0.1::5900");
            hist.Save(file);
            Assert.Equal(new[] { "10.0.0.1::5900", "10.0.0.2::5901" }, new ConnHist(file).Entries);
        }

        [Fact]
        public void DialogTakesAHistoryEntryOrATypedAddress()
        {
            string saved = Helper.HistoryFilename;
            Helper.HistoryFilename = Path.GetTempFileName();
            try
            {
                ConnHist hist = new ConnHist(Helper.HistoryFilename);
                hist.Add("10.0.0.2::5902");
                hist.Save(Helper.HistoryFilename);
                Conn conn = new Conn();

                using (DlgConnectOptions dlg = new DlgConnectOptions(conn))
                {
                    dlg.Show();
                    ((Button)dlg.AcceptButton).PerformClick();
                    Assert.Equal(DialogResult.OK, dlg.DialogResult);
                    Assert.Equal("10.0.0.2", conn.Host);
                    Assert.Equal(5902, conn.Port);
                }
                foreach (string typed in new[] { "10.0.0.3:5903", "10.0.0.4" })
                {
                    using (DlgConnectOptions dlg = new DlgConnectOptions(conn))
                    {
                        dlg.Show();
                        dlg.Controls.OfType<ComboBox>().Single().Text = typed;
                        ((Button)dlg.AcceptButton).PerformClick();
                    }
                }
                // A bare host gets port 5900, and each accepted address lands first in the history
                // as host::port.
                Assert.Equal("10.0.0.4", conn.Host);
                Assert.Equal(5900, conn.Port);
                Assert.Equal(new[] { "10.0.0.4::5900", "10.0.0.3::5903", "10.0.0.2::5902" }, new ConnHist(Helper.HistoryFilename).Entries);
            }
            finally
            {
                Helper.HistoryFilename = saved;
            }
        }
    }
}

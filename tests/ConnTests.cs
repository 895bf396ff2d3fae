/*
 * Runs Conn against a local Modit device that each test instance starts in its constructor.
 * Dispose stops the connection before the device. Test parallelization is switched off for the
 * whole assembly, so tests that share the static history file name and the screen run one at a
 * time.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Selvotro.Stubs;
using Vnc.RfbProto;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selvotro.Tests
{
    public class ConnTests : IDisposable
    {
        private readonly Modit device = new Modit(0);
        private readonly Conn conn = new Conn();

        public ConnTests()
        {
            device.Out = TextWriter.Null;
            device.Start();
            conn.Host = "127.0.0.1";
            conn.Port = device.Port;
        }

        public void Dispose()
        {
            conn.Stop();
            device.Stop();
        }

        /// <summary>
        /// Polls every 100 ms for up to 100 tries, about ten seconds, then checks once more,
        /// returning false instead of throwing on timeout.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void RunLeavesIsConectedFalseWhenTheDeviceRefuses()
        {
            device.Stop();
            Bitmap bmp = new Bitmap(1024, 768, PixelFormat.Format32bppRgb);
            conn.Run(ref bmp);
            Assert.False(conn.IsConected);
        }

        [Fact]
        public void ALostDeviceEndsTheConnectionAndWritesThrow()
        {
            Bitmap bmp = new Bitmap(1024, 768, PixelFormat.Format32bppRgb);
            conn.Run(ref bmp);
            device.Stop();
            // Loss is noticed asynchronously, hence the poll.
            Assert.True(WaitFor(() => !conn.IsConected));
            Assert.ThrowsAny<Exception>(() => conn.WriteBytes(RfbProtoUtil.GetKeyEventMsg(true, 0x61), RfbCliMsgType.MsgTypeKeyboardEvent));
        }
    }
}

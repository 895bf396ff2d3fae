using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Vnc.RfbProto;

namespace Selvotro
{
    #region class Conn

    /// <summary>
    /// The RFB connection to the device: the handshake, a thread that reads the device's messages
    /// into the frame buffer, and the client messages that ProVis6 writes.
    /// </summary>
    public class Conn
    {
        public delegate void IsPaintingUpdateEventHandler(bool wait);
        public delegate void ScreenUpdateEventHandler(Rectangle r);
        public delegate void FileUploadUpdateEventHandler(int percent);
        public delegate void AlertModeEventHandler(bool flag);

        // Raised on the reader thread: FormClosing blocks the UI thread while a transfer runs,
        // so a posted event would never arrive.
        public event IsPaintingUpdateEventHandler IsPainting;
        public event ScreenUpdateEventHandler ScreenUpdate;
        public event FileUploadUpdateEventHandler FileTransferUpdate;
        public event AlertModeEventHandler AlertUpdate;

        public string Host { get; set; }
        public int Port { get; set; }
        public string RemoteServerName { get; private set; }
        public bool IsConected { get { return connected; } }
        public bool FrameBufferLocked { get { return frameBufferLocked; } set { frameBufferLocked = value; } }

        private volatile bool connected = false;
        private volatile bool frameBufferLocked = false;
        private TcpClient client;
        private NetworkStream stream;
        private Thread reader;
        private readonly object writeLock = new object();
        private Bitmap frameBuffer;
        private Size frameBufferSize;
        private int serverWidth, serverHeight;

        public Conn()
        {
            Host = String.Empty;
            Port = 5900;
            RemoteServerName = String.Empty;
        }

        #region Connect and Stop

        /// <summary>
        /// Connects and shakes hands, then leaves a thread reading the device's messages. When the
        /// device can't be reached or the handshake fails it returns with IsConected false.
        /// </summary>
        public void Run(ref Bitmap frameBuffer)
        {
            this.frameBuffer = frameBuffer;
            frameBufferSize = frameBuffer.Size;
            try
            {
                client = new TcpClient(Host, Port);
                // A peer that never answers must not hang the caller's thread.
                client.ReceiveTimeout = 5000;
                stream = client.GetStream();

                // RFB 3.8, security type None, a shared session.
                RfbProtoUtil.ReadBytes(stream, 12);
                Send(Encoding.ASCII.GetBytes("RFB 003.008\n"));
                byte[] types = RfbProtoUtil.ReadBytes(stream, RfbProtoUtil.ReadBytes(stream, 1)[0]);
                if (Array.IndexOf(types, (byte)1) < 0)
                    throw new IOException("The device offers no security type None.");
                Send(new byte[] { 1 });
                if (RfbProtoUtil.ReadU32(stream) != 0)
                    throw new IOException("The device refused the connection.");
                Send(new byte[] { 1 });

                // ServerInit: size, the server's pixel format, then the desktop name.
                serverWidth = RfbProtoUtil.ReadU16(stream);
                serverHeight = RfbProtoUtil.ReadU16(stream);
                RfbProtoUtil.ReadBytes(stream, 16);
                RemoteServerName = Encoding.UTF8.GetString(RfbProtoUtil.ReadBytes(stream, (int)RfbProtoUtil.ReadU32(stream)));

                Send(RfbProtoUtil.GetSetPixelFormatMsg());
                Send(RfbProtoUtil.GetSetEncodingsMsg());
                Send(RfbProtoUtil.GetFrameBufferUpdateRequestMsg(false, serverWidth, serverHeight));

                client.ReceiveTimeout = 0;
                connected = true;
                reader = new Thread(ReadMessages);
                reader.IsBackground = true;
                reader.Start();
            }
            catch (Exception)
            {
                Stop();
            }
        }

        // Harmless when nothing is connected.
        public void Stop()
        {
            connected = false;
            if (client != null)
                client.Close();
            if (reader != null && reader != Thread.CurrentThread)
                reader.Join(2000);
            client = null;
            reader = null;
        }

        #endregion

        #region Writes

        // Sends one client message whole; throws when not connected or when the write fails.
        public void WriteBytes(byte[] msg, RfbCliMsgType type)
        {
            if (!connected)
                throw new IOException("Not connected to the device.");
            Send(msg);
        }

        private void Send(byte[] msg)
        {
            lock (writeLock)
            {
                stream.Write(msg, 0, msg.Length);
            }
        }

        #endregion

        #region Reader Thread

        private void ReadMessages()
        {
            try
            {
                while (connected)
                {
                    switch ((RfbSrvMsgType)RfbProtoUtil.ReadBytes(stream, 1)[0])
                    {
                        case RfbSrvMsgType.MsgTypeFrameBufferUpdate:
                            ReadFrameBufferUpdate();
                            break;
                        case RfbSrvMsgType.MsgTypeSetColourMapEntries:
                            RfbProtoUtil.ReadBytes(stream, 3);
                            RfbProtoUtil.ReadBytes(stream, RfbProtoUtil.ReadU16(stream) * 6);
                            break;
                        case RfbSrvMsgType.MsgTypeBell:
                            break;
                        case RfbSrvMsgType.MsgTypeServerCutText:
                            RfbProtoUtil.ReadBytes(stream, 3);
                            RfbProtoUtil.ReadBytes(stream, (int)RfbProtoUtil.ReadU32(stream));
                            break;
                        case RfbSrvMsgType.MsgTypeFileTransferProgress:
                            int percent = RfbProtoUtil.ReadBytes(stream, 1)[0];
                            if (FileTransferUpdate != null)
                                FileTransferUpdate(percent);
                            break;
                        case RfbSrvMsgType.MsgTypeAlertMode:
                            bool flag = RfbProtoUtil.ReadBytes(stream, 1)[0] != 0;
                            if (AlertUpdate != null)
                                AlertUpdate(flag);
                            break;
                        default:
                            throw new IOException("Unknown message from the device.");
                    }
                }
            }
            catch (Exception)
            {
                // A closed or broken stream ends the thread.
            }
            connected = false;
        }

        private void ReadFrameBufferUpdate()
        {
            RfbProtoUtil.ReadBytes(stream, 1);
            int count = RfbProtoUtil.ReadU16(stream);
            if (IsPainting != null)
                IsPainting(true);
            for (int i = 0; i < count; i++)
            {
                Rectangle r = new Rectangle(RfbProtoUtil.ReadU16(stream), RfbProtoUtil.ReadU16(stream),
                    RfbProtoUtil.ReadU16(stream), RfbProtoUtil.ReadU16(stream));
                if (RfbProtoUtil.ReadU32(stream) != 0)
                    throw new IOException("Only the raw encoding was asked for.");
                DrawPixels(r, RfbProtoUtil.ReadBytes(stream, r.Width * r.Height * 4));
                if (ScreenUpdate != null)
                    ScreenUpdate(r);
            }
            if (IsPainting != null)
                IsPainting(false);
            Send(RfbProtoUtil.GetFrameBufferUpdateRequestMsg(true, serverWidth, serverHeight));
        }

        // Copies a raw rectangle into the frame buffer, clipped to it.
        private void DrawPixels(Rectangle r, byte[] pixels)
        {
            Rectangle clip = Rectangle.Intersect(r, new Rectangle(Point.Empty, frameBufferSize));
            if (clip.Width <= 0 || clip.Height <= 0)
                return;

            // The form raises FrameBufferLocked while it draws the bitmap, and leaves it raised
            // when the draw fails, so the wait is bounded.
            for (int i = 0; frameBufferLocked && i < 50; i++)
                Thread.Sleep(10);

            BitmapData data = frameBuffer.LockBits(clip, ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            try
            {
                for (int y = 0; y < clip.Height; y++)
                    Marshal.Copy(pixels, ((clip.Y - r.Y + y) * r.Width + clip.X - r.X) * 4,
                        data.Scan0 + y * data.Stride, clip.Width * 4);
            }
            finally
            {
                frameBuffer.UnlockBits(data);
            }
        }

        #endregion
    }

    #endregion
}

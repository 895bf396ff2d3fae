// A stand-in for the device (the MODIT) that ProVIS 6 views, not the device itself: an RFB 3.8
// server on 127.0.0.1 that serves one viewer after another a plain 1024x768 picture of colour
// bands, marks each pointer press with a square, prints its viewers and the key and pointer events,
// answers the file-transfer request with progress and sends the maintenance-mode alert when
// "alert on" or "alert off" is read on standard input.
// Start: Modit.exe [port], 5900 by default.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Vnc.RfbProto;

namespace Selvotro.Stubs
{
    #region class Modit

    public class Modit
    {
        public const int Width = 1024, Height = 768;
        private static readonly uint[] Bands = { 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFF00, 0x00FFFF, 0xFF00FF, 0xFFFFFF, 0x808080 };

        // Where the received events are printed.
        public TextWriter Out = Console.Out;

        private readonly TcpListener listener;
        private readonly uint[] screen = new uint[Width * Height];
        private readonly object sendLock = new object();
        private Stream viewer;
        private Rectangle dirty = Rectangle.Empty;
        private bool updateWanted = false;

        public Modit(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            for (int i = 0; i < screen.Length; i++)
                screen[i] = Bands[(i % Width) * Bands.Length / Width];
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public static void Main(string[] args)
        {
            Modit modit = new Modit(args.Length > 0 ? Int32.Parse(args[0]) : 5900);
            modit.Start();
            Console.WriteLine("MODIT stand-in listening on 127.0.0.1:" + modit.Port);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line == "alert on" || line == "alert off")
                    modit.Send(new byte[] { (byte)RfbSrvMsgType.MsgTypeAlertMode, (byte)(line == "alert on" ? 1 : 0) });
            }
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (sendLock)
            {
                if (viewer != null)
                    viewer.Close();
            }
        }

        #region Serving

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Stopped.
                    return;
                }
                try
                {
                    Session(client.GetStream());
                }
                catch (Exception)
                {
                    // The viewer left; wait for the next one.
                }
                lock (sendLock)
                    viewer = null;
                client.Close();
                Out.WriteLine("viewer left");
            }
        }

        private void Session(NetworkStream s)
        {
            lock (sendLock)
            {
                viewer = s;
                updateWanted = false;
            }

            // RFB 3.8 with the one security type None, then ServerInit.
            Send(Encoding.ASCII.GetBytes("RFB 003.008\n"));
            RfbProtoUtil.ReadBytes(s, 12);
            Send(new byte[] { 1, 1 });
            RfbProtoUtil.ReadBytes(s, 1);
            Send(new byte[4]);
            RfbProtoUtil.ReadBytes(s, 1);
            byte[] name = Encoding.ASCII.GetBytes("MODIT");
            byte[] init = new byte[24 + name.Length];
            RfbProtoUtil.PutU16(init, 0, Width);
            RfbProtoUtil.PutU16(init, 2, Height);
            RfbProtoUtil.PixelFormat.CopyTo(init, 4);
            RfbProtoUtil.PutU32(init, 20, (uint)name.Length);
            name.CopyTo(init, 24);
            Send(init);
            Out.WriteLine("viewer connected");

            while (true)
            {
                RfbCliMsgType type = (RfbCliMsgType)RfbProtoUtil.ReadBytes(s, 1)[0];
                switch (type)
                {
                    case RfbCliMsgType.MsgTypeSetPixelFormat:
                        // The requested pixel format is read and dropped, so pixels always go out
                        // in RfbProtoUtil.PixelFormat. An RFB server is expected to send pixels in
                        // the format the client sets.
                        RfbProtoUtil.ReadBytes(s, 19);
                        break;
                    case RfbCliMsgType.MsgTypeSetEncodings:
                        RfbProtoUtil.ReadBytes(s, 1);
                        RfbProtoUtil.ReadBytes(s, RfbProtoUtil.ReadU16(s) * 4);
                        break;
                    case RfbCliMsgType.MsgTypeFrameBufferUpdateRequest:
                        // A full request sends the whole screen, an incremental one what changed.
                        bool incremental = RfbProtoUtil.ReadBytes(s, 9)[0] != 0;
                        lock (sendLock)
                        {
                            if (!incremental)
                                dirty = new Rectangle(0, 0, Width, Height);
                            updateWanted = true;
                            SendUpdate();
                        }
                        break;
                    case RfbCliMsgType.MsgTypeKeyboardEvent:
                        bool down = RfbProtoUtil.ReadBytes(s, 3)[0] != 0;
                        Out.WriteLine("key {0} {1:x}", down ? "down" : "up", RfbProtoUtil.ReadU32(s));
                        break;
                    case RfbCliMsgType.MsgTypePointerEvent:
                        int buttons = RfbProtoUtil.ReadBytes(s, 1)[0];
                        int x = RfbProtoUtil.ReadU16(s), y = RfbProtoUtil.ReadU16(s);
                        Out.WriteLine("pointer {0} {1} {2}", x, y, buttons);
                        if (buttons != 0)
                            Mark(x, y);
                        break;
                    case RfbCliMsgType.MsgTypeFileTransferEvent:
                        Out.WriteLine("file transfer");
                        Thread transfer = new Thread(Transfer);
                        transfer.IsBackground = true;
                        transfer.Start();
                        break;
                    default:
                        throw new IOException("Unknown message " + type);
                }
            }
        }

        // Fills a small black square at a press.
        private void Mark(int x, int y)
        {
            lock (sendLock)
            {
                Rectangle r = Rectangle.Intersect(new Rectangle(x - 4, y - 4, 9, 9), new Rectangle(0, 0, Width, Height));
                if (r.IsEmpty)
                    return;
                for (int row = r.Top; row < r.Bottom; row++)
                    Array.Clear(screen, row * Width + r.Left, r.Width);
                dirty = dirty.IsEmpty ? r : Rectangle.Union(dirty, r);
                SendUpdate();
            }
        }

        // Sends the changed part as one raw rectangle, once the viewer has asked. Under sendLock.
        private void SendUpdate()
        {
            if (!updateWanted || dirty.IsEmpty)
                return;
            byte[] msg = new byte[16 + dirty.Width * dirty.Height * 4];
            RfbProtoUtil.PutU16(msg, 2, 1);
            RfbProtoUtil.PutU16(msg, 4, dirty.X);
            RfbProtoUtil.PutU16(msg, 6, dirty.Y);
            RfbProtoUtil.PutU16(msg, 8, dirty.Width);
            RfbProtoUtil.PutU16(msg, 10, dirty.Height);
            for (int row = 0; row < dirty.Height; row++)
                Buffer.BlockCopy(screen, ((dirty.Y + row) * Width + dirty.X) * 4, msg, 16 + row * dirty.Width * 4, dirty.Width * 4);
            dirty = Rectangle.Empty;
            updateWanted = false;
            viewer.Write(msg, 0, msg.Length);
        }

        private void Transfer()
        {
            try
            {
                for (int percent = 0; percent <= 100; percent += 10)
                {
                    Send(new byte[] { (byte)RfbSrvMsgType.MsgTypeFileTransferProgress, (byte)percent });
                    Thread.Sleep(300);
                }
            }
            catch (Exception)
            {
            }
        }

        // Sends a message to the viewer, if one is connected.
        public void Send(byte[] msg)
        {
            lock (sendLock)
            {
                if (viewer != null)
                    viewer.Write(msg, 0, msg.Length);
            }
        }

        #endregion
    }

    #endregion
}

// Replacement for the outside VNC library's Vnc.RfbProto: the RFB client messages that ProVis6
// and Conn send, the reads Conn makes, and the device's two extensions, defined once here for
// Conn and the device stand-in (stubs/Modit).
using System;
using System.IO;

namespace Vnc.RfbProto
{
    #region Message types

    public enum RfbCliMsgType : byte
    {
        MsgTypeSetPixelFormat = 0,
        MsgTypeSetEncodings = 2,
        MsgTypeFrameBufferUpdateRequest = 3,
        MsgTypeKeyboardEvent = 4,
        MsgTypePointerEvent = 5,
        // The device's extension: one byte, asks it to start its file transfer.
        MsgTypeFileTransferEvent = 200
    }

    public enum RfbSrvMsgType : byte
    {
        MsgTypeFrameBufferUpdate = 0,
        MsgTypeSetColourMapEntries = 1,
        MsgTypeBell = 2,
        MsgTypeServerCutText = 3,
        // The device's extensions: the type, then one byte, the transfer's percent or the
        // maintenance-mode alert (0 off, 1 on).
        MsgTypeFileTransferProgress = 200,
        MsgTypeAlertMode = 201
    }

    #endregion

    #region class RfbProtoUtil

    public static class RfbProtoUtil
    {
        /// <summary>
        /// 32 bits a pixel, depth 24, little-endian true colour with red, green and blue shifts of
        /// 16, 8 and 0: the memory layout of a Format32bppRgb bitmap.
        /// </summary>
        public static readonly byte[] PixelFormat = { 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0 };

        public static byte[] GetKeyEventMsg(bool isDown, uint key)
        {
            byte[] msg = new byte[8];
            msg[0] = (byte)RfbCliMsgType.MsgTypeKeyboardEvent;
            msg[1] = (byte)(isDown ? 1 : 0);
            PutU32(msg, 4, key);
            return msg;
        }

        public static byte[] GetPointerEventMsg(ushort x, ushort y, bool leftBtnPressed, bool rightBtnPressed)
        {
            byte[] msg = new byte[6];
            msg[0] = (byte)RfbCliMsgType.MsgTypePointerEvent;
            // Button 1 (left) is bit 0 and button 3 (right) is bit 2.
            msg[1] = (byte)((leftBtnPressed ? 1 : 0) | (rightBtnPressed ? 4 : 0));
            PutU16(msg, 2, x);
            PutU16(msg, 4, y);
            return msg;
        }

        public static byte[] GetFileTransferEventMsg()
        {
            return new byte[] { (byte)RfbCliMsgType.MsgTypeFileTransferEvent };
        }

        public static byte[] GetSetPixelFormatMsg()
        {
            byte[] msg = new byte[20];
            msg[0] = (byte)RfbCliMsgType.MsgTypeSetPixelFormat;
            PixelFormat.CopyTo(msg, 4);
            return msg;
        }

        // Asks for the raw encoding (0) alone.
        public static byte[] GetSetEncodingsMsg()
        {
            return new byte[] { (byte)RfbCliMsgType.MsgTypeSetEncodings, 0, 0, 1, 0, 0, 0, 0 };
        }

        public static byte[] GetFrameBufferUpdateRequestMsg(bool incremental, int width, int height)
        {
            byte[] msg = new byte[10];
            msg[0] = (byte)RfbCliMsgType.MsgTypeFrameBufferUpdateRequest;
            msg[1] = (byte)(incremental ? 1 : 0);
            PutU16(msg, 6, width);
            PutU16(msg, 8, height);
            return msg;
        }

        // RFB numbers are big-endian.
        public static void PutU16(byte[] buf, int at, int value)
        {
            buf[at] = (byte)(value >> 8);
            buf[at + 1] = (byte)value;
        }

        public static void PutU32(byte[] buf, int at, uint value)
        {
            PutU16(buf, at, (int)(value >> 16));
            PutU16(buf, at + 2, (int)value);
        }

        public static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] buf = new byte[count];
            for (int done = 0, n; done < count; done += n)
            {
                n = stream.Read(buf, done, count - done);
                if (n == 0)
                    throw new EndOfStreamException("The RFB peer closed the connection.");
            }
            return buf;
        }

        public static int ReadU16(Stream stream)
        {
            byte[] b = ReadBytes(stream, 2);
            return b[0] << 8 | b[1];
        }

        public static uint ReadU32(Stream stream)
        {
            return (uint)ReadU16(stream) << 16 | (uint)ReadU16(stream);
        }
    }

    #endregion
}

// Nothing of these two is used; the empty declarations let ProVis6's using lines stand.
namespace Vnc.Exceptions { }
namespace Vnc.Utils { }

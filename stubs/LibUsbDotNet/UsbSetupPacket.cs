// Stand-in for LibUsbDotNet's setup packet and control flags: only what DigitalUsbModel calls.
using System;

namespace LibUsbDotNet.Main
{
    [Flags]
    public enum UsbCtrlFlags : byte
    {
        Direction_Out = 0x00,
        Direction_In = 0x80,
        RequestType_Vendor = 0x40,
        Recipient_Device = 0x00
    }

    public struct UsbSetupPacket
    {
        public byte RequestType;
        public byte Request;
        public short Value;
        public short Index;
        public short Length;

        public UsbSetupPacket(byte requestType, byte request, short value, short index, short length)
        {
            RequestType = requestType;
            Request = request;
            Value = value;
            Index = index;
            Length = length;
        }
    }

    /// <summary>
    /// Finds a board by its VID and PID.
    /// </summary>
    public class UsbDeviceFinder
    {
        public int Vid { get; }
        public int Pid { get; }

        public UsbDeviceFinder(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }
    }
}

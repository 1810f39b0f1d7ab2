using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace DorsaTo.Model
{
    /// <summary>
    /// DigitalUsbBase over LibUsbDotNet: each block goes whole as a vendor control transfer, its
    /// command already in byte 0.
    /// </summary>
    public class DigitalUsbModel : DigitalUsbBase
    {
        private UsbDevice _usbDevice;

        public DigitalUsbModel(int vid, int pid, int index)
        {
            // Null when no device with this VID and PID is attached.
            _usbDevice = UsbDevice.OpenUsbDevice(new UsbDeviceFinder(vid, pid));
        }

        public override bool Connected
        {
            get { return _usbDevice != null; }
        }

        public override bool SendControlData(byte[] data)
        {
            return ControlTransfer(UsbCtrlFlags.Direction_Out, data);
        }

        public override bool ReceiveControlData(byte[] data)
        {
            return ControlTransfer(UsbCtrlFlags.Direction_In, data);
        }

        public override void CloseDevice()
        {
            _usbDevice?.Close();
            _usbDevice = null;
        }

        private bool ControlTransfer(UsbCtrlFlags direction, byte[] data)
        {
            UsbDevice usbDevice = _usbDevice;
            if (usbDevice == null)
                return false;
            UsbSetupPacket setupPacket = new UsbSetupPacket((byte)(UsbCtrlFlags.RequestType_Vendor | UsbCtrlFlags.Recipient_Device | direction), 0, 0, 0, (short)data.Length);
            return usbDevice.ControlTransfer(ref setupPacket, data, data.Length, out int lengthTransferred);
        }
    }
}

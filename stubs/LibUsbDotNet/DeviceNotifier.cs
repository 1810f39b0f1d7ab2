// Stand-in for LibUsbDotNet's device notifier: watches the stand-in bus, the folder "usb" beside the program
// (see UsbDevice), and raises DeviceArrival for each board file that appears and DeviceRemoveComplete for
// each one that is deleted.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace LibUsbDotNet.DeviceNotify
{
    public enum EventType
    {
        DeviceArrival,
        DeviceRemoveComplete
    }

    public class UsbDeviceNotifyInfo
    {
        public int IdVendor { get; }
        public int IdProduct { get; }

        public UsbDeviceNotifyInfo(int idVendor, int idProduct)
        {
            IdVendor = idVendor;
            IdProduct = idProduct;
        }
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        public UsbDeviceNotifyInfo Device { get; }
        public EventType EventType { get; }

        public DeviceNotifyEventArgs(UsbDeviceNotifyInfo device, EventType eventType)
        {
            Device = device;
            EventType = eventType;
        }
    }

    public interface IDeviceNotifier
    {
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    public static class DeviceNotifier
    {
        /// <summary>
        /// LibUsbDotNet picks a notifier that suits the platform; this stub always returns one that
        /// polls the bus folder and raises only arrival and removal events.
        /// </summary>
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            return new FolderDeviceNotifier();
        }
    }

    internal class FolderDeviceNotifier : IDeviceNotifier
    {
        private const int POLL_MS = 200;
        private string[] _boards;
        private readonly Timer _timer;

        public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

        public FolderDeviceNotifier()
        {
            _boards = Directory.GetFiles(UsbDevice.BusFolder);
            _timer = new Timer(Poll, null, POLL_MS, Timeout.Infinite);
        }

        private void Poll(object state)
        {
            string[] boards = Directory.GetFiles(UsbDevice.BusFolder);
            foreach (string file in boards.Except(_boards))
                Raise(file, EventType.DeviceArrival);
            foreach (string file in _boards.Except(boards))
                Raise(file, EventType.DeviceRemoveComplete);
            _boards = boards;
            _timer.Change(POLL_MS, Timeout.Infinite);
        }

        /// <summary>
        /// Files whose name is not VID-PID in hex are no boards and raise nothing.
        /// </summary>
        private void Raise(string file, EventType eventType)
        {
            string[] ids = Path.GetFileNameWithoutExtension(file).Split('-');
            if (ids.Length == 2 && int.TryParse(ids[0], NumberStyles.HexNumber, null, out int vid) && int.TryParse(ids[1], NumberStyles.HexNumber, null, out int pid))
                OnDeviceNotify?.Invoke(this, new DeviceNotifyEventArgs(new UsbDeviceNotifyInfo(vid, pid), eventType));
        }
    }
}

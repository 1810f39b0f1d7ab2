/*
 * Contract for objects that expose a settable DigitalUsbBase as UsbDevice.
 */
using DorsaTo.Model;

namespace DorsaTo.Interfaces
{
    public interface IUsbDevice
    {
        DigitalUsbBase UsbDevice { get; set; }
    }
}

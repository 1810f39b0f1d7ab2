namespace DorsaTo.Model
{
    /// <summary>
    /// One opened USB device that carries command blocks as control transfers.
    /// </summary>
    public abstract class DigitalUsbBase
    {
        public abstract bool Connected { get; }
        public abstract bool SendControlData(byte[] data);
        public abstract bool ReceiveControlData(byte[] data);
        public abstract void CloseDevice();
    }
}

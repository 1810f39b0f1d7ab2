/*
 * Drives a USB bridge device. It finds and opens the device, reads and writes single registers on
 * the bridge or on a bus device behind it, moves blocks to and from the device's EEPROM or SPI
 * flash, and updates its firmware from .rom images in the AppData folder. Every transfer goes
 * through SendControlData and ReceiveControlData on UsbDevice, which share the _transactionFailed
 * flag so that a run of failures is reported once. DeviceAddress picks the register target: 0xFF
 * means the bridge, and any other value means a bus device. Connect must succeed before the update
 * path runs, because Upload compares its returned text and reads chipVersion, which Connect fills.
 * The progress and version fields are shared between the update steps and WriteResults, which
 * writes the summary file.
 */
using DorsaTo.Extensions;
using DorsaTo.Interfaces;
using DorsaTo.Types;
using LibUsbDotNet.DeviceNotify;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorsaTo.Model
{
    public class I2CRegisterModel : IUsbDevice
    {
        /********************************************************************************/
        /* Chip Specific constants                                                      */
        /********************************************************************************/

        public const int NUM_OF_REGISTERS = 256;
        /// <summary>
        /// These vendor and product IDs are matched by the device notifier and used by Connect. The
        /// product IDs act as scan bases, since Connect tries 0x80 consecutive IDs starting from
        /// PID.
        /// </summary>
        public const int VID_ESS = 0x0495;
        /* ESS 71 Specific */
        public const int PID_ESS_71 = 0x3000;
        /* ESS 81 Specific */
        public const int PID_ESS_81_DEFAULT = 0x3001;
        /* ESS RGB Specific */
        public const int PID_ESS_14 = 0x1000;
        public const int PID_ESS_14U = 0x1100;

        public const int VID_BRIVERIA = 0x0B05;
        public const int PID_BRIVERIA_GD90_FS = 0x19A8;
        public const int PID_BRIVERIA_GD90_HS = 0x195B;
        public const int PID_BRIVERIA_RH200 = 0x1943;

        /// <summary>
        /// Base of the config area that GetEEPROMConfigValues and SetEEPROMConfigValues access; the
        /// caller's offset is added to it.
        /// </summary>
        public const int EEPROM_CONFIG_BITS_ADDRESS = 0x7FA0;

        /********************************************************************************/
        /* Program User defined variables                                               */
        /********************************************************************************/
        public static int PID;
        /// <summary>
        /// VID and PID are static, so all instances share them. The constructor resets PID to
        /// PID_ESS_71, and the arrival handler rewrites it.
        /// </summary>
        public static int VID = VID_ESS;

        /********************************************************************************/
        /* Constants                                                                    */
        /********************************************************************************/
        public const int TRANSFER_SIZE = 64;

        /********************************************************************************/
        /* Variables                                                                    */
        /********************************************************************************/

        private static LibUsbDotNet.DeviceNotify.IDeviceNotifier _usbDeviceNotifier;
        /// <summary>
        /// Thrown by CustomI2CCommad and WaitSPIReady when no device is open.
        /// </summary>
        private const string NO_USB_DETECTED = "Device not detected. Please insure you have the device plugged in";
        /// <summary>
        /// Prefix of the message built when a send or receive reports failure.
        /// </summary>
        private const string USB_TRANSACTION_FAILED = "ERROR - USB Transaction Failed";

        /// <summary>
        /// ErrorHandler sets this after any failed or throwing transfer, and the next successful
        /// transfer clears it. While it is set, further failures return false without another
        /// message.
        /// </summary>
        private bool _transactionFailed = false;
        /// <summary>
        /// Records the IDs that Connect actually opened. Removal events are matched on
        /// _current_VID, and UploadAsync checks _current_PID.
        /// </summary>
        private int _current_PID = 0;
        private int _current_VID = VID_ESS;
        public bool Connected = false;
        /// <summary>
        /// The value 0xFF routes ReadRegister and WriteRegister to the bridge's own registers. Any
        /// other value is the bus device address used by the DUT methods.
        /// </summary>
        public byte DeviceAddress { get; set; } = 0xFF;
        /// <summary>
        /// UploadAsync advances this in steps of 30, 30, 10, 10 and 20, for a total of 100, and
        /// WriteResults records it.
        /// </summary>
        int progress = 0;
        /// <summary>
        /// Set by Upload before UploadAsync runs. UploadAsync declares a local of the same name,
        /// which leaves this field alone, so WriteResults reports the version read in Upload.
        /// </summary>
        string previousVersion = "";
        /// <summary>
        /// Filled by Connect from ChipVersion. Upload tests it for "Production" or "Engineering",
        /// and it stays empty until a connection succeeds.
        /// </summary>
        string chipVersion = "";

        /// <summary>
        /// The notifier field is static, so each new instance opens another notifier and replaces
        /// the stored one. Arrival and removal events then drive connecting and closing.
        /// </summary>
        public I2CRegisterModel()
        {
            _usbDeviceNotifier = LibUsbDotNet.DeviceNotify.DeviceNotifier.OpenDeviceNotifier();
            _usbDeviceNotifier.OnDeviceNotify += USBDeviceNotifier_OnDeviceNotify;

            /*default device*/
            PID = PID_ESS_71;
        }

        /// <summary>
        /// Connect replaces this on every probe. Most register methods return false while it is
        /// null or disconnected, but CustomI2CCommad and the transfer methods use it directly, so a
        /// null device shows up as a caught exception and a false result.
        /// </summary>
        public DigitalUsbBase UsbDevice { get; set; }
        public string USBMode
        {
            get
            {
                byte val = 0;
                // Reads bridge register 221 directly, whatever DeviceAddress holds. If the read
                // fails, val stays 0 and the mode reads as ASYNC.
                ReadRegister_USBBridge(221, ref val);
                if (val.GetBit(2))
                {
                    return "SYNC";
                }
                else
                {
                    return "ASYNC";
                }
            }
        }
        public DorsaTo.Types.ChipMode ChipMode { get; set; }
        public static string Version
        {
            get
            {
                // Gives the file version of the running assembly, which is written into the
                // results file; an assembly without a file version yields an empty string.
                Assembly assembly = Assembly.GetExecutingAssembly();
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
                return string.Format(fileVersionInfo.FileVersion ?? "");
            }
        }
        #region I2C Functions
        /// <summary>
        /// Runs one script line. After trailing spaces and anything from ';' or '//' onward are
        /// stripped, the accepted forms are 'w &lt;addr&gt;' to read, 'w &lt;addr&gt; &lt;data&gt;'
        /// to write, and 'delay &lt;n&gt;us' or 'delay &lt;n&gt;ms' to sleep; any four-word line
        /// has its second word taken as a device address for that line only. Operands go through
        /// LogicCoreModel.FromHex. Any error, including a parse error, is logged and turns into
        /// false.
        /// </summary>
        public bool CustomI2CCommad(string command, bool checkWrite = true)
        {
            bool result = true;
            // Saved so that a four-word line's device address applies to that line only; it is
            // restored both on success and in the catch.
            byte origAddress = DeviceAddress;
            try
            {
                if (!UsbDevice.Connected)
                {
                    throw new Exception(NO_USB_DETECTED);
                }

                // Comments are stripped before splitting, so a trailing '; note' or '// note'
                // never becomes extra words.
                command = command.TrimEnd(' ');
                if(command.Contains(";"))
                {
                    command = command.Substring(0, command.IndexOf(";")).TrimEnd(' ');
                }
                if(command.Contains("//"))
                {
                    command = command.Substring(0, command.IndexOf("//")).TrimEnd(' ');
                }

                string[] words;
                string[] test = command.Split(' ');
                // Four words means the second word is a device address. For example, 'w 0x90 0x10
                // 0x55' sets DeviceAddress to 0x90, then removes ' 0x90' starting at the first
                // space, which leaves 'w 0x10 0x55'.
                if (test.Length == 4)
                {
                    DeviceAddress = LogicCoreModel.FromHex(test[1]);
                    command = command.Remove(command.IndexOf(' ',0), test[1].Length +1);
                }
                
                words = command.Split(' ');
                // Only four-word lines are shortened, so any line with five or more words ends
                // here.
                if (words.Length > 3)
                {
                    throw new Exception("Unkown Command " + command);
                }
                if (words[0].ToLower() == "w")
                {
                    byte addr;
                    byte data = 0x00;
                    addr = LogicCoreModel.FromHex(words[1]);
                    // Three words perform a write; two words read the register and log its value
                    // without writing.
                    if (words.Length.Equals(3))
                    {
                        data = LogicCoreModel.FromHex(words[2]);
                        byte data_verify = 0x00;
                        WriteRegister(addr, data);
                        // With checkWrite set, the register is read back after the write, and a
                        // mismatch throws so that the line returns false. Pass false for registers
                        // whose read value is not expected to match the written one.
                        if (checkWrite)
                        {
                            ReadRegister(addr, ref data_verify);
                            if (data != data_verify)
                            {
                                throw new Exception("Failed I2C Write! DevAddr: 0x" + DeviceAddress.ToString("X") + " Addr: 0x" + addr.ToString("X") + "(" + addr.ToString() + ") Data: 0x" + data.ToString("X") + " Readback: 0x" + data_verify.ToString("X"));
                            }
                        }
                        PrintDebugMsg("I2C Write -  DevAddr: 0x" + DeviceAddress.ToString("X") + " Addr: 0x" + addr.ToString("X") + "(" + addr.ToString() + ") Data: 0x" + data.ToString("X"));
                    }
                    else
                    {
                        ReadRegister(addr, ref data);
                        PrintDebugMsg("I2C Read -  DevAddr: 0x" + DeviceAddress.ToString("X") + " Addr: 0x" + addr.ToString("X") + "(" + addr.ToString() + ") Data: 0x" + data.ToString("X"));
                    }
                }
                else if (words[0].ToLower() == "delay")
                {
                    // The 'us' form is converted to whole milliseconds by integer division, so
                    // 2500us sleeps 2 ms and anything under 1000us sleeps 0 ms.
                    if (words[1].Contains("us"))
                    {
                        System.Threading.Thread.Sleep(Convert.ToInt32(words[1].Replace("us","")) / 1000);
                    }
                    else if (words[1].Contains("ms"))
                    {
                        System.Threading.Thread.Sleep(Convert.ToInt32(words[1].Replace("ms", "")));
                    }
                    else
                    {
                        throw new Exception("Unkown Command " + words[0] + ", Delays must be formatted as: Delay <val> us or Delay <val> ms");
                    }
                }
                else if (words[0].StartsWith("//") || command == "" || words[0] == "")
                {
                    // Blank lines and comment-only lines count as success.
                    return true;
                }
                else
                {
                    throw new Exception("Unkown Command " + words[0]);
                }

                DeviceAddress = origAddress;
            }
            catch (Exception ex)
            {
                // A failed four-word command must not leave its device address in effect.
                DeviceAddress = origAddress;
                result = false;
                // The logged command is the stripped and possibly shortened text, not the caller's
                // original line.
                PrintDebugMsg("ERROR - Command Failed: " + command + ". Exception: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Routes by DeviceAddress: the default 0xFF reads a bridge register, and any other value
        /// reads that bus device. It returns false when the device is missing or a transfer fails;
        /// both targets assign data only on success.
        /// </summary>
        public bool ReadRegister(byte address, ref byte data)
        {
            if(DeviceAddress.Equals(0xFF))
            {
                return ReadRegister_USBBridge(address, ref data);
            }
            else
            {
                return ReadRegister_DUT(address, ref data);
            }
        }

        /// <summary>
        /// A nonzero devAddress takes priority and writes to that bus device without touching
        /// DeviceAddress. Otherwise the same DeviceAddress routing as ReadRegister applies, so
        /// device address 0x00 cannot be chosen through devAddress.
        /// </summary>
        public bool WriteRegister(byte address, byte data, byte devAddress = 0x00)
        {
            if(!devAddress.Equals(0x00))
            {
                return WriteRegister_Generic(address, data, devAddress);
            }
            else if (DeviceAddress.Equals(0xFF))
            {
                return WriteRegister_USBBridge(address, data);
            }
            else
            {
                return WriteRegister_DUT(address, data);
            }
        }

        #endregion

        #region General Register Access
        /* Digital */
        public bool ReadRegisterEEPROM(UInt32 address, int count, ref byte[] data)
        {
            // Reads count bytes from address into data in packets of at most TRANSFER_SIZE bytes.
            // Each packet is a 4-byte request (0x15, address high byte, address low byte, length)
            // followed by a receive. For example, count 130 at 0x0000 reads 64 bytes at 0x0000, 64
            // at 0x0040, then 2 at 0x0080. The data array must hold at least count bytes, and a
            // failed packet returns false with the earlier bytes already stored.
            if (UsbDevice == null || !UsbDevice.Connected)
                return false;
            UInt32 addr = address;
            int cnt = count;
            int index = 0;

            while (cnt > 0)
            {
                byte nbytes;
                if (cnt < TRANSFER_SIZE)
                    nbytes = (byte)cnt;
                else
                {
                    nbytes = TRANSFER_SIZE;
                }
                byte[] block = new byte[4];
                byte[] readback = new byte[nbytes];
                block[0] = 0x15;
                // Only the low 16 bits of the address are sent.
                block[1] = (byte)(addr >> 8);
                block[2] = (byte)((addr) & 0xff);
                block[3] = nbytes;

                if (!SendControlData(block))
                {
                    return false;
                }
                if (!ReceiveControlData(ref readback))
                {
                    return false;
                }

                for (int j = 0; j < nbytes; j++)
                {
                    data[index++] = readback[j];
                }
                // The remaining count is recomputed from the bytes copied so far, and the address
                // advances by the packet size.
                cnt = count - index;
                addr += nbytes;
            }
            return true;
        }

        public bool WriteRegisterEEPROM(UInt32 address, int count, byte[] data, bool SPI = false)
        {
            // Writes count bytes in packets made of a 4-byte header (0x17, address high byte,
            // address low byte, data length) plus up to 60 data bytes. For example, 100 bytes go
            // out as 60 and then 40. No readback happens here; UploadAsync verifies the image
            // separately.
            if (UsbDevice == null || !UsbDevice.Connected)
                return false;
            UInt32 addr = address;
            int cnt = count;
            int index = 0;
            byte overhead = 4;
            while (cnt > 0)
            {
                byte nbytes;
                // nbytes counts the header plus the data, so a remainder below 60 is sent whole
                // and anything larger fills a 64-byte packet.
                if (cnt < TRANSFER_SIZE - overhead)
                    nbytes = (byte)(cnt + overhead);
                else
                {
                    nbytes = TRANSFER_SIZE;
                }
                if(SPI)
                {
                    // For SPI, a packet is cut at the next 256-byte boundary. For example, at addr
                    // 0x00F0 with 60 bytes pending, the last byte would fall at 0x012B on the next
                    // page, so nbytes becomes 256 - 0xF0 + 4 = 20 and 16 bytes are sent; the next
                    // packet then starts at 0x0100.
                    if (addr >> 8 != (addr + nbytes - overhead - 1) >> 8)
                    {
                        nbytes = Convert.ToByte(256 - (addr & 0xff) + overhead);
                    }
                }
                byte[] block = new byte[nbytes];
                block[0] = 0x17;
                block[1] = (byte)(addr >> 8);
                block[2] = (byte)((addr) & 0xff);
                block[3] = (byte)(nbytes - overhead);
                for (int j = 0; j < nbytes - overhead; j++)
                {
                    block[overhead + j] = data[index++];
                }

                if (!SendControlData(block))
                {
                    return false;
                }


                // Progress is tracked by index, so a shortened SPI packet simply leaves more data
                // for the next round.
                cnt = count - index;
                addr += (UInt32)(nbytes) - overhead;
                // Each SPI packet is followed by polling for ready before the next one is sent.
                if(SPI)
                {
                    WaitSPIReady();
                }
            }
            return true;
        }

        /// <summary>
        /// Reads byteCount bytes at EEPROM_CONFIG_BITS_ADDRESS + offset as a little-endian value,
        /// then keeps its low 16 bits, sign-extended. For example, bytes 0x34, 0x12 give 0x1234,
        /// and bytes 0xFF, 0xFF give -1. A read that fails before any data arrives gives 0.
        /// </summary>
        public int GetEEPROMConfigValues(uint offset, int byteCount)
        {
            byte[] arr = new byte[byteCount];
            ReadRegisterEEPROM(EEPROM_CONFIG_BITS_ADDRESS + offset, byteCount, ref arr);
            uint result = 0;
            for (int i = 0; i < byteCount; i++)
            {
                result |= (uint)arr[i] << (8 * i);
            }
            return (int)(short)(result);
        }
        /// <summary>
        /// Splits value into byteCount little-endian bytes (0x1234 with 2 bytes gives 0x34, 0x12)
        /// and writes them to the same config area, then sleeps 2 ms after the write.
        /// </summary>
        public void SetEEPROMConfigValues(uint offset, int byteCount, int value)
        {
            byte[] arr = new byte[byteCount];
            for (int i = 0; i < byteCount; i++)
            {
                arr[i] = (byte)(value >> (8 * i));
            }
            WriteRegisterEEPROM(EEPROM_CONFIG_BITS_ADDRESS + offset, byteCount, arr);
            Thread.Sleep(2);
        }

        /// <summary>
        /// Wraps UsbDevice.SendControlData. The first failure after a success is thrown into its
        /// own catch, so ErrorHandler logs it and sets _transactionFailed; later failures return
        /// false silently until a transfer succeeds. The message formats the first four bytes of
        /// the request as Op1, Op2, Add and Len.
        /// </summary>
        public bool SendControlData(byte[] data, bool ShowDebugMsg = true)
        {
            try
            {
                if (!UsbDevice.SendControlData(data))
                {
                    if (!_transactionFailed)
                    {
                        throw new Exception(String.Format("{0}-> Op1: 0x{1}, Op2: 0x{2}, Add: {3}, Len: {4}", USB_TRANSACTION_FAILED, data[0].ToString("X"), data[1].ToString("X"), data[2].ToString(), data[3].ToString()));
                    }
                    return false;
                }
                _transactionFailed = false;
                return true;
            }
            catch (Exception ex)
            {
                ErrorHandler(ex, ShowDebugMsg);
                return false;
            }
        }

        /// <summary>
        /// Handles failures the same way as SendControlData and shares _transactionFailed with it,
        /// so a failed send followed by a failed receive is logged only once. On a receive failure,
        /// the message formats the first four bytes of the receive buffer.
        /// </summary>
        public bool ReceiveControlData(ref byte[] data, bool ShowDebugMsg = true)
        {
            try
            {
                if (!UsbDevice.ReceiveControlData(data))
                {
                    if (!_transactionFailed)
                    {
                        throw new Exception(String.Format("{0}-> Op1: 0x{1}, Op2: 0x{2}, Add: {3}, Len: {4}", USB_TRANSACTION_FAILED, data[0].ToString("X"), data[1].ToString("X"), data[2].ToString(), data[3].ToString()));
                    }
                    return false;
                }
                _transactionFailed = false;
                return true;
            }
            catch (Exception ex)
            {
                ErrorHandler(ex, ShowDebugMsg);
                return false;
            }
        }

        /// <summary>
        /// Connects, records the device's current version, picks a .rom image and hands it to
        /// UploadAsync. The image is chosen from the leading number of the version string, except
        /// that a device whose revision byte reads 0xFF (version '255.x.y') uses the image number
        /// stored at EEPROM 0x8000 instead. Every exception, including an engineering chip, is
        /// logged and written to the results file, and ends with the same returned message.
        /// </summary>
        public async Task<string> Upload()
        {
            try
            {
                string connected = await Connect();
                string fileName = "";
                if(connected.Equals("Connected"))
                {
                    // The version text is revision.bug.build, taken from EEPROM bytes 5, 4 and
                    // 0x0A-0x0B, for example "1.2.16".
                    previousVersion = Revision() + Build();
                    PrintDebugMsg("Previous Version: " + previousVersion);
                    /* check firmware */
                    byte[] readBack = new byte[1];
                    ReadRegisterEEPROM(0x05, 1, ref readBack);
                    // UploadAsync copies the revision byte to 0x8000 before erasing SPI flash, so
                    // the previous image number is still available after an erase. Values above 3
                    // fall back to asking the user.
                    if (readBack[0] == 0xFF)
                    {
                        byte[] read = new byte[1];
                        ReadRegisterEEPROM(0x8000, 1, ref read);
                        if (read[0] < 0 || read[0] > 3)
                        {
                            PrintDebugMsg("ERROR - Invalid firmware. \n");
                            fileName = InvalidFirmware();
                        }
                        else
                        {
                            fileName = GetFirmwareFile("ES9260_" + read[0] + ".");
                        }
                    }

                    // An engineering chip stops the update here, even if an image was already
                    // picked.
                    if (chipVersion.Contains("Engineering"))
                    {
                        throw new Exception("Engineering Chip Detected. Firmware not updated.");
                    }

                    if (chipVersion.Contains("Production"))
                    {
                        // "0.0.99" is checked first because it also starts with "0.", yet it maps
                        // to image 3.
                        if(previousVersion.Equals("0.0.99"))
                        {
                            fileName = GetFirmwareFile("ES9260_3.");
                        }
                        else if (previousVersion.StartsWith("0."))
                        {
                            fileName = GetFirmwareFile("ES9260_0.");
                        }
                        else if(previousVersion.StartsWith("1."))
                        {
                            fileName = GetFirmwareFile("ES9260_1.");
                        }
                        else if(previousVersion.StartsWith("2."))
                        {
                            fileName = GetFirmwareFile("ES9260_2.");
                        }
                        else if(previousVersion.StartsWith("3."))
                        {
                            fileName = GetFirmwareFile("ES9260_3.");
                        }
                        // A blank board ("255.") already has its image from the branch above.
                        else if (readBack[0] != 0xFF)
                        {
                            fileName = InvalidFirmware();
                        }
                    }
                }
                else
                {
                    throw new Exception("Failed to connect");
                }

                // An empty fileName reaches UploadAsync, which then returns "Error".
                return await UploadAsync(fileName);
            }

            catch (Exception ex)
            {
                PrintDebugMsg(ex.Message);
                WriteResults(false, ex.Message);
                return "ESS081: Update firmware failed. No device connected. \n Please connect device and re-try.";
            }
        }

        /// <summary>
        /// Asks on the console for an image number from 0 to 3 and returns the matching .rom path.
        /// Any other input, or no matching file, returns an empty string. The call blocks on
        /// Console.ReadLine.
        /// </summary>
        public string InvalidFirmware()
        {
            string fileName = "";
            PrintDebugMsg("No firmware found. Please select from the following: \n Enter 0 for Northwind 48 MHz\n Enter 1 for Contoso 48 MHz\n Enter 2 for Fabrikam 48 MHz\n Enter 3 for Contoso 24 MHz");
            string input = Console.ReadLine();
            switch(input)
            {
                case "0":
                    fileName = GetFirmwareFile("ES9260_0.");
                    break;
                case "1":
                    fileName = GetFirmwareFile("ES9260_1.");
                    break;
                case "2":
                    fileName = GetFirmwareFile("ES9260_2.");
                    break;
                case "3":
                    fileName = GetFirmwareFile("ES9260_3.");
                    break;
            }
            return fileName;
        }

        /// <summary>
        /// Runs for every USB arrival or removal. Removing any device with the opened vendor ID
        /// closes UsbDevice. When a device with vendor VID arrives, its product ID is mapped to a
        /// scan base: 0x1000 through 0x1080 selects PID_ESS_14 and 0x3000 through 0x3080 selects
        /// PID_ESS_71, while other products leave PID as it is. For example, product 0x3005 sets
        /// PID to 0x3000, and Connect then tries 0x3000 to 0x307F.
        /// </summary>
        private void USBDeviceNotifier_OnDeviceNotify(object sender, LibUsbDotNet.DeviceNotify.DeviceNotifyEventArgs e)
        {
            if (e.Device == null) return;

            PrintDebugMsg(String.Format("Device VID: 0x{0} PID: 0x{1} {2}", e.Device.IdVendor.ToString("X4"), e.Device.IdProduct.ToString("X4"), e.EventType));
            if (e.EventType == EventType.DeviceRemoveComplete && e.Device.IdVendor == _current_VID)
            {
                UsbDevice?.CloseDevice();
            }
            else if (e.EventType == EventType.DeviceArrival && e.Device.IdVendor == VID)
            {
                if (e.Device.IdProduct >= PID_ESS_14 && e.Device.IdProduct <= (PID_ESS_14 + 128))
                {
                    PID = PID_ESS_14;
                }
                else if (e.Device.IdProduct >= PID_ESS_71 && e.Device.IdProduct <= (PID_ESS_71 + 128))
                {
                    PID = PID_ESS_71;
                }

                if (UsbDevice == null || !UsbDevice.Connected)
                {
                    // The notifier callback sleeps one second before calling Connect. Connect is
                    // started without being awaited, so its result is not observed here.
                    System.Threading.Thread.Sleep(1000);   /* wait for init to finish */
                    Connect();
                }
            }
        }

        /// <summary>
        /// Keeps an already open device. Otherwise it probes VID with product IDs from PID to PID +
        /// 0x7F, creating a new DigitalUsbModel for each and stopping at the first that reports
        /// Connected, with a 1 ms delay between tries. On success it logs the IDs and USB mode and
        /// runs ChipVersion, which writes register 0x9B. Upload checks for the exact text
        /// "Connected".
        /// </summary>
        public async Task<string> Connect()
        {
            bool connected = false;
            if (UsbDevice != null && UsbDevice.Connected)
            {
                connected = true;
            }
            else  /* connect */
            {
                PrintDebugMsg("Connecting...");
                for (int i = 0; i < 0x80; i++)
                {
                    UsbDevice = new DigitalUsbModel(VID, PID + i, -1);
                    if (UsbDevice.Connected)
                    {
                        connected = true;
                        _current_PID = PID + i;
                        _current_VID = VID;
                        break;
                    }
                    await Task.Delay(1);
                }
            }

            if (connected)
            {
                PrintDebugMsg("Device: VID (0x" + _current_VID.ToString("X4") + ") PID (0x" + _current_PID.ToString("X4") + ") | MODE: " + USBMode);
                chipVersion = ChipVersion();
                PrintDebugMsg(chipVersion);
                return "Connected";
            }
            else
            {
                PrintDebugMsg("Failed to connect! No USB device found");
            }
            return "Not connected";
        }

        /// <summary>
        /// Flashes a .rom image and verifies it. The order matters: byte 0 of the image is held
        /// back and replaced by 0xFF while the body is written, read back and compared, and only
        /// then is the real header written at address 0 and read back. Once the body has been
        /// written, an update that stops before the last step leaves 0xFF at address 0.
        /// </summary>
        private async Task<string> UploadAsync(string fileName = null)
        {
            string toUpdate = "";
            try
            {
                bool SPI = false;
                string updatedVersion = "";

                // Reads the device version again for logging and for the skip check below. This
                // local hides the field that Upload set.
                string previousVersion = Revision() + Build();
                PrintDebugMsg("Current Version: " + previousVersion);

                if (fileName == "")
                    return "Error";

                progress = 0;
                PrintDebugMsg("Uploading Firmware...");
                PrintDebugMsg($"Progress: {progress}%");
                await Task.Delay(10);
                /* read file */
                byte[] data = ReadFromFile(fileName);
                // ReadFromFile returns null for files over 0x8000 bytes. A missing file throws
                // from File.Open and also lands in the catch.
                if (data == null)
                {
                    PrintDebugMsg("ERROR - Could not read " + fileName);
                    throw new Exception();
                }

                // CheckVersionFromFile builds the same revision.bug.build text from the image as
                // the device reports, so equal strings mean the image is already installed. The
                // PID_ESS_81_DEFAULT product is not skipped here.
                toUpdate = CheckVersionFromFile(data);
                if (toUpdate == previousVersion && _current_PID != I2CRegisterModel.PID_ESS_81_DEFAULT)
                {
                    PrintDebugMsg("It's latest firmware " + "V " + toUpdate);
                    progress = 100;
                    PrintDebugMsg($"Progress: {progress}%");
                    WriteResults(true);
                    return "ESS081: The firmware is updated, V " + toUpdate;
                }

                // Shows a modal Yes/No box; any answer except Yes returns "Exit" before anything
                // is written.
                DialogResult result = MessageBox.Show("Update to version " + toUpdate + "? \n",
                          "DorsaTo Update" , MessageBoxButtons.YesNo);
                if (result != DialogResult.Yes)
                {
                    return "Exit";
                }

                /* check flash type and erase */
                progress += 30;
                PrintDebugMsg($"Progress: {progress}%");
                await Task.Delay(10);
                // When GetFlashType returns true, the SPI path runs: the revision byte at EEPROM 5
                // is copied to 0x8000 for Upload to find later, then the flash is erased and
                // polled until it is ready. A failed flash-type query counts as non-SPI.
                if (GetFlashType())
                {
                    SPI = true;
                    byte[] read = new byte[1];
                    ReadRegisterEEPROM(0x05, 1, ref read);

                    uint dataMajor = 0;
                    for (int i = 0; i < 1; i++)
                    {
                        dataMajor |= (uint)read[i] << (8 * i);
                    }
                    WriteRegisterEEPROM(0x8000, 1, BitConverter.GetBytes(dataMajor));

                    if(!SPIErase())
                        throw new Exception("SPI Erase failed.");
                    if (!WaitSPIReady())
                        throw new Exception("SPI not ready.");
                }
                // Non-SPI parts get 0xFF written at 0x7FF8 before the image goes in, and a failure
                // aborts the update. The test uses the static scan base PID, not the opened
                // product ID.
                if (!SPI && PID == PID_ESS_71)
                {
                    if (!WriteRegisterEEPROM(0x7FF8, 1, new byte[] { 0xFF }))
                    {
                        PrintDebugMsg("ERROR - Failed to store DRE tables");
                        throw new Exception();
                    }
                }

                /* write to memory */
                byte header = data[0];
                // The compare below uses this modified array, so it expects 0xFF at address 0.
                data[0] = 0xFF;
                if (!WriteToMemory(data, SPI))
                {
                    PrintDebugMsg("ERROR - Could not write to memory.");
                    throw new Exception();
                }

                /* readback */
                progress += 30;
                PrintDebugMsg($"Progress: {progress}%");
                PrintDebugMsg("Verifying Firmware...");
                await Task.Delay(20);
                // Reads back exactly the image length, starting from address 0.
                byte[] readBack = ReadFromMemory(data.Length);
                if (readBack == null)
                {
                    PrintDebugMsg("ERROR - Could not read from memory.");
                    throw new Exception();
                }
                progress += 10;
                PrintDebugMsg($"Progress: {progress}%");
                await Task.Delay(10);

                /* compare */
                if (!Compare(data, readBack))
                {
                    PrintDebugMsg("ERROR - Compare failed.");
                    throw new Exception();
                }
                progress += 10;
                PrintDebugMsg($"Progress: {progress}%");
                await Task.Delay(10);

                /* write header + reload */
                if (!WriteRegisterEEPROM(0x0, 1, new byte[] { header }))
                {
                    PrintDebugMsg("ERROR - Firmware download failed");
                    throw new Exception();
                }
                await Task.Delay(20);

                // readBack is reused here; the one-byte read overwrites only its first element.
                if (!ReadRegisterEEPROM(0x0, 1, ref readBack))
                {
                    PrintDebugMsg("ERROR - Firmware readback failed");
                    throw new Exception();
                }
                if (header != readBack[0])
                {
                    PrintDebugMsg("ERROR - Verification failed");
                    throw new Exception();
                }
                progress += 20;
                PrintDebugMsg($"Progress: {progress}%");
                updatedVersion = Revision() + Build();
                PrintDebugMsg("Updated firmware " + "V " + toUpdate + " successfully.");
                WriteResults(true);
                return "ESS081: Updated firmware " + "V " + toUpdate + " successfully.";
            }
            catch (Exception e)
            {
                // Most of the throws above carry an empty message, so the results file records an
                // empty error, and the specific cause appears only in the earlier debug line.
                PrintDebugMsg("Updated firmware " + "V " + toUpdate + " Failed. Please retry.");
                WriteResults(false, e.Message);
                return "ESS081: Updated firmware " + "V " + toUpdate + " Failed. Please retry.";
            }
        }

        /// <summary>
        /// Sends a 64-byte command with opcode 0x31 and byte 3 set to 1, with the other bytes left
        /// at 0. It reports only whether the send succeeded.
        /// </summary>
        private bool Reload()
        {
            if (UsbDevice == null || !UsbDevice.Connected)
            {
                return false;
            }
            byte[] block = new byte[TRANSFER_SIZE];
            block[0] = 0x31;
            block[1] = 0;
            block[3] = 0x01;

            if (!SendControlData(block))
            {
                return false;
            }

            return true;
        }
        #endregion

        #region DUT/USB Register Access
        /// <summary>
        /// Reads a bridge register by sending a 4-byte request (0x1D, 0x80, address, count 1) and
        /// then receiving 4 bytes whose first byte is the value. data is assigned only when both
        /// transfers succeed.
        /// </summary>
        public bool ReadRegister_USBBridge(byte address, ref byte data)
        {
            if (UsbDevice == null || !UsbDevice.Connected)
                return false;

            byte[] block = new byte[4];
            byte[] readback = new byte[4];

            block[0] = 0x1D;
            block[1] = 0x80;
            block[2] = address;
            block[3] = 0x01;
            if (!SendControlData(block))
                return false;
            if (!ReceiveControlData(ref readback))
                return false;
            data = readback[0];
            return true;
        }
        /// <summary>
        /// Writes a bridge register in one 5-byte packet (0x1F, 0x80, address, count 1, value); no
        /// receive follows.
        /// </summary>
        private bool WriteRegister_USBBridge(byte address, byte data)
        {
            if (UsbDevice == null || !UsbDevice.Connected)
                return false;

            byte[] block = new byte[5];
            block[0] = 0x1F;
            block[1] = 0x80;
            block[2] = address;
            block[3] = 0x01;
            block[4] = data;
            return SendControlData(block);
        }

        /// <summary>
        /// Bus device read: the address goes out with bit 0 set and the value comes back in byte 3.
        /// </summary>
        public bool ReadRegister_DUT(byte address, ref byte data)
        {
            // Byte 3 of the request stays 0. data is assigned only when both the send and the
            // receive succeed.
            if (UsbDevice == null || !UsbDevice.Connected)
                return false;

            /* write device address (MSB = 1)*/
            byte[] block = new byte[4];
            byte[] readback = new byte[4];

            block[0] = 0x04;
            block[1] = DeviceAddress.SetBit(0, true);
            block[2] = address;
            if (!SendControlData(block))
                return false;

            if (!ReceiveControlData(ref readback))
                return false;
            data = readback[3];
            return true;
        }

        /// <summary>
        /// Writes to a bus device in one packet (0x04, DeviceAddress as stored, register address,
        /// value), with the fifth byte left at 0. Unlike the read, the device address byte is sent
        /// unmodified.
        /// </summary>
        public bool WriteRegister_DUT(byte address, byte data)
        {
            /* USB adapter */
            if (UsbDevice == null || !UsbDevice.Connected)
                return false;

            byte[] block = new byte[5];
            block[0] = 0x04;
            block[1] = DeviceAddress;
            block[2] = address;
            block[3] = data;
            return SendControlData(block);
        }

        /// <summary>
        /// Builds the same request as ReadRegister_DUT, but takes the device address as a parameter
        /// instead of from DeviceAddress.
        /// </summary>
        private bool ReadRegister_Generic(byte address, byte data, byte devAddress)
        {
            if (UsbDevice == null || !UsbDevice.Connected)
                return false;

            /* write device address (MSB = 1)*/
            byte[] block = new byte[4];
            byte[] readback = new byte[4];

            block[0] = 0x04;
            block[1] = devAddress.SetBit(0, true);
            block[2] = address;
            if (!SendControlData(block))
                return false;

            if (!ReceiveControlData(ref readback))
                return false;
            data = readback[3];
            return true;
        }

        /// <summary>
        /// Builds the same packet as WriteRegister_DUT with an explicit device address;
        /// WriteRegister uses it when given a nonzero devAddress.
        /// </summary>
        private bool WriteRegister_Generic(byte address, byte data, byte devAddress)
        {
            /* USB adapter */
            if (UsbDevice == null || !UsbDevice.Connected)
                return false;

            byte[] block = new byte[5];
            block[0] = 0x04;
            block[1] = devAddress;
            block[2] = address;
            block[3] = data;
            return SendControlData(block);
        }

        #endregion

        #region Debug/Util messages
        /// <summary>
        /// Every message goes to the console, prefixed with the local time.
        /// </summary>
        private void PrintDebugMsg(string msg)
        {
            Console.WriteLine(DateTime.Now + ": " + msg);
        }

        /// <summary>
        /// Called from the transfer catches; it sets _transactionFailed whether or not the message
        /// is shown.
        /// </summary>
        private void ErrorHandler(Exception ex, bool ShowDebugMsg = true)
        {
            if (ShowDebugMsg)
                PrintDebugMsg(ex.Message);
            _transactionFailed = true;
        }

        #endregion

        #region Firmware Functions
        /// <summary>
        /// Opens the image read-only and returns all of its bytes, or null if it is longer than
        /// 0x8000 (32768) bytes. File.Open throws for a missing file.
        /// </summary>
        private byte[] ReadFromFile(string fileName)
        {
            using (BinaryReader b = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read)))
            {
                long length = new FileInfo(fileName).Length;
                if (length > 0x8000)
                {
                    PrintDebugMsg("ERROR - File length too large");
                    return null;
                }
                return b.ReadBytes((int)length);
            }
        }

        /// <summary>
        /// Reads count bytes starting at address 0 in 64-byte packets, and returns null if any
        /// transfer fails.
        /// </summary>
        private byte[] ReadFromMemory(int count)
        {
            byte[] data = new byte[count];
            if (!ReadRegisterEEPROM(0, count, ref data))
            {
                PrintDebugMsg("ERROR - Failed to read EEPROM");
                return null;
            }
            return data;
        }

        /// <summary>
        /// Writes the whole image starting at address 0. The SPI flag makes the writer split
        /// packets at 256-byte pages and wait for ready after each one.
        /// </summary>
        private bool WriteToMemory(byte[] data, bool SPI)
        {
            if (!WriteRegisterEEPROM(0, data.Length, data, SPI))
            {
                PrintDebugMsg("ERROR - Failed to write EEPROM");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares byte for byte; arrays of different lengths are unequal.
        /// </summary>
        private bool Compare(byte[] data1, byte[] data2)
        {
            if (data1.Length != data2.Length)
            {
                return false;
            }
            for (int i = 0; i < data1.Length; i++)
            {
                if (data1[i] != data2[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Replaces AppData\Results.txt under the app base folder with a summary: tool version,
        /// whether UsbDevice is connected, chipVersion, the version field that Upload recorded,
        /// progress, and the error text. On success, the current version is read from the device
        /// again. Any exception, such as a missing AppData folder or a null UsbDevice, is printed
        /// and otherwise ignored.
        /// </summary>
        private void WriteResults(bool success, string error = "")
        {
            try
            {
                string file = AppDomain.CurrentDomain.BaseDirectory + "\\AppData\\Results.txt";
                if (File.Exists(file))
                {
                    File.Delete(file);
                }

                using (StreamWriter sw = new StreamWriter(File.Create(file)))
                {
                    PrintDebugMsg("Please check " + file + " for more information.");
                    sw.WriteLine("DorsaTo Version: " + I2CRegisterModel.Version);
                    if(UsbDevice.Connected)
                        sw.WriteLine("Device detected");
                    else
                        sw.WriteLine("Device not detected");
                    sw.WriteLine(chipVersion);
                    sw.WriteLine("Previous Version: v" + previousVersion);
                    if(success)
                        sw.WriteLine("Current Version: v" + Revision() + Build());
                    else
                        sw.WriteLine("Current Version: Failed to upload.");
                    sw.WriteLine($"Progress percentage: {progress}%");
                    if(!success)
                    {
                        sw.WriteLine("Error message: " + error);
                    }
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
            }
        }

        /// <summary>
        /// Builds revision.bug.build from image byte 5, byte 4 and the little-endian bytes
        /// 0x0A-0x0B, which matches Revision() + Build() on the device. For example, byte 4 = 2,
        /// byte 5 = 1 and bytes 0x0A/0x0B = 0x10, 0x00 give "1.2.16". Images shorter than 12 bytes
        /// throw.
        /// </summary>
        private string CheckVersionFromFile(byte[] data)
        {
            string bugNo = data[0x04].ToString();
            string rev = data[0x05].ToString();
            uint dataBuild = 0x00000000;
            for (int i = 0; i < 2; i++)
            {
                dataBuild |= (uint)data[i + 0xA] << (8 * i);
            }
            string build = "." + dataBuild.ToString();
            return rev + "." + bugNo + build;
        }

        /// <summary>
        /// Returns "&lt;EEPROM byte 5&gt;.&lt;EEPROM byte 4&gt;", for example "1.2"; bytes that
        /// read 0xFF show as 255.
        /// </summary>
        private string Revision()
        {
            string bugNum = "";
            byte[] data = new byte[1];
            ReadRegisterEEPROM(4, 1, ref data);
            uint dataBugNo = 0x00000000;
            for (int i = 0; i < 1; i++)
            {
                dataBugNo |= (uint)data[i] << (8 * i);
            }
            bugNum = "." + dataBugNo.ToString();

            /* read rev */
            string rev = "";
            ReadRegisterEEPROM(0x5, 1, ref data);
            uint dataRev = 0x00000000;
            for (int i = 0; i < 1; i++)
            {
                dataRev |= (uint)data[i] << (8 * i);
            }
            rev = dataRev.ToString();

            return rev + bugNum;
        }

        /// <summary>
        /// Reads EEPROM 0x0A-0x0B as a little-endian 16-bit build number and returns it with a
        /// leading dot, so bytes 0x10, 0x00 give ".16".
        /// </summary>
        private string Build()
        {
            byte[] data = new byte[2];
            ReadRegisterEEPROM(0xA, 2, ref data);
            uint dataBuild = 0x00000000;
            for (int i = 0; i < 2; i++)
            {
                dataBuild |= (uint)data[i] << (8 * i);
            }
            return "." + dataBuild.ToString();
        }

        /// <summary>
        /// Writes 0x0C to register 0x9B through ReadRegister and WriteRegister, so the target
        /// follows DeviceAddress, and reports a production chip only if 0x0C reads back. A failed
        /// readback leaves data2 at 0 and reports an engineering chip, which makes Upload refuse to
        /// flash.
        /// </summary>
        private string ChipVersion()
        {
            /* Read 0x9B */
            byte data = 0;
            ReadRegister(0x9B, ref data);
            /* Write 0x0C at 0x9B */
            WriteRegister(0x9B, 0x0C);
            /* Read 0x9B, 0x0C = production chip, otherwise engineering chip */ 
            byte data2 = 0;
            ReadRegister(0x9B, ref data2);
            if (data2 == 0x0C)
                return "Chip Version: Production Chip";
            return "Chip Version: Engineering Chip";
        }

        /// <summary>
        /// Sends a 64-byte query (0x29, 0x01) and returns true only when the first reply byte is 1;
        /// UploadAsync takes true to mean SPI flash. By default, transfer errors here are not
        /// logged and count as false.
        /// </summary>
        public bool GetFlashType(bool ShowDebugMsg = false)
        {
            if (UsbDevice == null || !UsbDevice.Connected)
                return false;

            byte[] block = new byte[TRANSFER_SIZE];
            byte[] response = new byte[TRANSFER_SIZE];
            block[0] = 0x29;
            block[1] = 0x01;
            if (!SendControlData(block, ShowDebugMsg))
            {
                return false;
            }
            if (!ReceiveControlData(ref response, ShowDebugMsg))
            {
                return false;
            }
            if (response[0] == 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a 64-byte command (0x2B, with byte 3 = 1) and reports only whether the send
        /// succeeded; completion is checked with WaitSPIReady.
        /// </summary>
        public bool SPIErase()
        {
            if (UsbDevice == null || !UsbDevice.Connected)
            {
                return false;
            }
            byte[] block = new byte[TRANSFER_SIZE];
            block[0] = 0x2B;
            block[1] = 0x00;
            block[3] = 0x01;

            if (!SendControlData(block))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Polls SPICheckReady up to 1000 times back to back with no delay, and returns false if
        /// none of the polls reports ready. Unlike most methods here, it throws when no device is
        /// open.
        /// </summary>
        public bool WaitSPIReady()
        {
            bool ready = false;
            if (UsbDevice == null || !UsbDevice.Connected)
                throw new Exception(NO_USB_DETECTED);
            for (int i = 0; i < 1000; i++)
            {
                if (SPICheckReady())
                {
                    ready = true;
                    break;
                }
            }
            return ready;
        }

        /// <summary>
        /// Sends a 2-byte query (0x2D, 0x01) and treats a nonzero first reply byte as ready; a
        /// failed transfer counts as not ready.
        /// </summary>
        public bool SPICheckReady()
        {
            byte[] block = new byte[2];
            byte[] response = new byte[TRANSFER_SIZE];
            block[0] = 0x2D;
            block[1] = 0x01;
            if (!SendControlData(block))
            {
                return false;
            }

            if (!ReceiveControlData(ref response))
            {
                return false;
            }

            return response[0] == 0 ? false : true;
        }

        /// <summary>
        /// Returns the first .rom file directly in the AppData folder whose full path contains the
        /// fragment, so "ES9260_1." matches ES9260_1.rom. Directory.GetFiles guarantees no order,
        /// so with several matches the choice is not fixed. It returns an empty string when nothing
        /// matches, and a missing folder throws.
        /// </summary>
        public string GetFirmwareFile(string path)
        {
            /* get cwd */
            string wDir = AppDomain.CurrentDomain.BaseDirectory + "\\AppData";
            string[] files = Directory.GetFiles(wDir, "*.rom", SearchOption.TopDirectoryOnly);
            foreach (var file in files)
            {
                if (file.Contains(path))
                {
                    return file;
                }
            }
            return "";
        }
        #endregion
    }
}

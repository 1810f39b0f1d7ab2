// Stand-in for LibUsbDotNet's UsbDevice, the USB bus and the converter board. The bus is the folder "usb"
// beside the program: each file in it is a plugged-in board named by its VID and PID in hex ("0495-3000"),
// with SPI flash when the name ends ".spi", else EEPROM. The file's bytes are the board's memory
// (0xFF past its end); bridge and bus registers start at 0 and live while the program runs.
using LibUsbDotNet.Main;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LibUsbDotNet
{
    public class UsbDevice
    {
        private static readonly Dictionary<string, byte[]> _registers = new Dictionary<string, byte[]>();
        private readonly string _file;
        private readonly bool _spi;
        private byte[] _reply = new byte[0];

        private UsbDevice(string file)
        {
            _file = file;
            _spi = file.EndsWith(".spi", StringComparison.OrdinalIgnoreCase);
        }

        internal static string BusFolder
        {
            get { return Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "usb")).FullName; }
        }

        public static UsbDevice OpenUsbDevice(UsbDeviceFinder usbDeviceFinder)
        {
            string name = usbDeviceFinder.Vid.ToString("X4") + "-" + usbDeviceFinder.Pid.ToString("X4");
            string file = Directory.GetFiles(BusFolder).FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
            return file == null ? null : new UsbDevice(file);
        }

        public bool Close()
        {
            return true;
        }

        /// <summary>
        /// An OUT transfer runs the command in byte 0 of the buffer; the next IN transfer reads its reply.
        /// Fails once the board's file is gone.
        /// </summary>
        public bool ControlTransfer(ref UsbSetupPacket setupPacket, object buffer, int bufferLength, out int lengthTransferred)
        {
            byte[] block = (byte[])buffer;
            lengthTransferred = 0;
            if (!File.Exists(_file))
                return false;
            if ((setupPacket.RequestType & (byte)UsbCtrlFlags.Direction_In) != 0)
            {
                lengthTransferred = Math.Min(bufferLength, _reply.Length);
                Array.Copy(_reply, block, lengthTransferred);
                return true;
            }

            int address = block.Length > 2 ? block[1] << 8 | block[2] : 0;
            byte[] memory;
            switch (block[0])
            {
                case 0x1D:
                    _reply = new byte[] { Registers("bridge")[block[2]] };
                    break;
                case 0x1F:
                    Registers("bridge")[block[2]] = block[4];
                    break;
                case 0x04:
                    // Bit 0 of the device address asks for a read; the value comes back in byte 3.
                    if ((block[1] & 1) != 0)
                        _reply = new byte[] { 0, 0, 0, Registers("device " + (block[1] & 0xFE))[block[2]] };
                    else
                        Registers("device " + block[1])[block[2]] = block[3];
                    break;
                case 0x15:
                    memory = ReadMemory();
                    _reply = new byte[block[3]];
                    for (int i = 0; i < block[3]; i++)
                        _reply[i] = memory[(address + i) & 0xFFFF];
                    break;
                case 0x17:
                    memory = ReadMemory();
                    int end = 0;
                    for (int i = 0; i < block[3]; i++)
                    {
                        // SPI flash programs within one 256-byte page: bytes past its end wrap to its start.
                        int at = _spi ? (address & 0xFF00) | ((address + i) & 0xFF) : (address + i) & 0xFFFF;
                        memory[at] = block[4 + i];
                        end = Math.Max(end, at + 1);
                    }
                    WriteMemory(memory, end);
                    break;
                case 0x29:
                    _reply = new byte[] { (byte)(_spi ? 1 : 0) };
                    break;
                case 0x2B:
                    // 0x8000 and above keep what they hold, the saved revision among them.
                    memory = ReadMemory();
                    for (int i = 0; i < 0x8000; i++)
                        memory[i] = 0xFF;
                    WriteMemory(memory, 0);
                    break;
                case 0x2D:
                    _reply = new byte[] { 1 };
                    break;
                default:
                    return false;
            }
            lengthTransferred = bufferLength;
            return true;
        }

        private byte[] Registers(string bank)
        {
            lock (_registers)
            {
                string key = _file + ":" + bank;
                if (!_registers.ContainsKey(key))
                    _registers[key] = new byte[256];
                return _registers[key];
            }
        }

        private byte[] ReadMemory()
        {
            byte[] memory = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray();
            byte[] stored = File.ReadAllBytes(_file);
            Array.Copy(stored, memory, Math.Min(stored.Length, memory.Length));
            return memory;
        }

        /// <summary>
        /// Stores memory up to end, or up to the file's length where that is longer.
        /// </summary>
        private void WriteMemory(byte[] memory, int end)
        {
            int length = (int)Math.Max(new FileInfo(_file).Length, end);
            File.WriteAllBytes(_file, memory.Take(length).ToArray());
        }
    }
}

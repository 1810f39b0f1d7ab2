/*
 * Drives I2CRegisterModel against the stub bus. Each test plugs a board by writing a file named by
 * VID and PID into the usb folder beside the test binaries, offers firmware as ES9260_rev.bug.rom
 * files in the AppData folder beside them, then checks the returned messages, the console output,
 * the Results.txt log and the board file's bytes. The constructor and Dispose both empty both
 * folders, so each test starts with no board and no image. Tests run one at a time because they
 * share those folders, the console, the Forms settings and the stub's static register banks, which
 * are keyed by file path.
 */
using DorsaTo.Model;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorsaTo.Tests
{
    /// <summary>
    /// Runs the model against a stand-in board: a file in the folder usb beside the tests.
    /// </summary>
    public class BoardTests : IDisposable
    {
        /// <summary>
        /// The folder the stub's UsbDevice.BusFolder resolves to, so writing a file here plugs a
        /// board in and deleting it unplugs it.
        /// </summary>
        static readonly string Bus = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "usb");
        static readonly string AppData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppData");

        public BoardTests()
        {
            // As in Program: the dialog's Form must not capture the update's later awaits.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            // Created before Dispose runs, because Directory.GetFiles throws on a missing folder;
            // Dispose checks Bus instead, since only Plug or the stub creates it.
            Directory.CreateDirectory(AppData);
            // Clears whatever a test that stopped early left behind, so no earlier board or image
            // reaches this test.
            Dispose();
        }

        public void Dispose()
        {
            foreach (string file in Directory.GetFiles(AppData).Concat(Directory.Exists(Bus) ? Directory.GetFiles(Bus) : new string[0]))
                File.Delete(file);
        }

        /// <summary>
        /// The file's bytes become the board's memory: an empty array gives a blank board that the
        /// stub reads as all 0xFF, and a name ending in .spi gives SPI flash.
        /// </summary>
        static string Plug(string name, byte[] memory)
        {
            Directory.CreateDirectory(Bus);
            string file = Path.Combine(Bus, name);
            File.WriteAllBytes(file, memory);
            return file;
        }

        /// <summary>
        /// A pattern of bytes that carries the version rev.bug.build where firmware keeps it.
        /// </summary>
        static byte[] Firmware(int length, byte rev, byte bug, ushort build)
        {
            // Byte i holds (i * 7 + 3) mod 256, so byte 0 is 3 and byte 1 is 10, until the version
            // overwrites bytes 4, 5, 0xA and 0xB; length must be at least 12.
            byte[] data = Enumerable.Range(0, length).Select(i => (byte)(i * 7 + 3)).ToArray();
            data[4] = bug;
            data[5] = rev;
            // The build is stored little-endian: 515 is 0x0203, so byte 0xA gets 0x03 and byte 0xB
            // gets 0x02.
            data[0xA] = (byte)build;
            data[0xB] = (byte)(build >> 8);
            return data;
        }

        /// <summary>
        /// Runs the update and answers its Yes/No dialog as a user would.
        /// </summary>
        static string Update(I2CRegisterModel model, DialogResult answer)
        {
            // Upload runs on the thread pool, which leaves this thread free to find and answer the
            // dialog.
            Task<string> upload = Task.Run(() => model.Upload());
            while (!upload.Wait(50))
            {
                // ToArray copies the open forms first, because closing one changes
                // Application.OpenForms; Invoke sets DialogResult on the form's own thread, and
                // setting it closes a dialog shown modally.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().ToArray())
                    dialog.Invoke((Action)(() => dialog.DialogResult = answer));
            }
            // Result rethrows any exception from Upload wrapped in an AggregateException.
            return upload.Result;
        }

        static string Results()
        {
            // Throws FileNotFoundException when the update wrote no log.
            return File.ReadAllText(Path.Combine(AppData, "Results.txt"));
        }

        [Fact]
        public void UploadWritesTheImageIntoTheBoard()
        {
            // The board runs 1.1.1 and the image, whose file name carries 1.2, holds 1.2.515, so
            // this update is expected to go ahead.
            string board = Plug("0495-3000", Firmware(16, 1, 1, 1));
            byte[] image = Firmware(300, 1, 2, 515);
            File.WriteAllBytes(Path.Combine(AppData, "ES9260_1.2.rom"), image);

            string message = Update(new I2CRegisterModel(), DialogResult.Yes);

            Assert.Equal("ESS081: Updated firmware V 1.2.515 successfully.", message);
            byte[] memory = File.ReadAllBytes(board);
            Assert.Equal(image, memory.Take(image.Length));
            Assert.Equal(0xFF, memory[0x7FF8]);
            Assert.Contains("Previous Version: v1.1.1", Results());
            Assert.Contains("Current Version: v1.2.515", Results());
        }

        [Fact]
        public void UploadLeavesTheRunningVersionAlone()
        {
            byte[] running = Firmware(300, 1, 2, 515);
            string board = Plug("0495-3000", running);
            File.WriteAllBytes(Path.Combine(AppData, "ES9260_1.2.rom"), Firmware(300, 1, 2, 515));

            // A dialog opened here would be answered No, and the update would say "Exit".
            Assert.Equal("ESS081: The firmware is updated, V 1.2.515", Update(new I2CRegisterModel(), DialogResult.No));
            // Compared byte for byte: the file neither grew nor changed, so the update wrote and
            // erased nothing.
            Assert.Equal(running, File.ReadAllBytes(board));
        }

        [Fact]
        public void UploadStopsOnABlankBoardWhenNoOfferedImageIsChosen()
        {
            string board = Plug("0495-3000", new byte[0]);
            File.WriteAllBytes(Path.Combine(AppData, "ES9260_1.2.rom"), Firmware(300, 1, 2, 515));
            // An empty line answers any console prompt, so the update cannot block waiting on
            // stdin.
            Console.SetIn(new StringReader("\n"));

            Assert.Equal("Error", Update(new I2CRegisterModel(), DialogResult.Yes));
            // An empty file shows that no program write reached the board; the stub's erase alone
            // would also leave it empty, since it stores max(0, 0) = 0 bytes.
            Assert.Empty(File.ReadAllBytes(board));
        }

        [Fact]
        public void UploadWithoutABoardFailsAndSaysSo()
        {
            // Dispose left the bus empty, so no board answers.
            Assert.Equal("ESS081: Update firmware failed. No device connected. \n Please connect device and re-try.", Update(new I2CRegisterModel(), DialogResult.Yes));
            Assert.Contains("Device not detected", Results());
            Assert.Contains("Error message: Failed to connect", Results());
        }

        [Fact]
        public void UploadErasesAnSpiBoardAndKeepsTheSavedRevision()
        {
            byte[] running = Firmware(0x1001, 2, 0, 5);
            string board = Plug("0495-3000.spi", running);
            // 509 bytes end within the 4-byte header of a page's end.
            byte[] image = Firmware(509, 2, 1, 7);
            File.WriteAllBytes(Path.Combine(AppData, "ES9260_2.1.rom"), image);

            Assert.Equal("ESS081: Updated firmware V 2.1.7 successfully.", Update(new I2CRegisterModel(), DialogResult.Yes));
            byte[] memory = File.ReadAllBytes(board);
            Assert.Equal(image, memory.Take(image.Length));
            // This last byte of the 0x1001-byte running firmware held (0x1000 * 7 + 3) mod 256 =
            // 3, so 0xFF here shows that the erase reached past the image's end.
            Assert.Equal(0xFF, memory[0x1000]);
            // The plugged file ended at 0x1000, so the update must have written the 2 found at
            // 0x8000, and the stub's erase leaves that byte alone.
            Assert.Equal(2, memory[0x8000]);
        }

        [Fact]
        public async Task CommandsWriteAndReadBridgeAndBusRegisters()
        {
            Plug("0495-3000", new byte[0]);
            I2CRegisterModel model = new I2CRegisterModel();
            Assert.Equal("Connected", await model.Connect());

            // The test expects two operands to set bridge register 0x10 and three to set register
            // 0x10 of device 0x20, as the reads below check.
            Assert.True(model.CustomI2CCommad("w 0x10 0x5A"));
            Assert.True(model.CustomI2CCommad("w 0x20 0x10 0xA5"));
            // 0xZZ is not hex, so the line is refused.
            Assert.False(model.CustomI2CCommad("w 0x20 0x10 0xZZ"));
            byte bridge = 0, device = 0;
            Assert.True(model.ReadRegister(0x10, ref bridge));
            Assert.Equal(0x5A, bridge);
            // After Connect the model holds 0xFF as its device address, and with that address
            // ReadRegister reads the bridge.
            Assert.Equal(0xFF, model.DeviceAddress);
            model.DeviceAddress = 0x20;
            // The stub files a bus read under the address with bit 0 cleared, so a read flagged at
            // 0x21 and the write at 0x20 share one bank.
            Assert.True(model.ReadRegister(0x10, ref device));
            Assert.Equal(0xA5, device);
        }

        [Fact]
        public async Task CommandLinesSkipCommentsAndRefuseUnknownCommands()
        {
            Plug("0495-3000", new byte[0]);
            I2CRegisterModel model = new I2CRegisterModel();
            await model.Connect();

            // Text after ; or // is ignored and a blank line counts as success; a delay needs its
            // ms unit, and unknown commands and a write with four operands are refused.
            Assert.True(model.CustomI2CCommad("w 0x11 0x22 ; set gain"));
            Assert.True(model.CustomI2CCommad("w 0x11 // read it back"));
            Assert.True(model.CustomI2CCommad(""));
            Assert.True(model.CustomI2CCommad("delay 1ms"));
            Assert.False(model.CustomI2CCommad("delay 1"));
            Assert.False(model.CustomI2CCommad("r 0x11"));
            Assert.False(model.CustomI2CCommad("w 0x11 0x22 0x33 0x44"));
            byte data = 0;
            // 0x11 still holds 0x22 from the first line, so no later line, refused ones included,
            // wrote it.
            model.ReadRegister(0x11, ref data);
            Assert.Equal(0x22, data);
        }

        [Fact]
        public async Task ConnectIdentifiesTheBoardOrSaysNoneAnswers()
        {
            string board = Plug("0495-3005", new byte[0]);
            I2CRegisterModel model = new I2CRegisterModel();
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.Equal("Connected", await model.Connect());
                // Setting bridge register 221 to 0x04 is expected to make USBMode report SYNC,
                // where the line printed at connect said ASYNC.
                model.WriteRegister(221, 0x04);
                Assert.Equal("SYNC", model.USBMode);
                // With the file gone, the stub opens no device and every transfer fails, so a
                // fresh model finds none.
                File.Delete(board);
                Assert.Equal("Not connected", await new I2CRegisterModel().Connect());
            }
            finally
            {
                // Restored in finally so that a failed assert does not leave later tests writing
                // into this StringWriter.
                Console.SetOut(console);
            }
            Assert.Contains("Device: VID (0x0495) PID (0x3005) | MODE: ASYNC", output.ToString());
            Assert.Contains("Chip Version: Production Chip", output.ToString());
        }

        [Fact]
        public void HotPlugConnectsTheBoardAndUnplugClosesIt()
        {
            // The model exists before the board is plugged, so only its hot-plug handling can
            // connect it.
            I2CRegisterModel model = new I2CRegisterModel();
            string board = Plug("0495-1005", new byte[0]);
            // The stub notifier polls every 200 ms, so 10 s leaves ample room.
            Assert.True(SpinWait.SpinUntil(() => model.UsbDevice != null && model.UsbDevice.Connected, 10000));

            File.Delete(board);
            // For a DigitalUsbModel, Connected only checks its handle, which CloseDevice clears;
            // deleting the file alone leaves the handle set.
            Assert.True(SpinWait.SpinUntil(() => !model.UsbDevice.Connected, 10000));
        }

        [Fact]
        public async Task ConfigValuesAreLittleEndianAndSigned()
        {
            string board = Plug("0495-3000", new byte[0]);
            I2CRegisterModel model = new I2CRegisterModel();
            await model.Connect();

            // Offset 2 is expected at 0x7FA2, stored low byte first.
            model.SetEEPROMConfigValues(2, 2, 0x1234);
            Assert.Equal(0x1234, model.GetEEPROMConfigValues(2, 2));
            Assert.Equal(new byte[] { 0x34, 0x12 }, File.ReadAllBytes(board).Skip(0x7FA2).Take(2));
            model.SetEEPROMConfigValues(4, 2, 0xFFFF);
            // The two bytes 0xFFFF read back sign-extended as -1.
            Assert.Equal(-1, model.GetEEPROMConfigValues(4, 2));
        }

        [Fact]
        public async Task SpiWritesNeverCrossAPage()
        {
            Plug("0495-3000.spi", new byte[0]);
            I2CRegisterModel model = new I2CRegisterModel();
            await model.Connect();
            byte[] data = Firmware(200, 0, 0, 0);

            // The 200 bytes run from 0x1F0 to 0x2B7, across the page end at 0x200. The stub wraps
            // any single write that crosses a page end back to the page's start, so the read-back
            // matches only if the model splits the write at 0x200.
            Assert.True(model.WriteRegisterEEPROM(0x1F0, data.Length, data, SPI: true));
            byte[] readBack = new byte[data.Length];
            Assert.True(model.ReadRegisterEEPROM(0x1F0, data.Length, ref readBack));
            Assert.Equal(data, readBack);
        }
    }
}

using DorsaTo.Model;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorsaTo
{
    /// <summary>
    /// No argument updates the board's firmware; one argument runs each line of that command file.
    /// </summary>
    public class Program
    {
        public static async Task Main(string[] args)
        {
            I2CRegisterModel model = new I2CRegisterModel();
            if (args.Length == 0)
            {
                // Under Mono the Yes/No dialog is a Form, which would tie the update's later awaits
                // to its closed message loop.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                Console.WriteLine(await model.Upload());
                return;
            }
            await model.Connect();
            foreach (string line in File.ReadAllLines(args[0]))
            {
                model.CustomI2CCommad(line);
            }
        }
    }
}

using System;
using System.Windows.Forms;

namespace DorneRia
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Runs the updater form; all update work happens in its Load handler.
            Application.Run(new BELRITOUpdate());
        }
    }
}

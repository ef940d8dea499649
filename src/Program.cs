using System.Windows.Forms;
using System;

namespace OpaqueTaskbar
{
    static class Program
    {
        /// <summary>
        /// Starts the program; /notray runs it without the tray icon
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool notray = Array.Exists(args, arg => arg.Equals("/notray", StringComparison.OrdinalIgnoreCase));
            InvisibleForm form = new InvisibleForm(notray);

            //Make the Taskbars found by the form opaque once at start
            API.DisableTaskbarTransparency();

            // Show() keeps the form hidden (SetVisibleCore) but lets its Timer tick under Mono
            form.Show();
            Application.Run();
        }
    }
}

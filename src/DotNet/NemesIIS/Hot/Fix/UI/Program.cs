/*
 * Starts the Windows Forms interface: sets the interface language from the first command-line
 * argument, otherwise calls L.InitializeFromSystem, then runs MainForm until it closes.
 */
using System;
using System.Windows.Forms;
using DotNet.NemesIIS.Hot.Fix.Core;

namespace DotNet.NemesIIS.Hot.Fix.UI
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Both rendering settings must be applied before any form is created, so they come
            // ahead of MainForm.
            Application.SetCompatibleTextRenderingDefault(false);

            var args = Environment.GetCommandLineArgs();
            // GetCommandLineArgs puts the executable path at index 0, so only the first real
            // argument is matched, exactly and case-sensitively.
            if (args.Length > 1 && args[1] == "--lang=en")
                L.Language = AppLanguage.English;
            else if (args.Length > 1 && args[1] == "--lang=zh")
                L.Language = AppLanguage.Chinese;
            else
                L.InitializeFromSystem();

            Application.Run(new MainForm());
        }
    }
}

/*
 * Program entry point. It parses the arguments and either sorts a folder without any window or
 * opens the sorting window. With /auto it returns the exit code from Roztrid.SpustBezOkna.
 * Otherwise it makes the process DPI-aware, opens OknoRoztrid with the optional folder and returns
 * 0 once the window closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PohodaZaloha
{
    /// <summary>
    /// POHODA/PAMICA - Roztřídit zálohy.
    ///
    /// Program přesune soubory záloh do složek ROK a MĚSÍC podle data zapsaného na začátku názvu.
    /// </summary>
    public static class Program
    {
        public const string Verze = "0.3.5";
        public const string Nazev = "POHODA/PAMICA - Roztřídit zálohy";

        /// <summary>
        /// Win32 call that makes the process DPI-aware, so Windows does not bitmap-scale the
        /// window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static int Main(string[] args)
        {
            bool auto = false;
            bool zkouska = false;
            string ini = null;
            string slozka = null;
            foreach (string arg in args)
            {
                // Switches are matched case-insensitively and unknown ones are ignored. A
                // non-switch argument is the folder, with quotes trimmed; if several are given,
                // the last one wins.
                string a = arg.Trim();
                if (a.Equals("/auto", StringComparison.OrdinalIgnoreCase))
                {
                    auto = true;
                }
                else if (a.Equals("/zkouska", StringComparison.OrdinalIgnoreCase))
                {
                    zkouska = true;
                }
                else if (a.StartsWith("/ini:", StringComparison.OrdinalIgnoreCase))
                {
                    // ini is read but not used.
                    ini = a.Substring(5).Trim('"');
                }
                else if (!a.StartsWith("/"))
                {
                    slozka = a.Trim('"');
                }
            }

            if (auto)
            {
                // Exit code 2 means no folder, the same code SpustBezOkna returns for a missing
                // folder. /zkouska has an effect only together with /auto.
                if (string.IsNullOrEmpty(slozka))
                {
                    return 2;
                }
                return Roztrid.SpustBezOkna(slozka, zkouska);
            }

            try
            {
                // Called only on major version 6 or later, before any window exists; any failure
                // is ignored.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    SetProcessDPIAware();
                }
            }
            catch
            {
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the window closes; the window mode always exits with 0.
            Application.Run(new OknoRoztrid(slozka));
            return 0;
        }
    }
}

/*
 * Parses the command line, then either runs the backup once without a window and returns its exit
 * code, or opens the settings window and returns 0. /zkouska only reaches the windowless run; the
 * window receives just the /ini path, which may be null. Switches that match none of the three are
 * ignored.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PohodaZaloha
{
    /// <summary>
    /// POHODA/PAMICA - Záloha MDB.
    ///
    /// Okno s nastavením zálohy, nebo s /auto záloha bez okna (tak ji spouští úloha v Plánovači).
    /// </summary>
    public static class Program
    {
        public const string Verze = "0.3.5";
        public const string Nazev = "POHODA/PAMICA - Záloha MDB";

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static int Main(string[] args)
        {
            // Switches can come in any order: /auto, /zkouska and /ini:"…".
            bool auto = false;
            bool zkouska = false;
            string ini = null;
            foreach (string arg in args)
            {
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
                    // Substring(5) drops the five-character "/ini:" prefix and the quotes are
                    // trimmed, so /ini:"z.ini" gives z.ini; a later /ini switch overwrites an
                    // earlier one.
                    ini = a.Substring(5).Trim('"');
                }
            }

            if (auto)
            {
                // An empty or missing /ini falls back to Nastaveni.VychoziIni.
                return ZalohaMdb.SpustBezOkna(string.IsNullOrEmpty(ini) ? Nastaveni.VychoziIni : ini, zkouska);
            }

            try
            {
                // SetProcessDPIAware is only called on Windows major version 6 or later, and any
                // failure is swallowed so the window still opens.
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
            Application.Run(new OknoZaloha(ini));
            return 0;
        }
    }
}

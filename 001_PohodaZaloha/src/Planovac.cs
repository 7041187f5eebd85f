/*
 * Creates, inspects, runs and deletes a Windows Task Scheduler task. Xml builds the task
 * definition, with a daily or weekly trigger and a principal whose logon type depends on whether a
 * password is supplied. Registruj registers that XML: through the COM Schedule.Service root folder
 * when a password is given, otherwise through schtasks.exe using a temporary XML file. Stav,
 * SpustHned and Smaz find the task by name in the root folder over COM. All COM access is
 * late-bound by reflection in Volej and Vlastnost, which unwrap the invocation wrapper so Hresult
 * can map the real exception to an HRESULT. Public operations report failure as a message string
 * and success as null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace PohodaZaloha
{
    /// <summary>
    /// Naplánuje roztřídění do Plánovače úloh Windows: denně nebo ve vybrané dny týdne ve zvolený čas.
    /// Bez hesla se úloha zakládá přes schtasks.exe (InteractiveToken, běží jen u přihlášeného účtu),
    /// s heslem přes COM rozhraní Schedule.Service (Password, s nejvyššími dostupnými právy).
    /// </summary>
    public static class Planovac
    {
        /// <summary>
        /// Task Scheduler API values passed to RegisterTask: the create-or-update flag and the
        /// password and interactive-token logon types.
        /// </summary>
        private const int TASK_CREATE_OR_UPDATE = 6;
        private const int TASK_LOGON_PASSWORD = 1;
        private const int TASK_LOGON_INTERACTIVE_TOKEN = 3;

        /// <summary>
        /// HRESULTs compared with Hresult(e): access denied, logon failure, account name not
        /// mapped, and file or path not found (meaning the task does not exist).
        /// </summary>
        private const int E_ACCESSDENIED = -2147024891;
        private const int E_LOGON_FAILURE = -2147023570;
        private const int E_NONE_MAPPED = -2147023564;
        private const int E_FILE_NOT_FOUND = -2147024894;
        private const int E_PATH_NOT_FOUND = -2147024893;

        /// <summary>
        /// Tyden sets the Monday-first output order. Zkratky is indexed by (int)DayOfWeek, which
        /// counts from Sunday = 0, which is why Ne comes first.
        /// </summary>
        private static readonly DayOfWeek[] Tyden = { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };
        private static readonly string[] Zkratky = { "Ne", "Po", "Út", "St", "Čt", "Pá", "So" };

        /// <summary>
        /// Null, empty or all seven days mean daily. Day names follow Tyden order whatever the
        /// order of dny, and duplicates appear only once. Example: Friday and Tuesday at 6:30 give
        /// "Út, Pá 06:30".
        /// </summary>
        public static string PopisPlanu(TimeSpan cas, List<DayOfWeek> dny)
        {
            // The colon is escaped as the TimeSpan custom format requires; hh shows only the hours
            // part, 0 to 23.
            string hm = cas.ToString("hh\\:mm");
            if (dny == null || dny.Count == 0 || dny.Count == 7)
            {
                return "denně " + hm;
            }
            List<string> nazvy = new List<string>();
            foreach (DayOfWeek d in Tyden)
            {
                if (dny.Contains(d))
                {
                    nazvy.Add(Zkratky[(int)d]);
                }
            }
            return string.Join(", ", nazvy.ToArray()) + " " + hm;
        }

        public static string Xml(string exe, string argumenty, TimeSpan cas, List<DayOfWeek> dny, string ucet, bool sHeslem, string popis)
        {
            // The trigger starts today at the chosen time, in local time with no offset. Example:
            // cas 18:00 gives today's date with T18:00:00.
            DateTime start = DateTime.Today + cas;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-16\"?>");
            sb.AppendLine("<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">");
            sb.AppendLine("  <RegistrationInfo><Author>" + Esc("PRIROTO s.r.o.") + "</Author><Description>" + Esc(popis) + "</Description></RegistrationInfo>");
            sb.AppendLine("  <Triggers>");
            sb.Append("    <CalendarTrigger><StartBoundary>" + start.ToString("yyyy-MM-dd'T'HH:mm:ss") + "</StartBoundary><Enabled>true</Enabled>");
            // Same daily-versus-weekly rule as PopisPlanu, so the description and the trigger
            // agree.
            if (dny == null || dny.Count == 0 || dny.Count == 7)
            {
                sb.Append("<ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay>");
            }
            else
            {
                sb.Append("<ScheduleByWeek><DaysOfWeek>");
                foreach (DayOfWeek d in Tyden)
                {
                    if (dny.Contains(d))
                    {
                        // The enum name (Monday, Tuesday, ...) is exactly the element name the
                        // task schema expects inside DaysOfWeek.
                        sb.Append("<" + d + " />");
                    }
                }
                sb.Append("</DaysOfWeek><WeeksInterval>1</WeeksInterval></ScheduleByWeek>");
            }
            sb.AppendLine("</CalendarTrigger>");
            sb.AppendLine("  </Triggers>");
            // With a password the task uses Password logon and HighestAvailable run level; without
            // one it uses InteractiveToken and LeastPrivilege.
            sb.AppendLine("  <Principals><Principal id=\"Author\"><UserId>" + Esc(ucet) + "</UserId><LogonType>" + (sHeslem ? "Password" : "InteractiveToken") + "</LogonType><RunLevel>" + (sHeslem ? "HighestAvailable" : "LeastPrivilege") + "</RunLevel></Principal></Principals>");
            sb.AppendLine("  <Settings>");
            // IgnoreNew skips a start while a previous run is still going. StartWhenAvailable runs
            // a missed start later, battery rules never block or stop the run, and
            // ExecutionTimeLimit caps a run at six hours.
            sb.AppendLine("    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>");
            sb.AppendLine("    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>");
            sb.AppendLine("    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>");
            sb.AppendLine("    <StartWhenAvailable>true</StartWhenAvailable>");
            sb.AppendLine("    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>");
            sb.AppendLine("    <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>");
            sb.AppendLine("    <AllowStartOnDemand>true</AllowStartOnDemand>");
            sb.AppendLine("    <Enabled>true</Enabled>");
            sb.AppendLine("    <Hidden>false</Hidden>");
            sb.AppendLine("    <ExecutionTimeLimit>PT6H</ExecutionTimeLimit>");
            sb.AppendLine("    <Priority>7</Priority>");
            sb.AppendLine("  </Settings>");
            // Every inserted value goes through Esc. The working directory is the folder that
            // holds exe.
            sb.AppendLine("  <Actions Context=\"Author\"><Exec><Command>" + Esc(exe) + "</Command><Arguments>" + Esc(argumenty) + "</Arguments><WorkingDirectory>" + Esc(Path.GetDirectoryName(exe)) + "</WorkingDirectory></Exec></Actions>");
            sb.AppendLine("</Task>");
            return sb.ToString();
        }

        private static string Esc(string t)
        {
            // Null becomes an empty string; XML special characters such as & and < are replaced by
            // entities.
            return System.Security.SecurityElement.Escape(t ?? string.Empty);
        }

        /// <summary>
        /// Zaregistruje úlohu; bez hesla přes schtasks.exe (InteractiveToken, úloha běží, je-li účet přihlášen),
        /// s heslem (Password, běh i bez přihlášení, potřebuje práva správce) přes COM.
        /// </summary>
        public static string Registruj(string nazev, string xml, string ucet, string heslo, out bool pristupOdepren)
        {
            // Returns null on success, otherwise a message. pristupOdepren becomes true only when
            // access denied is detected, on either path.
            pristupOdepren = false;
            if (!string.IsNullOrEmpty(heslo))
            {
                try
                {
                    object root = Koren();
                    // The task lives in the root folder as \nazev. The final null is the optional
                    // security descriptor argument.
                    Volej(root, "RegisterTask", "\\" + nazev, xml, TASK_CREATE_OR_UPDATE, ucet, heslo, TASK_LOGON_PASSWORD, null);
                    return null;
                }
                catch (Exception e)
                {
                    int hr = Hresult(e);
                    if (hr == E_ACCESSDENIED)
                    {
                        pristupOdepren = true;
                        return "Přístup odepřen – registrace úlohy s heslem potřebuje práva správce.";
                    }
                    if (hr == E_LOGON_FAILURE)
                    {
                        return "Neznámý účet nebo chybné heslo (" + ucet + ").";
                    }
                    if (hr == E_NONE_MAPPED)
                    {
                        return "Účet " + ucet + " neexistuje.";
                    }
                    return "Plánovač úloh odmítl úlohu: " + Zprava(e);
                }
            }
            // Fixed temp name. It is written as UTF-16 to match the encoding declared in the XML
            // header, and deleted in finally whether schtasks succeeds or not.
            string tmp = Path.Combine(Path.GetTempPath(), "pohoda-zaloha-uloha.xml");
            File.WriteAllText(tmp, xml, Encoding.Unicode);
            try
            {
                string vystup;
                // Double quotes are removed because the name is placed inside quotes on the
                // command line; /F replaces an existing task of the same name.
                string bezpecnyNazev = (nazev ?? string.Empty).Replace("\"", string.Empty);
                int kod = Schtasks("/Create /F /TN \"" + bezpecnyNazev + "\" /XML \"" + tmp + "\"", out vystup);
                if (kod != 0)
                {
                    // schtasks prints access denied as the hex HRESULT 0x80070005, the same value
                    // as E_ACCESSDENIED.
                    if (vystup.IndexOf("0x80070005", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        pristupOdepren = true;
                    }
                    return "Plánovač úloh odmítl úlohu (" + kod + "): " + vystup.Trim();
                }
                return null;
            }
            finally
            {
                try { File.Delete(tmp); } catch { }
            }
        }

        public static StavUlohy Stav(string nazev)
        {
            // Returned as it is when the task does not exist, without Existuje being set and
            // without Chyba. Any other failure puts its message into Chyba.
            StavUlohy s = new StavUlohy();
            try
            {
                object root = Koren();
                object task;
                try
                {
                    task = Volej(root, "GetTask", "\\" + nazev);
                }
                catch (Exception e)
                {
                    int hr = Hresult(e);
                    if (hr == E_FILE_NOT_FOUND || hr == E_PATH_NOT_FOUND)
                    {
                        return s;
                    }
                    // Rethrows to the outer catch, which records the message in Chyba.
                    throw;
                }
                s.Existuje = true;
                s.Povolena = Convert.ToBoolean(Vlastnost(task, "Enabled"));
                s.Stav = Convert.ToInt32(Vlastnost(task, "State"));
                s.PosledniVysledek = Convert.ToInt32(Vlastnost(task, "LastTaskResult"));
                DateTime dt = Convert.ToDateTime(Vlastnost(task, "LastRunTime"));
                // The COM DATE zero value (1899-12-30) means never run or not scheduled, so such
                // dates are left unset.
                if (dt.Year > 1900) s.PosledniBeh = dt;
                DateTime dn = Convert.ToDateTime(Vlastnost(task, "NextRunTime"));
                if (dn.Year > 1900) s.PristiBeh = dn;
                // Account and command details are extra; if reading them fails, Ucet and Prikaz
                // stay unset and no error is recorded.
                try
                {
                    object def = Vlastnost(task, "Definition");
                    object princ = Vlastnost(def, "Principal");
                    s.Ucet = Convert.ToString(Vlastnost(princ, "UserId"));
                    object acts = Vlastnost(def, "Actions");
                    if (Convert.ToInt32(Vlastnost(acts, "Count")) > 0)
                    {
                        // COM collections are 1-based, so item 1 is the first action. Prikaz is
                        // its path and arguments joined by a space.
                        object prvniAkce = acts.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, acts, new object[] { 1 });
                        s.Prikaz = Convert.ToString(Vlastnost(prvniAkce, "Path")) + " " + Convert.ToString(Vlastnost(prvniAkce, "Arguments"));
                    }
                }
                catch
                {
                }
            }
            catch (Exception e)
            {
                s.Chyba = Zprava(e);
            }
            return s;
        }

        public static string SpustHned(string nazev)
        {
            try
            {
                object task = Volej(Koren(), "GetTask", "\\" + nazev);
                // new object[1] is passed as the whole params array, so Run receives a single null
                // argument.
                Volej(task, "Run", new object[1]);
                return null;
            }
            catch (Exception e)
            {
                return "Úlohu se nepodařilo spustit: " + Zprava(e);
            }
        }

        public static string Smaz(string nazev)
        {
            try
            {
                // The 0 is the required, unused flags argument of DeleteTask.
                Volej(Koren(), "DeleteTask", "\\" + nazev, 0);
                return null;
            }
            catch (Exception e)
            {
                return "Úlohu " + nazev + " se nepodařilo smazat: " + Zprava(e);
            }
        }

        private static object Koren()
        {
            // Each call creates a new service object, connects it to the local machine as the
            // current user and returns the root folder. It throws when the ProgID is not
            // registered.
            Type typ = Type.GetTypeFromProgID("Schedule.Service");
            if (typ == null)
            {
                throw new InvalidOperationException("Plánovač úloh (Schedule.Service) není dostupný.");
            }
            object svc = Activator.CreateInstance(typ);
            Volej(svc, "Connect");
            return Volej(svc, "GetFolder", "\\");
        }

        private static object Volej(object o, string metoda, params object[] a)
        {
            try
            {
                // Late-bound call. The TargetInvocationException wrapper is removed so callers and
                // Hresult see the COMException itself.
                return o.GetType().InvokeMember(metoda, BindingFlags.InvokeMethod, null, o, a);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
        }

        private static object Vlastnost(object o, string jmeno)
        {
            try
            {
                return o.GetType().InvokeMember(jmeno, BindingFlags.GetProperty, null, o, null);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
        }

        private static int Hresult(Exception ex)
        {
            // A COMException gives its HRESULT directly. Interop may raise access-denied and
            // not-found as managed exceptions instead, so those are mapped back to the constants
            // above; anything else goes through Marshal.
            COMException com = ex as COMException;
            if (com != null)
            {
                return com.ErrorCode;
            }
            if (ex is UnauthorizedAccessException)
            {
                return E_ACCESSDENIED;
            }
            if (ex is FileNotFoundException)
            {
                return E_FILE_NOT_FOUND;
            }
            return Marshal.GetHRForException(ex);
        }

        private static string Zprava(Exception ex)
        {
            // Appends the HRESULT as eight hex digits. A negative int prints in two's complement,
            // for example (0x80070005) for access denied.
            return ex.Message.Trim() + " (0x" + Hresult(ex).ToString("X8") + ")";
        }

        private static int Schtasks(string argumenty, out string vystup)
        {
            // Started by full path from the system directory, without a shell or window, with both
            // output streams captured.
            ProcessStartInfo si = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), argumenty);
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            si.RedirectStandardOutput = true;
            si.RedirectStandardError = true;
            Encoding enc;
            try
            {
                // Console tools write in the OEM code page, so output is decoded with it; if that
                // code page is unavailable, the default ANSI encoding is used.
                enc = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            }
            catch
            {
                enc = Encoding.Default;
            }
            si.StandardOutputEncoding = enc;
            si.StandardErrorEncoding = enc;
            using (Process p = Process.Start(si))
            {
                string vystupStd = p.StandardOutput.ReadToEnd();
                string vystupChyb = p.StandardError.ReadToEnd();
                p.WaitForExit(30000);
                // The error text comes first, so the cause leads the message that Registruj shows.
                vystup = (vystupChyb + " " + vystupStd).Trim();
                return p.ExitCode;
            }
        }

        public static bool JeSpravce()
        {
            try
            {
                // True only when the current token is in the Administrators role; under UAC a
                // non-elevated token reports false. Any failure also gives false.
                WindowsPrincipal p = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Spustí tentýž program znovu s právy správce (nabídne UAC). True = nová instance byla spuštěna.</summary>
        public static bool RestartJakoSpravce(string argumenty)
        {
            try
            {
                // The runas verb needs shell execute and brings up the UAC prompt. If the user
                // declines, Process.Start throws and the result is false; true only means the new
                // process was started.
                ProcessStartInfo si = new ProcessStartInfo(Application.ExecutablePath, argumenty);
                si.UseShellExecute = true;
                si.Verb = "runas";
                Process.Start(si);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}

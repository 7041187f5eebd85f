/*
 * Moves backup files into ROK\MĚSÍC subfolders under a chosen root folder, using the date at the
 * start of each file name. The work has two stages. Naplanuj only reads the folders and builds a
 * PlanTrideni of moves, undated files, other subfolders and files already in place. Proved then
 * carries out the moves and writes a tab-separated log into the root. SpustBezOkna chains both
 * stages for the windowless run and turns the outcome into an exit code. The application's own log
 * files are never moved or listed as undated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PohodaZaloha
{
    /// <summary>
    /// One planned move: source file, target folder, full target path, and the yyyy\MM key used for
    /// counting per month.
    /// </summary>
    public class PresunSouboru
    {
        public string Zdroj;
        public string CilSlozka;
        public string Cil;
        public string RokMesic;
    }

    public class PlanTrideni
    {
        public string Koren;
        public List<PresunSouboru> Presuny = new List<PresunSouboru>();
        public List<string> BezData = new List<string>();
        public List<string> JineSlozky = new List<string>();
        /// <summary>
        /// Number of dated files that already sit in their correct month folder.
        /// </summary>
        public int NaMiste;

        public SortedDictionary<string, int> PodleMesicu()
        {
            // Keys are zero-padded yyyy\MM, so ordinal order is also chronological; for example
            // 2023\11 comes before 2024\02. TryGetValue leaves v at 0 for a new key.
            SortedDictionary<string, int> m = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (PresunSouboru p in Presuny)
            {
                int v;
                m.TryGetValue(p.RokMesic, out v);
                m[p.RokMesic] = v + 1;
            }
            return m;
        }
    }

    public class VysledekTrideni
    {
        public int Presunuto;
        /// <summary>
        /// Konflikty counts files left in place because the target already existed; Chyby counts
        /// moves that threw.
        /// </summary>
        public int Konflikty;
        public int Chyby;
        public string Protokol;
        public TimeSpan Trvani;
    }

    /// <summary>
    /// Samotné třídění, bez okna.
    /// </summary>
    public static class Roztrid
    {
        /// <summary>Soubory vlastní aplikace se nikdy nepřesouvají, ani kdyby jejich název začínal datem.</summary>
        public const string Aplikace = "roztrid-zalohy";

        /// <summary>Datum na začátku názvu: RRRRMMDD nebo RRMMDD, za ním nesmí následovat další číslice.</summary>
        private static readonly Regex ReDlouhe = new Regex(@"^(20\d{2})(\d{2})(\d{2})(?!\d)");
        /// <summary>
        /// ReKratke reads any six leading digits as RRMMDD in the 2000s. ReRok accepts only folder
        /// names 2000 to 2099, and ReMesic accepts any two digits.
        /// </summary>
        private static readonly Regex ReKratke = new Regex(@"^(\d{2})(\d{2})(\d{2})(?!\d)");
        private static readonly Regex ReRok = new Regex(@"^20\d{2}$");
        private static readonly Regex ReMesic = new Regex(@"^\d{2}$");

        public static DateTime? DatumZNazvu(string nazev)
        {
            // The long form is tried first. The (?!\d) lookahead stops the short form from
            // matching the start of an eight-digit date. Examples: 20240315.zip and 240315.zip
            // both give 2024-03-15; 20241399.zip gives null, because month 13 fails and the short
            // form is blocked by the next digit.
            Regex[] rady = new Regex[] { ReDlouhe, ReKratke };
            foreach (Regex re in rady)
            {
                Match m = re.Match(nazev);
                if (!m.Success)
                {
                    continue;
                }
                string rok = m.Groups[1].Value;
                if (rok.Length == 2)
                {
                    rok = "20" + rok;
                }
                DateTime dt;
                // TryParseExact rejects impossible dates such as 20230230, so those fall through
                // to the next pattern or to null.
                if (DateTime.TryParseExact(rok + m.Groups[2].Value + m.Groups[3].Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                {
                    return dt;
                }
            }
            return null;
        }

        private static bool JeNaseJmeno(string nazev)
        {
            // Prefix match ignoring case, with or without a leading underscore; this also covers
            // the log files that Proved writes.
            return nazev.StartsWith(Aplikace, StringComparison.OrdinalIgnoreCase)
                || nazev.StartsWith("_" + Aplikace, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Projde složku a napočítá, co by se mělo přesunout, nic nepřesouvá.
        /// Prochází se kořen, složky RRRR a v nich složky MM; jiné podsložky ve složkách RRRR se jen zaznamenají.
        /// Soubory bez data v názvu zůstávají na místě.
        /// </summary>
        public static PlanTrideni Naplanuj(string cesta)
        {
            PlanTrideni plan = new PlanTrideni();
            // Full path with trailing separators removed, so folder comparisons line up. A bare
            // drive such as D: gets its backslash back, because D: alone means the current
            // directory on that drive.
            plan.Koren = Path.GetFullPath(cesta).TrimEnd('\\', '/');
            if (plan.Koren.EndsWith(":"))
            {
                plan.Koren += "\\";
            }

            // Sources to scan: the root, each year folder (20xx) and each two-digit folder inside
            // one. Other subfolders of the root are skipped without any record; other subfolders
            // of year folders are listed in JineSlozky.
            List<string> odkud = new List<string>();
            odkud.Add(plan.Koren);
            foreach (string slozka in Directory.GetDirectories(plan.Koren))
            {
                if (!ReRok.IsMatch(Path.GetFileName(slozka)))
                {
                    continue;
                }
                odkud.Add(slozka);
                foreach (string pod in Directory.GetDirectories(slozka))
                {
                    if (ReMesic.IsMatch(Path.GetFileName(pod)))
                    {
                        odkud.Add(pod);
                    }
                    else
                    {
                        plan.JineSlozky.Add(pod);
                    }
                }
            }

            foreach (string slozka in odkud)
            {
                string[] soubory = Directory.GetFiles(slozka);
                // Sorting makes the order of moves and log lines repeatable from run to run.
                Array.Sort(soubory, StringComparer.OrdinalIgnoreCase);
                foreach (string soubor in soubory)
                {
                    string nazev = Path.GetFileName(soubor);
                    DateTime? datum = DatumZNazvu(nazev);
                    if (datum == null)
                    {
                        if (!JeNaseJmeno(nazev))
                        {
                            plan.BezData.Add(soubor);
                        }
                        continue;
                    }
                    // Example: 20240315.zip in the root targets root\2024\03. A file in
                    // root\2024\05 is moved there too, because its folder differs.
                    string cilovaSlozka = Path.Combine(Path.Combine(plan.Koren, datum.Value.ToString("yyyy")), datum.Value.ToString("MM"));
                    // Case-insensitive comparison with trailing backslashes ignored; a match only
                    // counts toward NaMiste.
                    if (string.Equals(slozka.TrimEnd('\\'), cilovaSlozka.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    {
                        plan.NaMiste++;
                        continue;
                    }
                    PresunSouboru p = new PresunSouboru();
                    p.Zdroj = soubor;
                    p.CilSlozka = cilovaSlozka;
                    p.Cil = Path.Combine(cilovaSlozka, nazev);
                    p.RokMesic = datum.Value.ToString("yyyy") + "\\" + datum.Value.ToString("MM");
                    plan.Presuny.Add(p);
                }
            }
            return plan;
        }

        /// <summary>
        /// Samotné přesouvání podle plánu, s protokolem do kořene složky.
        /// Už existující soubor v cíli se nepřepíše.
        /// </summary>
        public static VysledekTrideni Proved(PlanTrideni plan, Action<int, int> prubeh)
        {
            VysledekTrideni v = new VysledekTrideni();
            DateTime zacatek = DateTime.Now;
            // The log name carries the start time to the second and the _ prefix, so the next
            // Naplanuj ignores it. It is created fresh as UTF-8 with a BOM.
            v.Protokol = Path.Combine(plan.Koren, "_" + Aplikace + "-protokol-" + zacatek.ToString("yyyyMMdd-HHmmss") + ".txt");

            using (StreamWriter log = new StreamWriter(v.Protokol, false, new UTF8Encoding(true)))
            {
                log.WriteLine(Brand.Autor + " - " + Brand.Web);
                log.WriteLine(string.Format("Vytvořeno: {0} v{1}, {2}", Program.Nazev, Program.Verze, zacatek.ToString("yyyy-MM-dd HH:mm:ss")));
                log.WriteLine("Složka: " + plan.Koren);
                log.WriteLine();
                // Skipped folders and undated files are logged first, followed by one row per
                // planned move.
                foreach (string s in plan.JineSlozky)
                {
                    log.WriteLine("JINA SLOZKA (nechana)\t" + s);
                }
                foreach (string s in plan.BezData)
                {
                    log.WriteLine("BEZ DATA (nechano)\t" + s);
                }
                log.WriteLine();
                log.WriteLine("STAV\tODKUD\tKAM");

                // Remembers target folders already created, so CreateDirectory runs once per
                // folder.
                HashSet<string> vytvoreno = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int hotovo = 0;
                foreach (PresunSouboru p in plan.Presuny)
                {
                    hotovo++;
                    try
                    {
                        if (!vytvoreno.Contains(p.CilSlozka))
                        {
                            Directory.CreateDirectory(p.CilSlozka);
                            vytvoreno.Add(p.CilSlozka);
                        }
                        // An existing target is never overwritten: it is counted as a conflict and
                        // the source stays where it is. Any exception in the step is counted as an
                        // error, and the loop continues with the next file.
                        if (File.Exists(p.Cil))
                        {
                            v.Konflikty++;
                            log.WriteLine("KONFLIKT (v cili uz je, nechano)\t" + p.Zdroj + "\t" + p.Cil);
                        }
                        else
                        {
                            File.Move(p.Zdroj, p.Cil);
                            v.Presunuto++;
                            log.WriteLine("OK\t" + p.Zdroj + "\t" + p.Cil);
                        }
                    }
                    catch (Exception e)
                    {
                        v.Chyby++;
                        log.WriteLine("CHYBA: " + e.Message + "\t" + p.Zdroj + "\t" + p.Cil);
                    }
                    // Reports every 50 files and at the last one; 120 moves give callbacks at 50,
                    // 100 and 120. An empty plan never calls it.
                    if (prubeh != null && (hotovo % 50 == 0 || hotovo == plan.Presuny.Count))
                    {
                        prubeh(hotovo, plan.Presuny.Count);
                    }
                }
                v.Trvani = DateTime.Now - zacatek;
                log.WriteLine();
                // Closing summary; trvání uses the hh:mm:ss TimeSpan format.
                log.WriteLine(string.Format("Přesunuto: {0}, konflikty: {1}, chyby: {2}, trvání: {3:hh\\:mm\\:ss}", v.Presunuto, v.Konflikty, v.Chyby, v.Trvani));
            }
            return v;
        }

        /// <summary>Spuštění, které volá Plánovač úloh: okno se neukazuje, výsledek jde do protokolu ve složce.</summary>
        public static int SpustBezOkna(string slozka, bool zkouska)
        {
            // Exit codes: 2 for a missing folder. 0 when nothing needs moving or in trial mode,
            // and in those cases no log is written. 1 when any move failed. Conflicts alone still
            // give 0.
            if (!Directory.Exists(slozka))
            {
                return 2;
            }
            PlanTrideni plan = Naplanuj(slozka);
            if (plan.Presuny.Count == 0 || zkouska)
            {
                return 0;
            }
            VysledekTrideni v = Proved(plan, null);
            return v.Chyby > 0 ? 1 : 0;
        }
    }
}

/*
 * Finds folders on this computer that hold the accounting program's databases and returns them
 * merged and ranked. Najdi first collects raw candidates: install folders from Program Files and
 * the registry, their *Dir.ini [Dirs] entries, the shared application-data folder, fixed drive
 * locations, and finally every registry path. Each candidate is then mapped from a local network
 * share to a local path, its .mdb files are counted, and it is dropped if empty or merged with an
 * earlier candidate for the same folder. CilZalohy and ZdrojZalohy are plain holders of a path
 * plus a retention or group name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PohodaZaloha
{
    /// <summary>Jedna nalezená složka s databázemi + odkud byla nalezena.</summary>
    public class NalezenaSlozka
    {
        /// <summary>
        /// After Najdi this is the merge key: a full path without a trailing backslash.
        /// </summary>
        public string Cesta;
        public string Program = string.Empty;   // např. „POHODA" / „PAMICA"
        public int    Databazi;
        public string Odkud = string.Empty;
        public string Sdileni = string.Empty;   // neprázdné = původní síťová cesta, převedená na místní
        /// <summary>
        /// Decides how Databazi was counted: reliable folders count only files named IČO_rok,
        /// unreliable ones count every .mdb.
        /// </summary>
        public bool   Jiste;                    // nalezena ve spolehlivém zdroji (INI, výchozí či obvyklé umístění)

        public override string ToString()
        {
            // Counts 1 to 4 take the form "databáze" and 5 or more take "databází", e.g. 3 gives
            // "3 databáze" and 7 gives "7 databází".
            string db = Databazi + (Databazi == 1 ? " databáze" : (Databazi < 5 ? " databáze" : " databází"));
            return Cesta + "  –  "
                 + (Program != string.Empty ? Program + ", " : string.Empty)
                 + db + " (" + Odkud + (Sdileni != string.Empty ? ", sdíleno jako " + Sdileni : string.Empty) + ")";
        }
    }

    /// <summary>
    /// Hledání složek s databázemi Pohody nebo Pamiky na tomto počítači.
    /// Vracejí se jen složky, ve kterých databáze opravdu jsou; u spolehlivých zdrojů se počítají
    /// databáze ve tvaru IČO_rok, u cest z registru jakékoli .mdb.
    /// </summary>
    public static class HledaniPohody
    {
        // Databáze účetní jednotky se pojmenovávají IČO_rok, např. 12345678_2023.mdb.
        // Pomocné .mdb soubory tomuto tvaru neodpovídají a za databáze se nepočítají.
        private static readonly Regex ReDatabaze = new Regex(@"^\d{6,10}_\d{4}\.mdb$", RegexOptions.IgnoreCase);

        /// <summary>Cesty (s písmenem disku nebo síťové) v hodnotách registru.</summary>
        private static readonly Regex ReCesta = new Regex(@"([A-Za-z]:\\|\\\\)[^""*?<>|;=,\r\n]*", RegexOptions.None);

        /// <summary>
        /// Raw find before counting and merging; the same folder may appear many times from
        /// different sources.
        /// </summary>
        private class Kandidat
        {
            public string Cesta;
            public string Program;
            public string Odkud;
            public bool   Jiste;
        }

        /// <summary>
        /// A folder first added from an unreliable source is upgraded when a reliable candidate for
        /// it comes later, so the order in which sources are added does not change which folders
        /// are kept.
        /// </summary>
        public static List<NalezenaSlozka> Najdi()
        {
            List<Kandidat> kandidati = new List<Kandidat>();

            // Instalace: podsložky STORMWARE v Program Files a složky z registru s Pohoda.exe nebo PhDir.ini.
            List<string> instalace = new List<string>();
            // When ProgramFiles(x86) is not defined it is skipped; if both variables give the same
            // folder, the duplicate installs are harmless because candidates are merged later.
            foreach (string pf in new string[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("ProgramFiles") })
            {
                if (string.IsNullOrEmpty(pf)) continue;
                string sw = Path.Combine(pf, "STORMWARE");
                try
                {
                    if (Directory.Exists(sw)) instalace.AddRange(Directory.GetDirectories(sw));
                }
                catch { }
            }
            // Read once and used twice: here to find install folders, and at the end as unreliable
            // candidates.
            List<string> zRegistru = CestyZRegistru();
            foreach (string c in zRegistru)
            {
                try
                {
                    // A value with an extension that is not an existing folder is taken as a file
                    // path and its folder is used, e.g. "C:\X\App.exe" gives "C:\X".
                    string slozka = Path.HasExtension(c) && !Directory.Exists(c) ? Path.GetDirectoryName(c) : c;
                    if (File.Exists(Path.Combine(slozka, "Pohoda.exe")) || File.Exists(Path.Combine(slozka, "PhDir.ini")))
                        instalace.Add(slozka);
                }
                catch { }
            }

            // Složky dat z INI souborů instalace, sekce [Dirs].
            foreach (string inst in instalace)
            {
                // The program label is the install folder's last name in upper case, e.g.
                // "C:\...\Abc 2024\" gives "ABC 2024".
                string program = Path.GetFileName(inst.TrimEnd('\\')).ToUpperInvariant();
                string[] ini;
                try { ini = Directory.GetFiles(inst, "*Dir.ini"); }
                catch { continue; }
                foreach (string soubor in ini)
                {
                    Dictionary<string, string> dirs = CtiSekci(soubor, "Dirs");
                    string data = Hodnota(dirs, "Data");
                    string vse = Hodnota(dirs, "All");
                    // Data wins; All is used only when Data is empty, and then its Data subfolder
                    // is the candidate.
                    if (data != string.Empty)
                        Pridej(kandidati, data, program, Path.GetFileName(soubor) + " – Data", true);
                    else if (vse != string.Empty)
                        Pridej(kandidati, Path.Combine(vse, "Data"), program, Path.GetFileName(soubor) + " – All", true);
                }
            }

            // Výchozí umístění dat.
            string spolecna = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "STORMWARE");
            try
            {
                if (Directory.Exists(spolecna))
                {
                    // Each subfolder of the shared vendor folder is expected to keep its databases
                    // in a Data subfolder.
                    foreach (string d in Directory.GetDirectories(spolecna))
                        Pridej(kandidati, Path.Combine(d, "Data"), Path.GetFileName(d).ToUpperInvariant(), "výchozí umístění", true);
                }
            }
            catch { }

            // Obvyklá umístění na discích C, D, E.
            foreach (string disk in new string[] { "C", "D", "E" })
            {
                // A root counts only if it holds one of the two INI files; its label is the last
                // part of pod, e.g. "DATA\\PAMICA" gives "PAMICA".
                foreach (string pod in new string[] { "DATA\\POHODA", "DATA\\PAMICA", "POHODA", "PAMICA", "STORMWARE\\POHODA", "STORMWARE\\PAMICA" })
                {
                    string koren = disk + ":\\" + pod;
                    try
                    {
                        if (File.Exists(Path.Combine(koren, "Pohoda.ini")) || File.Exists(Path.Combine(koren, "Pamica.ini")))
                            Pridej(kandidati, Path.Combine(koren, "Data"), Path.GetFileName(pod).ToUpperInvariant(), "obvyklé umístění", true);
                    }
                    catch { }
                }
            }

            // Cesty z registru – nejisté.
            foreach (string c in zRegistru)
            {
                Pridej(kandidati, c, string.Empty, "registr", false);
                // Both the registry path and its Data subfolder are tried, with no program label,
                // because either may hold the databases.
                Pridej(kandidati, Path.Combine(c, "Data"), string.Empty, "registr", false);
            }

            // Vyhodnocení: síťová cesta na tento počítač se převede na místní, prázdné složky se vynechají,
            // stejné složky se sloučí.
            Dictionary<string, string> sdileni = MistniSdileni();
            // Keys ignore case, so "C:\Data" and "c:\DATA" merge into one folder.
            Dictionary<string, NalezenaSlozka> nalezene = new Dictionary<string, NalezenaSlozka>(StringComparer.OrdinalIgnoreCase);
            foreach (Kandidat kand in kandidati)
            {
                string cesta = kand.Cesta;
                string sitova = string.Empty;
                // A share path that points to this computer is replaced by its local path and the
                // share path is kept for display.
                string mistni = NaMistni(cesta, sdileni);
                if (mistni != null)
                {
                    sitova = cesta;
                    cesta = mistni;
                }
                int vsech, sIco;
                Spocitej(cesta, out sIco, out vsech);
                int pocet = kand.Jiste ? sIco : vsech;
                // Folders with nothing to count are dropped; a reliable folder with only helper
                // .mdb files is dropped unless a registry candidate for it counts those files.
                if (pocet == 0) continue;

                string klic;
                // GetFullPath can throw on bad characters; the trimmed raw path is then the key.
                try { klic = Path.GetFullPath(cesta).TrimEnd('\\'); }
                catch { klic = cesta.TrimEnd('\\'); }

                NalezenaSlozka n;
                // On a repeat, program and share only fill blanks, while a reliable candidate
                // replaces the source and count of an unreliable one.
                if (nalezene.TryGetValue(klic, out n))
                {
                    if (n.Program == string.Empty && kand.Program != string.Empty) n.Program = kand.Program;
                    if (n.Sdileni == string.Empty && sitova != string.Empty) n.Sdileni = sitova;
                    if (kand.Jiste && !n.Jiste)
                    {
                        n.Jiste = true;
                        n.Odkud = kand.Odkud;
                        n.Databazi = pocet;
                    }
                    continue;
                }
                n = new NalezenaSlozka();
                n.Cesta = klic;
                n.Program = kand.Program;
                n.Databazi = pocet;
                n.Odkud = kand.Odkud;
                n.Sdileni = sitova;
                n.Jiste = kand.Jiste;
                nalezene[klic] = n;
            }

            List<NalezenaSlozka> vysledek = new List<NalezenaSlozka>(nalezene.Values);
            // Order: reliable before unreliable, then by program rank, then more databases first.
            vysledek.Sort(delegate(NalezenaSlozka a, NalezenaSlozka b)
            {
                if (a.Jiste != b.Jiste) return a.Jiste ? -1 : 1;
                int pa = PoradiProgramu(a.Program);
                int pb = PoradiProgramu(b.Program);
                if (pa != pb) return pa.CompareTo(pb);
                return b.Databazi.CompareTo(a.Databazi);
            });
            return vysledek;
        }

        /// <summary>
        /// DEMO is checked first, so a name that also starts with a known program still ranks last;
        /// the empty registry label gets 2. Matching is case-sensitive and relies on labels already
        /// being upper case.
        /// </summary>
        private static int PoradiProgramu(string p)
        {
            if (p.Contains("DEMO")) return 3;
            if (p.StartsWith("POHODA")) return 0;
            if (p.StartsWith("PAMICA")) return 1;
            return 2;
        }

        /// <summary>Počet souborů .mdb ve složce a z nich těch ve tvaru IČO_rok.</summary>
        private static void Spocitej(string slozka, out int ico, out int mdb)
        {
            // Both counts stay 0 when the folder is missing or cannot be read.
            ico = 0;
            mdb = 0;
            try
            {
                if (!Directory.Exists(slozka)) return;
                foreach (string soubor in Directory.GetFiles(slozka, "*.mdb"))
                {
                    mdb++;
                    // "12345678_2023.mdb" counts towards ico; "data.mdb" or
                    // "12345678_2023_old.mdb" count only towards mdb.
                    if (ReDatabaze.IsMatch(Path.GetFileName(soubor))) ico++;
                }
            }
            catch { }
        }

        /// <summary>Přečte jednu sekci INI souboru (kódování 1250, nejvýš 1 MB).</summary>
        private static Dictionary<string, string> CtiSekci(string ini, string sekce)
        {
            Dictionary<string, string> hodnoty = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] radky;
            try
            {
                // Files over 1 MB, or files that cannot be read, yield an empty section.
                if (new FileInfo(ini).Length > 1048576L) return hodnoty;
                radky = File.ReadAllLines(ini, Encoding.GetEncoding(1250));
            }
            catch { return hodnoty; }

            bool vSekci = false;
            foreach (string r in radky)
            {
                string radek = r.Trim();
                if (radek == string.Empty || radek.StartsWith(";")) continue;
                if (radek.StartsWith("["))
                {
                    // Every header switches the flag, so a section of the same name appearing
                    // later is read again and its keys overwrite earlier ones.
                    vSekci = radek.Trim('[', ']').Trim().Equals(sekce, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!vSekci) continue;
                int rovna = radek.IndexOf('=');
                // Lines without '=' or starting with '=' have no key and are skipped.
                if (rovna < 1) continue;
                // E.g. the line Data = "D:\X\Data" stores key Data with value D:\X\Data.
                hodnoty[radek.Substring(0, rovna).Trim()] = radek.Substring(rovna + 1).Trim().Trim('"');
            }
            return hodnoty;
        }

        private static string Hodnota(Dictionary<string, string> d, string k)
        {
            string v;
            // Environment variables such as %ProgramData% are expanded; a missing key gives an
            // empty string, which callers treat as "not set".
            return d.TryGetValue(k, out v) ? Environment.ExpandEnvironmentVariables(v).Trim() : string.Empty;
        }

        /// <summary>Všechny cesty nalezené v hodnotách registru pod klíčem STORMWARE.</summary>
        private static List<string> CestyZRegistru()
        {
            List<string> cesty = new List<string>();
            // Both hives and both the 64-bit and 32-bit views are searched; the duplicate check in
            // Projdi keeps each path once.
            foreach (RegistryKey koren in new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                foreach (string klic in new string[] { "SOFTWARE\\STORMWARE", "SOFTWARE\\WOW6432Node\\STORMWARE" })
                {
                    try
                    {
                        using (RegistryKey k = koren.OpenSubKey(klic))
                        {
                            if (k != null) Projdi(k, 0, cesty);
                        }
                    }
                    catch { }
                }
            }
            return cesty;
        }

        private static void Projdi(RegistryKey k, int hloubka, List<string> r)
        {
            foreach (string jmeno in k.GetValueNames())
            {
                // Only string values are scanned; numbers, binary and multi-string values are not
                // strings here and are skipped.
                string hodnota = k.GetValue(jmeno) as string;
                if (hodnota == null) continue;
                foreach (Match m in ReCesta.Matches(hodnota))
                {
                    // The match ends at a quote, semicolon, comma or similar character, so
                    // "C:\X\Data";other gives C:\X\Data; a bare "C:\" trims to "C:" and fails the
                    // length test.
                    string c = m.Value.Trim().TrimEnd('\\');
                    if (c.Length > 2 && !r.Contains(c)) r.Add(c);
                }
            }
            // Values are read at every level, but recursion stops five levels below the starting
            // key.
            if (hloubka >= 5) return;
            foreach (string pod in k.GetSubKeyNames())
            {
                try
                {
                    using (RegistryKey s = k.OpenSubKey(pod))
                    {
                        if (s != null) Projdi(s, hloubka + 1, r);
                    }
                }
                catch { }
            }
        }

        /// <summary>Sdílené složky tohoto počítače: jméno sdílení → místní cesta.</summary>
        private static Dictionary<string, string> MistniSdileni()
        {
            Dictionary<string, string> sdileni = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (ManagementObjectSearcher hledani = new ManagementObjectSearcher("SELECT Name, Path, Type FROM Win32_Share"))
                {
                    foreach (ManagementObject o in hledani.Get())
                    {
                        string jmeno = Convert.ToString(o["Name"]);
                        string cesta = Convert.ToString(o["Path"]);
                        uint typ = Convert.ToUInt32(o["Type"]);
                        // Only plain disk shares (type 0) are kept, so special shares with other
                        // type values are ignored.
                        if (typ == 0u && jmeno != string.Empty && cesta != string.Empty)
                            sdileni[jmeno] = cesta;
                    }
                }
            }
            catch { }
            return sdileni;
        }

        /// <summary>Síťovou cestu na tento počítač převede na místní; jinak null.</summary>
        private static string NaMistni(string cesta, Dictionary<string, string> sdileni)
        {
            if (!cesta.StartsWith("\\\\")) return null;
            // "\\PC.lan\Share\A\B" splits into "PC.lan", "Share" and "A\B"; the limit of 3 keeps
            // the rest of the path in one piece.
            string[] casti = cesta.Substring(2).Split(new char[] { '\\' }, 3);
            // A bare "\\PC" has no share name and cannot be mapped.
            if (casti.Length < 2) return null;
            string pocitac = casti[0];
            int tecka = pocitac.IndexOf('.');
            if (tecka > 0 && !char.IsDigit(pocitac[0]))
                pocitac = pocitac.Substring(0, tecka);
            bool tento = pocitac.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                      || pocitac.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                      || pocitac == "127.0.0.1";
            if (!tento) return null;
            string mistni;
            if (!sdileni.TryGetValue(casti[1], out mistni)) return null;
            // E.g. with share Share mapped to D:\Ucto, "\\PC\Share\A\B" gives D:\Ucto\A\B.
            return casti.Length > 2 ? Path.Combine(mistni, casti[2]) : mistni;
        }

        private static void Pridej(List<Kandidat> kand, string cesta, string program, string odkud, bool jiste)
        {
            if (string.IsNullOrEmpty(cesta)) return;
            // Quotes and a trailing backslash are removed so the same folder written differently
            // merges later.
            cesta = cesta.Trim().Trim('"').TrimEnd('\\');
            // Values shorter than three characters, such as "C:", cannot be a usable folder and
            // are dropped.
            if (cesta.Length < 3) return;
            try
            {
                // A path to a file is replaced by its folder; a bad path drops the candidate.
                if (Path.HasExtension(cesta) && !Directory.Exists(cesta))
                    cesta = Path.GetDirectoryName(cesta);
            }
            catch { return; }
            Kandidat k = new Kandidat();
            k.Cesta = cesta;
            k.Program = program;
            k.Odkud = odkud;
            k.Jiste = jiste;
            kand.Add(k);
        }
    }

    /// <summary>
    /// Cíl zálohy.
    /// </summary>
    public class CilZalohy
    {
        /// <summary>
        /// Cesta and Retence start as empty strings rather than null.
        /// </summary>
        public string Cesta = string.Empty;

        public string Retence = string.Empty;

        public CilZalohy() { }

        public CilZalohy(string cesta, string retence)
        {
            Cesta = cesta;
            Retence = retence;
        }
    }

    /// <summary>
    /// Jedno místo Pohody z přehledu: cesta + název, pod kterým se v menu objeví skupina.
    /// </summary>
    public class ZdrojZalohy
    {
        public string Cesta = string.Empty;
        /// <summary>Název skupiny v menu – POHODA, PAMICA nebo název složky.</summary>
        public string Nazev = string.Empty;

        public ZdrojZalohy() { }

        public ZdrojZalohy(string cesta, string nazev)
        {
            Cesta = cesta;
            Nazev = nazev;
        }

        /// <summary>Rozpozná z cesty, jestli jde o Pohodu nebo Pamicu; jinak název poslední složky.</summary>
        public static string NazevPodleCesty(string cesta)
        {
            string c = (cesta ?? string.Empty).ToUpperInvariant();
            // PAMICA is checked first, so a path containing both words gets PAMICA.
            if (c.Contains("PAMICA")) return "PAMICA";
            if (c.Contains("POHODA")) return "POHODA";
            try
            {
                string s = Path.GetFileName(c.TrimEnd('\\'));
                // For a folder named DATA the parent's name is used, e.g. "D:\FIRMA\DATA" gives
                // "FIRMA".
                if (s == "DATA")
                    s = Path.GetFileName(Path.GetDirectoryName(c.TrimEnd('\\')));
                return OcistiNazev(s);
            }
            catch { return "POHODA"; }
        }

        /// <summary>
        /// Removes characters not allowed in file names and trims dots and spaces, e.g. " a:b. "
        /// gives "ab"; null gives an empty string.
        /// </summary>
        public static string OcistiNazev(string n)
        {
            n = (n ?? string.Empty).Trim();
            foreach (char z in Path.GetInvalidFileNameChars())
                n = n.Replace(z.ToString(), string.Empty);
            return n.Trim('.', ' ');
        }
    }
}

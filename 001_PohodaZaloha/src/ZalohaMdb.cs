/*
 * Makes timestamped ZIP backups of database files that are matched by a file mask in one or more
 * source folders. Each archive is written into a dated subfolder of the first available target and
 * then copied to any further targets. Settings from `Nastaveni` are first normalized into lists of
 * unique full paths. `Spust` then takes a machine-wide mutex, opens a log file (except in a dry
 * run), archives and verifies each file, and prunes dated folders older than each target's
 * retention limit. `Zapis` writes every message to the log and to the optional callback, and it
 * counts errors and warnings; the return code is based on those counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PohodaZaloha
{
    /// <summary>
    /// Receives the message text without the timestamp, plus a level such as "INFO", "OK", "POZOR"
    /// or "CHYBA".
    /// </summary>
    public delegate void Zapisovac(string text, string uroven);

    // komprimovaná záloha MDB/ACCDB souborů. Soubory se kopírují i když jsou databáze otevřené
    // (FILE_SHARE_*), vedle každého MDB se kontroluje .ldb/.laccdb = otevřená databáze.
    public class ZalohaMdb
    {
        /// <summary>
        /// Used in three places: the global mutex name, the log file name, and the mask that
        /// selects old log files for deletion.
        /// </summary>
        public const string Aplikace = "pohoda-zaloha-mdb";

        private readonly Nastaveni n;
        private readonly bool zkouska;
        private readonly Zapisovac vystup;
        private StreamWriter protokol;

        /// <summary>
        /// `Chyby` and `Varovani` are incremented only by `Zapis` when counting is on; `Celkem` is
        /// set once the file list is built.
        /// </summary>
        public int Chyby, Varovani, Hotovo, Preskoceno, Celkem;
        public string ProtokolCesta;
        /// <summary>
        /// Read before each file and before each target's cleanup, so setting it from another
        /// thread lets the current file finish and then stops the run.
        /// </summary>
        public volatile bool Zrusit;

        public ZalohaMdb(Nastaveni nastaveni, bool zkouska, Zapisovac vystup)
        {
            n = nastaveni;
            this.zkouska = zkouska;
            this.vystup = vystup;
        }

        /// <summary>
        /// Returns 2 when the INI file does not exist. With a null callback, messages go only to
        /// the log file.
        /// </summary>
        public static int SpustBezOkna(string ini, bool zkouska)
        {
            if (!File.Exists(ini))
                return 2;
            return new ZalohaMdb(Nastaveni.Nacti(ini), zkouska, null).Spust();
        }

        private void Zapis(string text, string uroven)
        {
            Zapis(text, uroven, true);
        }

        /// <summary>
        /// Only the CHYBA and POZOR levels are counted, and only when `pocitat` is true. The
        /// summary lines pass false so that their own level does not inflate the counts.
        /// </summary>
        private void Zapis(string text, string uroven, bool pocitat)
        {
            if (pocitat && uroven == "CHYBA")
                Chyby++;
            else if (pocitat && uroven == "POZOR")
                Varovani++;
            // The level is padded to five characters, so log columns line up, e.g. "09:30:12  OK
            // text".
            string radek = string.Format("{0}  {1,-5}  {2}", DateTime.Now.ToString("HH:mm:ss"), uroven, text);
            if (protokol != null)
            {
                protokol.WriteLine(radek);
                // Flushing after every line keeps the log file up to date while a long run is
                // still going.
                protokol.Flush();
            }
            if (vystup != null)
                vystup(text, uroven);
        }

        private void Zapis(string text)
        {
            Zapis(text, "INFO");
        }

        public int Spust()
        {
            DateTime start = DateTime.Now;
            // Gives every archive of this run a common name prefix, e.g. 15 March 2024 09:30 gives
            // "240315_0930". The cleanup regex below depends on this shape.
            string prefix = start.ToString("yyMMdd_HHmm");

            var zdrojCesty = new List<string>();
            // Keyed by full path, case-insensitively, so a source listed twice is kept once and
            // the first name wins. An empty name means archives go straight under the dated
            // folders.
            var pojmenovaniZdroju = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ZdrojZalohy z in n.Zdroje)
            {
                if (z.Cesta.Trim() == "")
                    continue;
                string plna = n.PlnaCesta(z.Cesta);
                if (pojmenovaniZdroju.ContainsKey(plna))
                    continue;
                zdrojCesty.Add(plna);
                pojmenovaniZdroju[plna] = z.Nazev.Trim();
            }

            var cile = new List<string>();
            // Also serves as the set of targets already seen. A null boundary means unlimited
            // retention.
            var hranice = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);
            var retenceCile = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Resolving paths and retention can throw. No log is open yet, so the error reaches
            // only the callback, and the run returns 2.
            try
            {
                foreach (CilZalohy c in n.Cile)
                {
                    if (c.Cesta.Trim() == "")
                        continue;
                    string plna = n.PlnaCesta(c.Cesta);
                    if (hranice.ContainsKey(plna))
                        continue;
                    cile.Add(plna);
                    retenceCile[plna] = n.RetenceCile(c);
                    hranice[plna] = Nastaveni.Hranice(retenceCile[plna], start.Date);
                }
            }
            catch (Exception e)
            {
                if (vystup != null)
                    vystup("Chyba v nastavení: " + e.Message, "CHYBA");
                return 2;
            }
            if (zdrojCesty.Count == 0 || cile.Count == 0)
            {
                if (vystup != null)
                    vystup("V nastavení chybí zdroj nebo cíl.", "CHYBA");
                return 2;
            }

            // Any value other than "fastest" selects optimal compression.
            var uroven = n.Komprese == "fastest" ? CompressionLevel.Fastest : CompressionLevel.Optimal;
            bool preskocitOtevrene = n.OtevreneDB == "preskocit";

            // The Global\ prefix makes the mutex visible across sessions. WaitOne(0) does not
            // wait, so a second concurrent run exits at once with code 3.
            var mutex = new Mutex(false, @"Global\" + Aplikace);
            bool drzi;
            // An abandoned mutex means a previous holder ended without releasing it. Ownership
            // passes to this run, so the run continues.
            try { drzi = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { drzi = true; }
            if (!drzi)
            {
                if (vystup != null)
                    vystup("Jiná záloha právě běží - končím.", "POZOR");
                mutex.Dispose();
                return 3;
            }

            try
            {
                if (!zkouska)
                {
                    string slozkaProtokolu = n.SlozkaProtokolu;
                    Directory.CreateDirectory(slozkaProtokolu);
                    ProtokolCesta = Path.Combine(slozkaProtokolu,
                        string.Format("{0}-{1}.txt", Aplikace, start.ToString("yyyyMMdd-HHmmss")));
                    // The log is written as UTF-8 with a byte order mark. In a dry run no log file
                    // exists and messages go only to the callback.
                    protokol = new StreamWriter(ProtokolCesta, false, new UTF8Encoding(true));
                    protokol.WriteLine("Dodavatel s.r.o. - www.dodavatel.example");
                    protokol.WriteLine(string.Format("Vytvořeno: {0} v{1}, {2}",
                        "POHODA/PAMICA - Roztřídit zálohy", Program.Verze, start.ToString("yyyy-MM-dd HH:mm:ss")));
                    protokol.WriteLine(string.Format("Počítač: {0}   Účet: {1}\\{2}   INI: {3}",
                        Environment.MachineName, Environment.UserDomainName, Environment.UserName, n.Ini));
                    protokol.WriteLine();
                }
                else
                    Zapis("ZKOUŠKA NANEČISTO - nic se nezapíše ani nesmaže.", "POZOR", false);

                foreach (string plna in zdrojCesty)
                    Zapis("Zdroj: " + plna + (pojmenovaniZdroju[plna] != "" ? "   -> <cíl>\\" + pojmenovaniZdroju[plna]
                        + "\\RRRR\\MM\\DD" : "   -> <cíl>\\RRRR\\MM\\DD"));
                foreach (string plna in cile)
                {
                    string ret = hranice[plna].HasValue
                        ? string.Format("{0} (mazat starší než {1:d. M. yyyy})", Nastaveni.RetenceText(retenceCile[plna]), hranice[plna].Value)
                        : "neomezeně";
                    Zapis("Cíl:   " + plna + "   retence: " + ret);
                }
                Zapis(string.Format("Maska: {0}  Podsložky: {1}  Otevřené DB: {2}", n.Maska, n.Podslozky ? "ano" : "ne", n.OtevreneDB));

                // Targets that do not exist are reported as errors and then ignored. The first
                // remaining target becomes the primary one that archives are written to directly.
                var dostupneCile = new List<string>();
                foreach (string plna in cile)
                {
                    if (Directory.Exists(plna))
                        dostupneCile.Add(plna);
                    else
                        Zapis("Cíl není dostupný (neexistuje nebo chybí přístup): " + plna, "CHYBA");
                }
                if (dostupneCile.Count == 0)
                {
                    Zapis("Žádný cíl není dostupný - nic se nezálohuje.", "CHYBA");
                    // Returning here still runs the finally block, which releases the mutex and
                    // closes the log.
                    return 1;
                }

                // With a start date of 15 March 2024 this is 2024\03\15, and a source named "A"
                // then stores its files under A\2024\03\15.
                string podsloz = Path.Combine(start.ToString("yyyy"), start.ToString("MM"), start.ToString("dd"));
                var vyhledat = n.Podslozky ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                var soubory = new List<string>();
                var pojmenovaniSouboru = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string zdroj in zdrojCesty)
                {
                    if (!Directory.Exists(zdroj))
                    {
                        Zapis("Zdroj není dostupný: " + zdroj, "CHYBA");
                        continue;
                    }
                    string[] nalezeno = Directory.GetFiles(zdroj, n.Maska, vyhledat);
                    // Sorting makes the processing order, and thus the duplicate-name suffixes,
                    // repeatable between runs.
                    Array.Sort(nalezeno, StringComparer.OrdinalIgnoreCase);
                    Zapis(string.Format("Ve zdroji {0} nalezeno {1} souborů", zdroj, nalezeno.Length));
                    // A file found by two overlapping sources is archived once, under the name of
                    // the first source.
                    foreach (string soubor in nalezeno)
                        if (!pojmenovaniSouboru.ContainsKey(soubor))
                        {
                            soubory.Add(soubor);
                            pojmenovaniSouboru[soubor] = pojmenovaniZdroju[zdroj];
                        }
                }
                Celkem = soubory.Count;

                long bajtyVstup = 0, bajtyZip = 0;
                var pouziteCile = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int poradi = 0;
                foreach (string soubor in soubory)
                {
                    if (Zrusit)
                    {
                        Zapis("Přerušeno uživatelem.", "POZOR");
                        break;
                    }
                    poradi++;
                    string nazevSouboru = Path.GetFileName(soubor);
                    string pojmenovani = pojmenovaniSouboru[soubor];
                    string cil = pojmenovani == "" ? podsloz : Path.Combine(pojmenovani, podsloz);
                    var cilPlne = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string dostupnyCil in dostupneCile)
                        cilPlne[dostupnyCil] = Path.Combine(dostupnyCil, cil);

                    string zaklad = Path.GetFileNameWithoutExtension(soubor);
                    string slozka = Path.GetDirectoryName(soubor);
                    string zamek = null;
                    // Both lock file extensions are checked. If both exist, the .laccdb one is
                    // reported.
                    foreach (string pripona in new string[] { ".ldb", ".laccdb" })
                    {
                        string kandidat = Path.Combine(slozka, zaklad + pripona);
                        if (File.Exists(kandidat))
                            zamek = kandidat;
                    }
                    if (zamek != null)
                    {
                        if (preskocitOtevrene)
                        {
                            Zapis("Přeskočeno - databáze je otevřená (" + Path.GetFileName(zamek) + "): " + soubor, "POZOR");
                            Preskoceno++;
                            continue;
                        }
                        Zapis("Databáze je otevřená, záloha nemusí být konzistentní: " + soubor, "POZOR");
                    }

                    string nazevArch = prefix + "_" + zaklad;
                    string upraveny = nazevArch;
                    int poradiDuplicity = 2;
                    // The name is checked against names already used in this run and against
                    // archives already present in the primary target only. For example,
                    // "240315_0930_data" becomes "240315_0930_data_2", then "_3", and so on.
                    while (pouziteCile.Contains(cil + "\\" + upraveny) ||
                           File.Exists(Path.Combine(cilPlne[dostupneCile[0]], upraveny + ".zip")))
                    {
                        upraveny = nazevArch + "_" + poradiDuplicity;
                        poradiDuplicity++;
                    }
                    if (upraveny != nazevArch)
                        Zapis("Jméno " + nazevArch + ".zip už je použité, ukládám jako " + upraveny + ".zip (" + soubor + ")", "POZOR");
                    nazevArch = upraveny;
                    pouziteCile.Add(cil + "\\" + nazevArch);

                    // A dry run only lists the planned archive path. `Hotovo` stays unchanged and
                    // nothing is created.
                    if (zkouska)
                    {
                        Zapis(string.Format("[{0}/{1}] {2} -> {3}\\{4}.zip", poradi, soubory.Count, soubor, cil, nazevArch));
                        continue;
                    }

                    string primyCil = dostupneCile[0];
                    string finalZip = Path.Combine(cilPlne[primyCil], nazevArch + ".zip");
                    string docasnyZip = finalZip + ".part";
                    try
                    {
                        Directory.CreateDirectory(cilPlne[primyCil]);

                        var info = new FileInfo(soubor);
                        DateTime zmena = info.LastWriteTimeUtc;
                        long velikost = 0;

                        // Sharing for write and delete lets an open database keep working while it
                        // is read. The copy can therefore catch a half-written state, and the
                        // timestamp check below warns about that.
                        using (var vstup = new FileStream(soubor, FileMode.Open, FileAccess.Read,
                                 FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20))
                        using (var vystupni = new FileStream(docasnyZip, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                        using (var archiv = new ZipArchive(vystupni, ZipArchiveMode.Create, true))
                        {
                            // The entry keeps the file's own name and its local modification time.
                            ZipArchiveEntry polozka = archiv.CreateEntry(nazevSouboru, uroven);
                            polozka.LastWriteTime = new DateTimeOffset(info.LastWriteTime);
                            using (Stream proud = polozka.Open())
                            {
                                var buffer = new byte[1 << 20];
                                int precteno;
                                // The file is streamed in 1 MiB blocks, and `velikost` counts the
                                // bytes actually read so the archive can be verified later.
                                while ((precteno = vstup.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    proud.Write(buffer, 0, precteno);
                                    velikost += precteno;
                                }
                            }
                        }

                        // The archive is reopened, and the entry's uncompressed length must equal
                        // the bytes read. Otherwise the .part file is discarded through the catch
                        // block below.
                        using (ZipArchive kontrola = ZipFile.OpenRead(docasnyZip))
                        {
                            ZipArchiveEntry polozka = kontrola.GetEntry(nazevSouboru);
                            if (polozka == null || polozka.Length != velikost)
                                throw new IOException(string.Format("kontrola ZIPu nesouhlasí (v ZIPu {0} B, přečteno {1} B)",
                                    polozka == null ? 0 : polozka.Length, velikost));
                        }

                        // `File.Move` fails when the destination exists, so an existing archive is
                        // deleted first. The final name only ever appears for a verified archive.
                        if (File.Exists(finalZip))
                            File.Delete(finalZip);
                        File.Move(docasnyZip, finalZip);

                        // `Refresh` re-reads the file's metadata. A modification time that differs
                        // from the one taken before reading means the database changed during the
                        // copy.
                        info.Refresh();
                        if (info.LastWriteTimeUtc != zmena)
                            Zapis("Soubor se během zálohy změnil, záloha nemusí být konzistentní: " + soubor, "POZOR");

                        long velZip = new FileInfo(finalZip).Length;
                        bajtyVstup += velikost;
                        bajtyZip += velZip;

                        // Each extra target gets a copy of the verified archive, again via .part
                        // and a move. A failed copy counts as an error, but the file still counts
                        // in `Hotovo` because the primary copy exists.
                        for (int i = 1; i < dostupneCile.Count; i++)
                        {
                            string cilExtra = dostupneCile[i];
                            string kopie = Path.Combine(cilPlne[cilExtra], nazevArch + ".zip");
                            try
                            {
                                Directory.CreateDirectory(cilPlne[cilExtra]);
                                File.Copy(finalZip, kopie + ".part", true);
                                if (File.Exists(kopie))
                                    File.Delete(kopie);
                                File.Move(kopie + ".part", kopie);
                            }
                            catch (Exception e)
                            {
                                Zapis("Kopie do " + cilExtra + " selhala: " + e.Message + " (" + nazevArch + ".zip)", "CHYBA");
                            }
                        }
                        Hotovo++;
                        Zapis(string.Format("[{0}/{1}] {2}  ({3:N1} MB -> {4:N1} MB)", poradi, soubory.Count, nazevSouboru,
                            velikost / 1048576.0, velZip / 1048576.0), "OK");
                    }
                    catch (Exception e)
                    {
                        Zapis("Záloha selhala: " + soubor + " - " + e.Message, "CHYBA");
                        // Removes the incomplete archive so that no .part file is left behind. A
                        // failure during this removal is ignored.
                        try { if (File.Exists(docasnyZip)) File.Delete(docasnyZip); } catch { }
                    }
                }

                // Matches only names built from the run prefix ("240315_0930_..." with .zip or
                // .zip.part), so other files in dated folders are never deleted.
                var zipKeSmazani = new Regex(@"^\d{6}_\d{4}_.+\.zip(\.part)?$", RegexOptions.IgnoreCase);
                var rokPat = new Regex(@"^20\d{2}$");
                var dvojSlozkaPat = new Regex(@"^\d{2}$");
                foreach (string cil in dostupneCile)
                {
                    // Cleanup runs per available target. It is skipped for unlimited retention or
                    // after cancellation, and in a dry run it only lists what it would delete.
                    if (!hranice[cil].HasValue || Zrusit)
                        continue;
                    DateTime hraniceMazani = hranice[cil].Value;
                    int smazano = 0;
                    var slozkyProUklid = new List<string>();
                    // Old archives are searched both directly under the target and under each
                    // named source's folder that exists there.
                    slozkyProUklid.Add(cil);
                    foreach (string zdroj in zdrojCesty)
                    {
                        if (pojmenovaniZdroju[zdroj] != "")
                        {
                            string slozkaZdroje = Path.Combine(cil, pojmenovaniZdroju[zdroj]);
                            if (!slozkyProUklid.Contains(slozkaZdroje) && Directory.Exists(slozkaZdroje))
                                slozkyProUklid.Add(slozkaZdroje);
                        }
                    }
                    foreach (string slozkaProUklid in slozkyProUklid)
                    {
                        foreach (string rokDir in Directory.GetDirectories(slozkaProUklid))
                        {
                            if (!rokPat.IsMatch(Path.GetFileName(rokDir)))
                                continue;
                            foreach (string mesDir in Directory.GetDirectories(rokDir))
                            {
                                if (!dvojSlozkaPat.IsMatch(Path.GetFileName(mesDir)))
                                    continue;
                                foreach (string denDir in Directory.GetDirectories(mesDir))
                                {
                                    if (!dvojSlozkaPat.IsMatch(Path.GetFileName(denDir)))
                                        continue;
                                    DateTime datum;
                                    string datumTxt = Path.GetFileName(rokDir) + Path.GetFileName(mesDir) + Path.GetFileName(denDir);
                                    // Only year/month/day folder triples that form a valid date
                                    // are considered, e.g. 2024\02\30 is skipped. A folder is
                                    // pruned only when its date is strictly earlier than the
                                    // boundary.
                                    if (!DateTime.TryParseExact(datumTxt, "yyyyMMdd",
                                            CultureInfo.InvariantCulture, DateTimeStyles.None, out datum))
                                        continue;
                                    if (datum >= hraniceMazani)
                                        continue;
                                    foreach (string zip in Directory.GetFiles(denDir))
                                    {
                                        if (!zipKeSmazani.IsMatch(Path.GetFileName(zip)))
                                            continue;
                                        if (zkouska)
                                        {
                                            Zapis("Smazal bych: " + zip);
                                            continue;
                                        }
                                        try { File.Delete(zip); smazano++; }
                                        catch (Exception e) { Zapis("Nelze smazat " + zip + " - " + e.Message, "CHYBA"); }
                                    }
                                    // The day, month and year folders are removed in that order,
                                    // each only if it is empty. A failure to remove one is
                                    // ignored.
                                    if (!zkouska)
                                        foreach (string prazdna in new string[] { denDir, mesDir, rokDir })
                                        {
                                            try { if (Directory.GetFileSystemEntries(prazdna).Length == 0) Directory.Delete(prazdna); }
                                            catch { }
                                        }
                                }
                            }
                        }
                    }
                    if (!zkouska)
                        Zapis(string.Format("Úklid v {0}: smazáno {1} záloh starších než {2:d. M. yyyy}", cil, smazano, hraniceMazani));
                }

                // A value of zero or less keeps all logs. With 30 days, logs last written more
                // than 30 days before the start time are removed, including logs from earlier
                // runs.
                if (!zkouska && n.UchovatProtokolyDni > 0)
                    foreach (string stary in Directory.GetFiles(n.SlozkaProtokolu, Aplikace + "-*.txt"))
                    {
                        try { if (new FileInfo(stary).LastWriteTime < start.AddDays(-n.UchovatProtokolyDni)) File.Delete(stary); }
                        catch { }
                    }

                TimeSpan trvani = DateTime.Now - start;
                // An empty line separates the summary. The summary lines themselves are not
                // counted, so the reported totals match the counts found during processing.
                Zapis(string.Empty);
                Zapis(string.Format("Zálohováno: {0} z {1}, přeskočeno: {2}, varování: {3}, chyby: {4}",
                    Hotovo, soubory.Count, Preskoceno, Varovani, Chyby),
                    Chyby > 0 ? "CHYBA" : Varovani > 0 ? "POZOR" : "OK", false);
                Zapis(string.Format("Objem: {0:N0} MB -> {1:N0} MB v ZIPu, trvání {2:hh\\:mm\\:ss}",
                    bajtyVstup / 1048576.0, bajtyZip / 1048576.0, trvani));
                Zapis(Chyby > 0 ? "Hotovo s chybami." : "Hotovo.",
                    Chyby > 0 ? "CHYBA" : "OK", false);
            }
            catch (Exception e)
            {
                // Any exception that escapes is logged as an error, so it is counted and the run
                // returns 1.
                Zapis("Neočekávaná chyba: " + e.Message, "CHYBA");
            }
            finally
            {
                if (protokol != null) { protokol.Close(); protokol = null; }
                // The mutex is released only after the log is closed, so the next run starts with
                // its own log file.
                mutex.ReleaseMutex();
                mutex.Dispose();
            }

            // Returns 1 if any error was counted and 0 otherwise. Warnings and skipped files still
            // give 0.
            return Chyby > 0 ? 1 : 0;
        }
    }
}

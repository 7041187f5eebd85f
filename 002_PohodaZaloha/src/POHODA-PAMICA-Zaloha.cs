/*
 * Holds the backup settings that are read from and written to an INI file, plus a window that runs
 * one backup pass on a worker thread and shows its log. Nacti parses key = value lines into a
 * case-insensitive multimap and builds the source and target lists from Zdroj and Cil keys, each
 * with an optional part after a vertical bar. Missing keys fall back to defaults, and Uloz writes
 * the same keys back. Retention strings such as "13t" go through one regex, which RetencePlatna,
 * Hranice and RetenceText all use. OknoPrubeh starts ZalohaMdb.Spust once the form is shown,
 * passes log lines back to the UI thread through Pridej, blocks closing while the run is active,
 * and turns the returned code into a status line in Konec.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PohodaZaloha
{
    // --------------------------- nastavení -----------------------------------
    public class Nastaveni
    {
        /// <summary>
        /// Name of the folder under the common application data directory; VychoziSlozka joins the
        /// two to get the default settings location.
        /// </summary>
        public const string Slozka = "POHODA-Zaloha";
        public const string SouborIni = "pohoda-zaloha-mdb.ini";
        /// <summary>
        /// When the file holds this task name, Nacti replaces it with the default NazevUlohy.
        /// </summary>
        public const string StaryNazevUlohy = "POHODA_ZALOHA_MDB";

        /// <summary>
        /// Full path of the INI file; PlnaCesta resolves relative paths in other settings against
        /// the folder of this file.
        /// </summary>
        public string Ini = VychoziIni;

        // zdroje: složka + volitelný název, který se propíše do podsložky v cíli
        public List<ZdrojZalohy> Zdroje = new List<ZdrojZalohy>();

        // cíle s volitelnou retencí pro ten cíl
        public List<CilZalohy> Cile = new List<CilZalohy>();
        public string Maska = "*.mdb";
        public bool Podslozky;

        public string OtevreneDB = "zalohovat";   // zalohovat = zazálohovat i otevřenou databázi, preskocit = vynechá se
        public string Komprese = "optimal";       // optimal / fastest
        // 0 = nemazat. Číslo = dny; přípona t = týdny, m = měsíce, r = roky
        public string UchovatDni = "0";

        public string Protokoly = "protokoly";
        public int UchovatProtokolyDni = 90;

        public string NazevUlohy = "POHODA_PAMICA_ZALOHA_MDB";
        /// <summary>
        /// Default run time is 23:30; Nacti only replaces it with a time of day below 24 hours.
        /// </summary>
        public TimeSpan Cas = new TimeSpan(23, 30, 0);
        public List<DayOfWeek> Dny = new List<DayOfWeek>();     // prázdný seznam = každý den
        public string Ucet = string.Empty;

        public Nastaveni() { }

        public static string VychoziSlozka
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Slozka); }
        }
        public static string VychoziIni { get { return Path.Combine(VychoziSlozka, SouborIni); } }
        public string IniSlozka { get { return Path.GetDirectoryName(Path.GetFullPath(Ini)); } }

        /// <summary>
        /// Expands environment variables, then trims whitespace and surrounding quotes, and joins
        /// relative paths to the INI folder. Example: with the INI in C:\ProgramData\POHODA-Zaloha,
        /// the value "protokoly" becomes C:\ProgramData\POHODA-Zaloha\protokoly.
        /// </summary>
        public string PlnaCesta(string p)
        {
            p = Environment.ExpandEnvironmentVariables((p ?? string.Empty).Trim().Trim('"'));
            // Returning early keeps an empty input empty instead of letting it resolve to the INI
            // folder itself.
            if (p == string.Empty) return string.Empty;
            if (!Path.IsPathRooted(p)) p = Path.Combine(IniSlozka, p);
            return Path.GetFullPath(p);
        }
        /// <summary>
        /// An empty Protokoly falls back to "protokoly", so the log folder always resolves to some
        /// path.
        /// </summary>
        public string SlozkaProtokolu { get { return PlnaCesta(string.IsNullOrEmpty(Protokoly) ? "protokoly" : Protokoly); } }

        // ---------------- načtení (formát shodný s skriptem v0.2 + nová sekce [Planovac]) ----------------
        public static Nastaveni Nacti(string ini)
        {
            Nastaveni n = new Nastaveni();
            n.Ini = Path.GetFullPath(ini);
            // A missing file still yields defaults, with Ini already made absolute, so a later
            // Uloz creates the file at that path.
            if (!File.Exists(n.Ini)) return n;

            // Keeps every value of a key, so repeated Zdroj or Cil lines all survive;
            // single-valued settings take only the first one through Hodnota.
            var h = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string r in File.ReadAllLines(n.Ini, Encoding.UTF8))
            {
                string ln = r.Trim();
                // Section headers are skipped, so a key is found no matter which section it sits
                // in.
                if (ln == string.Empty || ln.StartsWith(";") || ln.StartsWith("#") || ln.StartsWith("[")) continue;
                int i = ln.IndexOf('=');
                // Skips lines that have no '=' and lines where '=' comes first, since those have
                // an empty key.
                if (i < 1) continue;
                string k = ln.Substring(0, i).Trim(), v = ln.Substring(i + 1).Trim().Trim('"');
                // An empty value is dropped, so a line like "Maska =" leaves the default in place.
                if (v == string.Empty) continue;
                if (!h.ContainsKey(k)) h[k] = new List<string>();
                h[k].Add(v);
            }

            // Accepts Zdroj and Zdroj1 to Zdroj9 in any letter case; sources are added in that key
            // order, and in file order within each key.
            var klice = new List<string> { "zdroj" };
            for (int i = 1; i <= 9; i++) klice.Add("zdroj" + i);
            foreach (string k in klice)
                if (h.ContainsKey(k))
                    foreach (string v in h[k])
                    {
                        // The text before '|' is the path and the text after it is the subfolder
                        // name, cleaned by OcistiNazev; anything after a second '|' is ignored.
                        // Example: "D:\Data | POHODA" gives the path "D:\Data".
                        string[] p = v.Split('|');
                        n.Zdroje.Add(new ZdrojZalohy(p[0].Trim().Trim('"'), p.Length > 1 ? ZdrojZalohy.OcistiNazev(p[1]) : string.Empty));
                    }

            klice.Clear(); klice.Add("cil");
            for (int i = 1; i <= 9; i++) klice.Add("cil" + i);
            foreach (string k in klice)
                if (h.ContainsKey(k))
                    foreach (string v in h[k])
                    {
                        string[] p = v.Split('|');
                        // For targets the text after '|' is retention text and is not checked
                        // here; an invalid value only fails later, when Hranice throws.
                        n.Cile.Add(new CilZalohy(p[0].Trim().Trim('"'), p.Length > 1 ? p[1].Trim() : string.Empty));
                    }

            n.Maska = Hodnota(h, "Maska", n.Maska);
            // Only the exact value "1" turns subfolders on; any other value, such as "ano" or
            // "true", leaves them off.
            n.Podslozky = Hodnota(h, "Podslozky", "0") == "1";
            n.OtevreneDB = Hodnota(h, "OtevreneDB", n.OtevreneDB).ToLowerInvariant();
            n.Komprese = Hodnota(h, "Komprese", n.Komprese).ToLowerInvariant();
            // "rychla" is accepted as an alias and stored as "fastest".
            if (n.Komprese == "rychla") n.Komprese = "fastest";
            n.UchovatDni = Hodnota(h, "UchovatDni", n.UchovatDni);
            n.Protokoly = Hodnota(h, "Protokoly", n.Protokoly);
            int utp;
            if (int.TryParse(Hodnota(h, "UchovatProtokolyDni", "90"), out utp)) n.UchovatProtokolyDni = utp;
            n.NazevUlohy = Hodnota(h, "NazevUlohy", n.NazevUlohy);
            if (n.NazevUlohy.Equals(StaryNazevUlohy, StringComparison.OrdinalIgnoreCase))
                n.NazevUlohy = new Nastaveni().NazevUlohy;
            TimeSpan cas;
            // The time must lie within one day: "1.02:00" parses as 26 hours and is rejected, so
            // the default stays.
            if (TimeSpan.TryParse(Hodnota(h, "Cas", string.Empty), out cas) && cas >= TimeSpan.Zero && cas < TimeSpan.FromDays(1))
                n.Cas = cas;
            // Dny is either "denne" or a comma list of 0–6 that maps directly to DayOfWeek (0 =
            // Sunday). Example: "1,3,9,3" gives Monday and Wednesday, because 9 is out of range
            // and the second 3 is a duplicate.
            string dny = Hodnota(h, "Dny", "denne");
            if (!dny.Equals("denne", StringComparison.OrdinalIgnoreCase))
                foreach (string s in dny.Split(','))
                {
                    int d; if (int.TryParse(s.Trim(), out d) && d >= 0 && d <= 6 && !n.Dny.Contains((DayOfWeek)d)) n.Dny.Add((DayOfWeek)d);
                }
            // Listing all seven days means the same as an empty list, so Uloz writes "denne".
            if (n.Dny.Count == 7) n.Dny.Clear(); // vše = každý den
            n.Ucet = Hodnota(h, "Ucet", string.Empty);
            return n;
        }

        private static string Hodnota(Dictionary<string, List<string>> h, string k, string vychozi)
        {
            List<string> l; return h.TryGetValue(k, out l) && l.Count > 0 ? l[0] : vychozi;
        }

        /// <summary>
        /// Rebuilds the whole file from the current fields, so hand-written comments and unknown
        /// keys are not kept.
        /// </summary>
        public void Uloz()
        {
            Directory.CreateDirectory(IniSlozka);
            StringBuilder b = new StringBuilder();
            b.AppendLine("; PRIROTO s.r.o. - www.priroto.example");
            b.AppendLine("; Vytvořeno: " + Program.Nazev + " v" + Program.Verze + ", " + DateTime.Now.ToString("d. M. yyyy HH:mm"));
            b.AppendLine("; Nastavení se upravuje v okně POHODA-PAMICA-Zaloha.exe. Ruční úpravy jsou možné, okno je při uložení přepíše.");
            b.AppendLine("; Formát je shodný s pohoda-zaloha-mdb v0.2 (skript v PowerShellu), sekce [Planovac] je nová.");
            b.AppendLine();
            b.AppendLine("[Zalohovani]");
            b.AppendLine("; Datové složky POHODY / PAMICY - klíč Zdroj se může opakovat.");
            b.AppendLine("; Za svislítkem podsložka v cíli: <Cil>\\POHODA\\RRRR\\MM\\DD (od v0.3.3; skript v0.2 tenhle zápis nezná).");
            // Sources with a blank path are left out, and " | name" is added only when a name is
            // set, matching the split in Nacti.
            foreach (ZdrojZalohy z in Zdroje) if (z.Cesta.Trim() != string.Empty) b.AppendLine("Zdroj = " + z.Cesta.Trim() + (z.Nazev.Trim() != string.Empty ? " | " + z.Nazev.Trim() : string.Empty));
            b.AppendLine();
            b.AppendLine("; Kam se zálohuje. ZIP vznikne v prvním dostupném cíli a zkopíruje se do dalších.");
            b.AppendLine("; Za svislítkem retence: číslo = dny, s příponou t/m/r = týdny, měsíce, roky. 0 = nemazat.");
            foreach (CilZalohy c in Cile) if (c.Cesta.Trim() != string.Empty) b.AppendLine("Cil = " + c.Cesta.Trim() + (c.Retence.Trim() != string.Empty ? " | " + c.Retence.Trim() : string.Empty));
            b.AppendLine();
            b.AppendLine("Maska = " + Maska);
            b.AppendLine("Podslozky = " + (Podslozky ? "1" : "0"));
            b.AppendLine("; zalohovat = zazálohovat i otevřenou databázi s varováním, preskocit = vynechat");
            b.AppendLine("OtevreneDB = " + OtevreneDB);
            b.AppendLine("; optimal (menší) nebo fastest (rychlejší)");
            b.AppendLine("Komprese = " + Komprese);
            b.AppendLine("; Výchozí retence pro cíle bez vlastní hodnoty. 0 = nemazat");
            b.AppendLine("UchovatDni = " + UchovatDni);
            b.AppendLine("Protokoly = " + Protokoly);
            b.AppendLine("UchovatProtokolyDni = " + UchovatProtokolyDni);
            b.AppendLine();
            b.AppendLine("[Planovac]");
            b.AppendLine("NazevUlohy = " + NazevUlohy);
            // Writes hours and minutes only; any seconds are dropped on save.
            b.AppendLine("Cas = " + Cas.ToString("hh\\:mm"));
            List<string> d = new List<string>();
            foreach (DayOfWeek day in Dny) d.Add(((int)day).ToString());
            b.AppendLine("; denne, nebo čísla dnů 1=Po ... 6=So, 0=Ne");
            // An empty day list is written as "denne", which Nacti reads back as every day.
            b.AppendLine("Dny = " + (Dny.Count == 0 ? "denne" : string.Join(",", d.ToArray())));
            b.AppendLine("; Účet úlohy (heslo se neukládá, dostane ho jen Plánovač úloh)");
            b.AppendLine("Ucet = " + Ucet);
            // UTF8Encoding(true) writes a byte order mark; File.ReadAllLines with UTF-8 in Nacti
            // skips it.
            File.WriteAllText(Ini, b.ToString(), new UTF8Encoding(true));
        }

        /// <summary>Validní retence: celé číslo ≥ 0, volitelně s příponou d/t/m/r/y.</summary>
        public static bool RetencePlatna(string txt)
        {
            // Accepts for example "31", "13t", "3 m" or "2Y", and rejects negative numbers,
            // decimals and empty text.
            return ReRetence.IsMatch((txt ?? string.Empty).Trim());
        }

        /// <summary>Hraniční datum pro mazání: 0 = nikdy (null), 13t = před 13 týdny, 3m = před 3 měsíci.</summary>
        public static DateTime? Hranice(string txt, DateTime od)
        {
            // Lowercasing is needed because IgnoreCase only affects matching: the captured suffix
            // keeps its case, and the switch compares lowercase letters.
            Match m = ReRetence.Match((txt ?? string.Empty).Trim().ToLowerInvariant());
            if (!m.Success) throw new FormatException("neplatná retence '" + txt + "' (použijte např. 31, 13t, 3m, 3r)");
            // A digit string too large for int makes int.Parse throw OverflowException rather than
            // FormatException.
            int n = int.Parse(m.Groups[1].Value);
            if (n == 0) return null;
            // No suffix or "d" means days, "t" weeks, "m" calendar months and "r" or "y" years.
            // Example: "13t" subtracts 91 days from od.
            switch (m.Groups[2].Value)
            {
                case "t": return od.AddDays(-7 * n);
                case "m": return od.AddMonths(-n);
                case "r": case "y": return od.AddYears(-n);
                default: return od.AddDays(-n);
            }
        }

        /// <summary>
        /// Uses the target's own retention when one is set; otherwise it uses the global
        /// UchovatDni.
        /// </summary>
        public string RetenceCile(CilZalohy c) { return string.IsNullOrEmpty(c.Retence.Trim()) ? UchovatDni : c.Retence.Trim(); }

        /// <summary>Český popis retence pro hláška ("13t" -> "13 týdnů").</summary>
        public static string RetenceText(string txt)
        {
            // Invalid text is returned unchanged. The Czech plural depends on the number: 1, then
            // 2–4, then 5 and more. Examples: "13t" becomes "13 týdnů" and "3m" becomes "3
            // měsíce".
            Match m = ReRetence.Match((txt ?? string.Empty).Trim().ToLowerInvariant());
            if (!m.Success) return txt;
            int n = int.Parse(m.Groups[1].Value);
            if (n == 0) return "nemazat";
            switch (m.Groups[2].Value)
            {
                case "t": return n + (n == 1 ? " týden" : (n < 5 ? " týdny" : " týdnů"));
                case "m": return n + (n == 1 ? " měsíc" : (n < 5 ? " měsíce" : " měsíců"));
                case "r": case "y": return n + (n == 1 ? " rok" : (n < 5 ? " roky" : " let"));
                default: return n + (n == 1 ? " den" : (n < 5 ? " dny" : " dní"));
            }
        }
        /// <summary>
        /// Digits, optional whitespace, then at most one suffix letter, with nothing else before or
        /// after.
        /// </summary>
        private static readonly Regex ReRetence = new Regex(@"^(\d+)\s*([dtmry]?)$", RegexOptions.IgnoreCase);
    }

    // --------------------------- okno s průběhem a výsledkem -----------------
    public class OknoPrubeh : OknoPriroto
    {
        private const int Sirka = 860;
        private readonly Nastaveni n;
        private readonly bool zkouska;
        private RichTextBox vypis;
        private ProgressBar pruh;
        private Button bPrerusit, bProtokol, bZavrit;
        private Label lStav;
        private ZalohaMdb zaloha;
        /// <summary>
        /// Set from Start until Konec; the FormClosing handler cancels closing while it is true.
        /// </summary>
        private bool bezi;

        public OknoPrubeh(Nastaveni nastaveni, bool zkouska)
        {
            n = nastaveni; this.zkouska = zkouska;
            // Controls are laid out top to bottom by moving Y down after each one.
            Zacni(Sirka, zkouska
                ? "Zkouška nanečisto: vypíše, které databáze by se zálohovaly a které staré zálohy by se mazaly. Nic se nezapíše ani nesmaže."
                : "Záloha podle nastavení v hlavním okně, pod přihlášeným uživatelem. Protokol se ukládá do C:\\ProgramData\\POHODA-Zaloha\\protokoly.");
            this.Text = Program.Nazev + " v" + Program.Verze + " - " + (zkouska ? "zkouška nanečisto" : "záloha");

            lStav = new Label(); lStav.Font = Tucne; lStav.AutoSize = true; lStav.Location = new Point(Lx, Y);
            lStav.Text = zkouska ? "Zkouška nanečisto…" : "Zálohuji…";
            Controls.Add(lStav); Y += 24;

            vypis = new RichTextBox();
            vypis.Location = new Point(Lx, Y); vypis.Size = new Size(R - Lx, 380);
            vypis.ReadOnly = true; vypis.BackColor = Color.White; vypis.Font = new Font("Consolas", 9F);
            vypis.WordWrap = false; vypis.DetectUrls = false; vypis.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(vypis); Y += 388;

            pruh = new ProgressBar();
            pruh.Location = new Point(Lx, Y); pruh.Size = new Size(R - Lx, 10);
            pruh.Style = ProgressBarStyle.Marquee;
            Controls.Add(pruh); Y += 18;
            Linka();

            bProtokol = Tlacitko("Otevřít protokol", Lx, Y, 130); bProtokol.Enabled = false;
            bPrerusit = Tlacitko("Přerušit", R - 90 - 8 - 100, Y, 100);
            bZavrit = Tlacitko("Zavřít", R - 90, Y, 90); bZavrit.Enabled = false;
            Tip.SetToolTip(bPrerusit, "Dokončí rozpracovanou databázi a skončí.");
            // Notepad opens only if the run has set a log path and that file exists.
            bProtokol.Click += delegate { if (zaloha != null && zaloha.ProtokolCesta != null && File.Exists(zaloha.ProtokolCesta)) Process.Start("notepad.exe", "\"" + zaloha.ProtokolCesta + "\""); };
            // Only sets the cancel flag on the running ZalohaMdb and disables the button, so the
            // request is sent once.
            bPrerusit.Click += delegate { if (zaloha != null) { zaloha.Zrusit = true; bPrerusit.Enabled = false; lStav.Text = "Přerušuji po dokončení rozpracované databáze…"; } };
            bZavrit.Click += delegate { Close(); };
            Y += 32;
            Dokonci(Sirka);
            // Starting on Shown ensures the window handle exists before the worker calls
            // BeginInvoke.
            Shown += delegate { Start(); };
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (bezi) e.Cancel = true; };
        }

        /// <summary>
        /// The worker is a background thread, so it does not keep the process alive. An exception
        /// escaping Spust is logged and treated as exit code 1.
        /// </summary>
        private void Start()
        {
            bezi = true;
            zaloha = new ZalohaMdb(n, zkouska, new Zapisovac(Pridej));
            Thread w = new Thread(delegate()
            {
                int kod;
                try { kod = zaloha.Spust(); }
                catch (Exception ex) { Pridej("Neočekávaná chyba: " + ex.Message, "CHYBA"); kod = 1; }
                // BeginInvoke throws if the form handle is already gone; that exception is
                // swallowed so the thread can end quietly.
                try { BeginInvoke(new MethodInvoker(delegate { Konec(kod); })); } catch { }
            });
            w.IsBackground = true; w.Start();
        }

        private void Pridej(string text, string uroven)
        {
            // Calls from the worker are re-posted to the UI thread without waiting, so the backup
            // is never blocked by the log display.
            if (InvokeRequired) { try { BeginInvoke(new MethodInvoker(delegate { Pridej(text, uroven); })); } catch { } return; }
            Color c = Brand.Text;
            // CHYBA lines are red, POZOR amber, OK green, and all other levels gray.
            if (uroven == "CHYBA") c = Brand.Cervena;
            else if (uroven == "POZOR") c = Color.FromArgb(179, 107, 0);
            else if (uroven == "OK") c = Color.FromArgb(30, 123, 52);
            else c = Brand.Seda;
            // Moving the caret to the end before setting SelectionColor makes only the appended
            // line take the colour.
            vypis.SelectionStart = vypis.TextLength;
            vypis.SelectionColor = c;
            vypis.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + "\n");
            vypis.ScrollToCaret();
        }

        /// <summary>
        /// Runs on the UI thread. It stops the marquee, enables Close and enables the log button
        /// only if a log path was set.
        /// </summary>
        private void Konec(int kod)
        {
            bezi = false;
            pruh.Style = ProgressBarStyle.Continuous; pruh.Value = pruh.Maximum;
            bPrerusit.Enabled = false; bZavrit.Enabled = true;
            bProtokol.Enabled = zaloha.ProtokolCesta != null;
            // Code 0 means success, with Varovani choosing the warning text. The status texts
            // treat 2 as a settings error, 3 as another backup already running, and any other code
            // as finished with errors.
            switch (kod)
            {
                case 0:
                    lStav.Text = zkouska ? "Zkouška hotová – nic se nezapsalo."
                        : (zaloha.Varovani > 0 ? "Hotovo s varováním (viz žluté řádky)." : "Hotovo v pořádku.");
                    lStav.ForeColor = zaloha.Varovani > 0 ? Color.FromArgb(179, 107, 0) : Color.FromArgb(30, 123, 52);
                    break;
                case 2: lStav.Text = "Chyba v nastavení – nic se nezálohovalo."; lStav.ForeColor = Brand.Cervena; break;
                case 3: lStav.Text = "Jiná záloha právě běží (třeba úloha z Plánovače) – zkuste to za chvíli."; lStav.ForeColor = Brand.Cervena; break;
                default: lStav.Text = "Dokončeno s chybami (viz červené řádky)."; lStav.ForeColor = Brand.Cervena; break;
            }
            bZavrit.Focus();
        }
    }

}

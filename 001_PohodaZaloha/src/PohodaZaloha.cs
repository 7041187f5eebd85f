/*
 * Reads, holds and writes back the backup settings, and provides a window that sorts a folder of
 * dated files into year\month subfolders. Nastaveni.Nacti parses the INI file into fields, and
 * Uloz writes every field back in the same key format, so a save followed by a load returns the
 * same values. Retention texts such as "31" or "3m" are checked, turned into a cutoff date and
 * turned into Czech wording by three static helpers that share one regex. OknoRoztrid runs
 * Roztrid.Naplanuj (preview) and then Roztrid.Proved (sort) on background threads and posts the
 * results back to the UI thread with BeginInvoke. The plan from the last preview, the log path and
 * the busy flag are the state shared between the handlers, so a sort is only possible after a
 * preview that found files to move.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PohodaZaloha
{
    // Nastavení: soubor pohoda-zaloha-mdb.ini, výchozí umístění je ProgramData\POHODA-Zaloha.
    // Klíče Zdroj i Cil se mohou opakovat.
    public class Nastaveni
    {
        public const string Slozka = "POHODA-Zaloha";
        public const string SouborIni = "pohoda-zaloha-mdb.ini";

        // Starší název úlohy; při načtení se nahradí výchozím.
        public const string StaryNazevUlohy = "POHODA_ZALOHA_MDB";

        /// <summary>
        /// Filled by Nacti in key order: values of Zdroj first, then Zdroj1 to Zdroj9. Uloz writes
        /// them all back under the plain key.
        /// </summary>
        public List<ZdrojZalohy> Zdroje = new List<ZdrojZalohy>();
        public List<CilZalohy> Cile = new List<CilZalohy>();
        public string Maska = "*.mdb";
        public bool Podslozky;
        public string OtevreneDB = "zalohovat";
        public string Komprese = "optimal";
        /// <summary>
        /// Holds a retention text, not only a number. It is the default for targets that have no
        /// retention of their own (see RetenceCile) and is parsed by Hranice.
        /// </summary>
        public string UchovatDni = "0";
        public string Protokoly = "protokoly";
        public int UchovatProtokolyDni = 90;
        public string NazevUlohy = "POHODA_PAMICA_ZALOHA_MDB";
        /// <summary>
        /// Nacti replaces this default only with a value from zero up to, but not including, 24
        /// hours.
        /// </summary>
        public TimeSpan Cas = new TimeSpan(23, 30, 0);
        /// <summary>
        /// An empty list means every day. Nacti clears a list that has all seven days so that this
        /// rule holds.
        /// </summary>
        public List<DayOfWeek> Dny = new List<DayOfWeek>();
        public string Ucet = string.Empty;
        /// <summary>
        /// Relative paths from the file resolve against this file's folder (IniSlozka), so Ini must
        /// be set before PlnaCesta is used.
        /// </summary>
        public string Ini = VychoziIni;

        public static string VychoziSlozka
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Slozka); }
        }
        public static string VychoziIni
        {
            get { return Path.Combine(VychoziSlozka, SouborIni); }
        }
        public string IniSlozka
        {
            get { return Path.GetDirectoryName(Path.GetFullPath(Ini)); }
        }
        public string PlnaCesta(string p)
        {
            // Null becomes empty, surrounding whitespace and quotes are removed, and %VARIABLES%
            // are expanded. For example, "protokoly" with the INI in folder D becomes the full
            // path D\protokoly.
            p = Environment.ExpandEnvironmentVariables((p ?? string.Empty).Trim().Trim('"'));
            if (p == string.Empty) return string.Empty;
            if (!Path.IsPathRooted(p)) p = Path.Combine(IniSlozka, p);
            return Path.GetFullPath(p);
        }
        /// <summary>
        /// An empty Protokoly falls back to a "protokoly" folder next to the INI file.
        /// </summary>
        public string SlozkaProtokolu { get { return PlnaCesta(string.IsNullOrEmpty(Protokoly) ? "protokoly" : Protokoly); } }

        public static Nastaveni Nacti(string ini)
        {
            Nastaveni n = new Nastaveni();
            n.Ini = Path.GetFullPath(ini);
            // A missing file gives the defaults, with Ini already set to the full path so that a
            // later Uloz creates the file there.
            if (!File.Exists(n.Ini)) return n;
            // Keys are compared without case. Every value is kept in file order so that repeated
            // keys survive; single-valued keys use only the first value (see Hodnota).
            Dictionary<string, List<string>> hodnoty = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string radek in File.ReadAllLines(n.Ini, Encoding.UTF8))
            {
                string r = radek.Trim();
                // Section headers are skipped, so keys from all sections share one namespace.
                if (r == string.Empty || r.StartsWith(";") || r.StartsWith("#") || r.StartsWith("[")) continue;
                int i = r.IndexOf('=');
                // i < 1 skips lines without '=' and lines whose key would be empty ('=' in the
                // first position).
                if (i < 1) continue;
                string klic = r.Substring(0, i).Trim();
                // The split happens at the first '=', so a value may itself contain '='.
                string hodnota = r.Substring(i + 1).Trim().Trim('"');
                // An empty value is dropped, so "Ucet =" leaves the default as if the key were
                // absent.
                if (hodnota == string.Empty) continue;
                if (!hodnoty.ContainsKey(klic)) hodnoty[klic] = new List<string>();
                hodnoty[klic].Add(hodnota);
            }
            List<string> klice = new List<string>();
            // Only "zdroj" and "zdroj1" to "zdroj9" are read. A key such as "zdroj10" is ignored.
            klice.Add("zdroj"); for (int i = 1; i <= 9; i++) klice.Add("zdroj" + i);
            foreach (string klic in klice)
            {
                if (!hodnoty.ContainsKey(klic)) continue;
                foreach (string s in hodnoty[klic])
                {
                    // The format is "path | name". The name is cleaned by ZdrojZalohy.OcistiNazev,
                    // and any text after a second '|' is ignored.
                    string[] c = s.Split('|');
                    n.Zdroje.Add(new ZdrojZalohy(c[0].Trim().Trim('"'), c.Length > 1 ? ZdrojZalohy.OcistiNazev(c[1]) : string.Empty));
                }
            }
            klice.Clear(); klice.Add("cil"); for (int i = 1; i <= 9; i++) klice.Add("cil" + i);
            foreach (string klic in klice)
            {
                if (!hodnoty.ContainsKey(klic)) continue;
                foreach (string s in hodnoty[klic])
                {
                    string[] c = s.Split('|');
                    // The part after '|' is the target's retention text. It is not validated here;
                    // Hranice throws on bad text later.
                    n.Cile.Add(new CilZalohy(c[0].Trim().Trim('"'), c.Length > 1 ? c[1].Trim() : string.Empty));
                }
            }
            n.Maska = Hodnota(hodnoty, "Maska", n.Maska);
            // Only the exact text "1" turns subfolders on.
            n.Podslozky = Hodnota(hodnoty, "Podslozky", "0") == "1";
            n.OtevreneDB = Hodnota(hodnoty, "OtevreneDB", n.OtevreneDB).ToLowerInvariant();
            n.Komprese = Hodnota(hodnoty, "Komprese", n.Komprese).ToLowerInvariant();
            // The Czech alias "rychla" maps to "fastest". Any other value is kept as written.
            if (n.Komprese == "rychla") n.Komprese = "fastest";
            n.UchovatDni = Hodnota(hodnoty, "UchovatDni", n.UchovatDni);
            n.Protokoly = Hodnota(hodnoty, "Protokoly", n.Protokoly);
            int pr;
            // A value that is not a number keeps 90.
            if (int.TryParse(Hodnota(hodnoty, "UchovatProtokolyDni", "90"), out pr)) n.UchovatProtokolyDni = pr;
            n.NazevUlohy = Hodnota(hodnoty, "NazevUlohy", n.NazevUlohy);
            // The old task name is replaced by the current default, taken from a new instance so
            // it comes from one place.
            if (n.NazevUlohy.Equals(StaryNazevUlohy, StringComparison.OrdinalIgnoreCase)) n.NazevUlohy = new Nastaveni().NazevUlohy;
            TimeSpan cas;
            // "23:30" is accepted. "1.02:00" parses as 26 hours and is rejected by the
            // under-one-day check, so the default stays.
            if (TimeSpan.TryParse(Hodnota(hodnoty, "Cas", string.Empty), out cas) && cas >= TimeSpan.Zero && cas < TimeSpan.FromDays(1)) n.Cas = cas;
            string denne = Hodnota(hodnoty, "Dny", "denne");
            // "denne" in any letter case means every day and leaves Dny empty.
            if (!denne.Equals("denne", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string d in denne.Split(','))
                {
                    int v;
                    // Accepts 0 to 6 with 0 = Sunday and skips duplicates and invalid items. If
                    // every item is invalid, Dny stays empty, which also means every day.
                    if (int.TryParse(d.Trim(), out v) && v >= (int)DayOfWeek.Sunday && v <= (int)DayOfWeek.Saturday && !n.Dny.Contains((DayOfWeek)v)) n.Dny.Add((DayOfWeek)v);
                }
            }
            if (n.Dny.Count == 7) n.Dny.Clear(); // všech sedm = denne
            n.Ucet = Hodnota(hodnoty, "Ucet", string.Empty);
            return n;
        }
        static string Hodnota(Dictionary<string, List<string>> h, string k, string vychozi)
        {
            List<string> v;
            // When a key repeats, the first occurrence wins.
            return h.TryGetValue(k, out v) && v.Count > 0 ? v[0] : vychozi;
        }

        public void Uloz()
        {
            // The folder must exist before WriteAllText.
            Directory.CreateDirectory(IniSlozka);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("; Vzorova firma s.r.o. - www.vzorova-firma.example");
            sb.AppendLine("; Vytvořeno: " + Program.Nazev + " v" + Program.Verze + ", " + DateTime.Now.ToString("d. M. yyyy HH:mm"));
            sb.AppendLine("; Nastavení se upravuje v okně POHODA-PAMICA-Zaloha.exe. Ruční úpravy jsou možné, okno je při uložení přepíše.");
            sb.AppendLine("; Formát je shodný s pohoda-zaloha-mdb v0.2 (skript v PowerShellu), sekce [Planovac] je nová.");
            sb.AppendLine();
            sb.AppendLine("[Zalohovani]");
            sb.AppendLine("; Datové složky POHODY / PAMICY - klíč Zdroj se může opakovat.");
            sb.AppendLine("; Za svislítkem podsložka v cíli: <Cil>\\POHODA\\RRRR\\MM\\DD (od v0.3.3; skript v0.2 tenhle zápis nezná).");
            // Sources with a blank path are dropped. The name is added after " | " only when it is
            // not empty, matching how Nacti splits the line.
            foreach (ZdrojZalohy z in Zdroje)
                if (z.Cesta.Trim() != string.Empty)
                    sb.AppendLine("Zdroj = " + z.Cesta.Trim() + (z.Nazev.Trim() != string.Empty ? " | " + z.Nazev.Trim() : string.Empty));
            sb.AppendLine();
            sb.AppendLine("; Kam se zálohuje. ZIP vznikne v prvním dostupném cíli a zkopíruje se do dalších.");
            sb.AppendLine("; Za svislítkem retence: číslo = dny, s příponou t/m/r = týdny, měsíce, roky. 0 = nemazat.");
            foreach (CilZalohy c in Cile)
                if (c.Cesta.Trim() != string.Empty)
                    sb.AppendLine("Cil = " + c.Cesta.Trim() + (c.Retence.Trim() != string.Empty ? " | " + c.Retence.Trim() : string.Empty));
            sb.AppendLine();
            sb.AppendLine("Maska = " + Maska);
            sb.AppendLine("Podslozky = " + (Podslozky ? "1" : "0"));
            sb.AppendLine("; zalohovat = zazálohovat i otevřenou databázi s varováním, preskocit = vynechat");
            sb.AppendLine("OtevreneDB = " + OtevreneDB);
            sb.AppendLine("; optimal (menší) nebo fastest (rychlejší)");
            sb.AppendLine("Komprese = " + Komprese);
            sb.AppendLine("; Výchozí retence pro cíle bez vlastní hodnoty. 0 = nemazat");
            sb.AppendLine("UchovatDni = " + UchovatDni);
            sb.AppendLine("Protokoly = " + Protokoly);
            sb.AppendLine("UchovatProtokolyDni = " + UchovatProtokolyDni);
            sb.AppendLine();
            sb.AppendLine("[Planovac]");
            sb.AppendLine("NazevUlohy = " + NazevUlohy);
            // The colon must be escaped in a custom TimeSpan format; the output is, for example,
            // "23:30", which Nacti parses back.
            sb.AppendLine("Cas = " + Cas.ToString("hh\\:mm"));
            List<string> dny = new List<string>();
            foreach (DayOfWeek d in Dny) dny.Add(((int)d).ToString());
            sb.AppendLine("; denne, nebo čísla dnů 1=Po ... 6=So, 0=Ne");
            // Days are written as numbers, and an empty list as "denne", so the result loads back
            // into the same list.
            sb.AppendLine("Dny = " + (Dny.Count == 0 ? "denne" : string.Join(",", dny.ToArray())));
            sb.AppendLine("; Účet úlohy (heslo se neukládá, dostane ho jen Plánovač úloh)");
            sb.AppendLine("Ucet = " + Ucet);
            // The file is written as UTF-8 with a byte-order mark and replaced as a whole.
            File.WriteAllText(Ini, sb.ToString(), new UTF8Encoding(true));
        }

        // Retence: číslo + volitelná přípona d/t/m/r/y: dny, týdny, měsíce, roky
        private static readonly Regex ReRetence = new Regex(@"^(\d+)\s*([dtmry]?)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// The text must be digits, optional whitespace and at most one suffix letter, in any case.
        /// "3 m" and "12T" match; "-3", "3mm" and "" do not. Callers can check with this method
        /// before Hranice would throw.
        /// </summary>
        public static bool RetencePlatna(string txt) { return ReRetence.IsMatch((txt ?? string.Empty).Trim()); }
        // Hranice mazání z textu retence; null = nemazat
        public static DateTime? Hranice(string txt, DateTime od)
        {
            // Lower-casing lets the switch below match "T", "M", "R" and "Y" too.
            Match m = ReRetence.Match((txt ?? string.Empty).Trim().ToLowerInvariant());
            if (!m.Success) throw new FormatException("neplatná retence '" + txt + "' (použijte např. 31, 13t, 3m, 3r)");
            int n = int.Parse(m.Groups[1].Value);
            // Zero with any unit means "never delete" and gives null.
            if (n == 0) return null;
            switch (m.Groups[2].Value)
            {
                // Example: "13t" from 2024-03-31 gives 2023-12-31 (91 days back).
                case "t": return od.AddDays(-7 * n);
                // AddMonths keeps the day when it can and otherwise moves to the last day of the
                // shorter month; one month back from the 31st of a month that follows a 30-day
                // month lands on the 30th.
                case "m": return od.AddMonths(-n);
                case "r": case "y": return od.AddYears(-n);
                // "d" or no suffix means days: "31" gives od minus 31 days.
                default: return od.AddDays(-n);
            }
        }
        // Retence pro cíl: vlastní, jinak ze sekce [Zalohovani]
        public string RetenceCile(CilZalohy c) { return string.IsNullOrEmpty(c.Retence.Trim()) ? UchovatDni : c.Retence.Trim(); }
        // Text retence: 31t = 31 týdnů, 3m = 3 měsíce, 3r = 3 roky, 31 = 31 dní, 0 = nemazat
        public static string RetenceText(string txt)
        {
            Match m = ReRetence.Match((txt ?? string.Empty).Trim().ToLowerInvariant());
            // Unlike Hranice, invalid text is returned unchanged instead of throwing, so it can be
            // shown as the user typed it.
            if (!m.Success) return txt;
            int n = int.Parse(m.Groups[1].Value);
            if (n == 0) return "nemazat";
            switch (m.Groups[2].Value)
            {
                // Czech plural forms: 1 is singular, 2–4 take one form and 5 or more take another.
                // "3t" gives "3 týdny" and "12t" gives "12 týdnů". Zero was handled above.
                case "t": return n + (n == 1 ? " týden" : n < 5 ? " týdny" : " týdnů");
                case "m": return n + (n == 1 ? " měsíc" : n < 5 ? " měsíce" : " měsíců");
                case "r": case "y": return n + (n == 1 ? " rok" : n < 5 ? " roky" : " let");
                default: return n + (n == 1 ? " den" : n < 5 ? " dny" : " dní");
            }
        }
    }

    public class OknoRoztrid : OknoPriroto
    {
        const int Sirka = 760;
        TextBox tbSlozka;
        ListView lv;
        Label lPresun, lNaMiste, lBezData, lJine, lStav;
        ProgressBar pruh;
        Button bNahled, bTridit, bProtokol, bZavrit;
        /// <summary>
        /// The result of the last successful preview. It is null after an error or after the folder
        /// text changes, and Tridit needs it to hold at least one move.
        /// </summary>
        PlanTrideni plan;
        /// <summary>
        /// Path of the last sort's log. It enables the "Otevřít protokol" button.
        /// </summary>
        string posledniProtokol;
        /// <summary>
        /// True while a background thread runs. It disables the controls through Zavislosti and
        /// cancels closing the window.
        /// </summary>
        bool bezi;

        public OknoRoztrid(string slozka)
        {
            Zacni(Sirka, "Roztřídí soubory podle data na začátku názvu (RRMMDD nebo RRRRMMDD, např. 230601_2307_…zip) do podsložek rok\\měsíc. Přetřídí i soubory, které leží ve špatném měsíci. Nic nepřepisuje a každý přesun zapíše do protokolu ve složce.");
            Sekce("Kterou složku roztřídit");
            Popisek("Složka:", Lx, Y);
            tbSlozka = Pole(90, Y, R - 48 - 110 - 90);
            Button bVybrat = TlacitkoSlozka(tbSlozka, R - 48 - 104, Y);
            Tip.SetToolTip(bVybrat, "Vybrat složku se zálohami – náhled se pak udělá sám.");
            bNahled = Tlacitko("Náhled", R - 100, Y, 100);
            Tip.SetToolTip(tbSlozka, "Sem patří složka se zálohami, která se má roztřídit.\nMůžete ji napsat, vybrat tlačítkem … nebo přetáhnout myší do okna či na Roztrid-Zalohy.exe.");
            // Enter starts the preview. SuppressKeyPress stops the key from also reaching the text
            // box.
            tbSlozka.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Nahled(); } };
            Tip.SetToolTip(bNahled, "Projde složku a ukáže, co a kam by se přesunulo. Nic nemění.");
            bNahled.Click += (a, b) => Nahled();
            SlozkaVybrana = t => { Nahled(); };
            // Editing the path discards the plan, so a sort can never run on a preview of another
            // folder.
            tbSlozka.TextChanged += (a, b) => { plan = null; Zavislosti(); };

            Y += 36;
            Sekce("Náhled");
            // Remembers the top of the list so the progress bar is placed under the list, whatever
            // height the summary column on the right takes.
            int radky = Y;
            lv = new ListView();
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.GridLines = true;
            lv.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lv.Location = new Point(Lx, Y);
            lv.Size = new Size(300, 230);
            lv.Columns.Add("Rok\\měsíc", 130);
            lv.Columns.Add("Souborů k přesunu", 140, HorizontalAlignment.Right);
            Controls.Add(lv);

            int x2 = Lx + 300 + 20;
            lPresun = Souhrn("K přesunu:", x2, Y, true);
            Y += 28;
            lNaMiste = Souhrn("Už na správném místě:", x2, Y, false);
            Y += 28;
            lBezData = Souhrn("Bez data v názvu (zůstanou):", x2, Y, false);
            Y += 28;
            lJine = Souhrn("Jiné podsložky v letech (nechám):", x2, Y, false);
            Y += 40;
            lStav = new Label();
            lStav.Location = new Point(x2, Y);
            lStav.Size = new Size(R - x2, 100);
            lStav.ForeColor = Brand.Seda;
            lStav.Text = "Vyberte složku a klikněte na Náhled.";
            Controls.Add(lStav);
            Y = radky + lv.Height + 8;
            pruh = new ProgressBar();
            pruh.Location = new Point(Lx, Y);
            pruh.Size = new Size(R - Lx, 10);
            Controls.Add(pruh);
            Y += 18;

            Poznamka("Třídí soubory v kořeni složky a v existujících složkách roku (2024) a měsíce (2024\\03). Jiné podsložky a soubory bez data nemění. Když v cíli už soubor se stejným jménem je, nechá ho na místě (KONFLIKT v protokolu).", 2);
            Linka();
            bProtokol = Tlacitko("Otevřít protokol", Lx, Y, 130);
            bZavrit = Tlacitko("Zavřít", R - 90, Y, 90);
            bTridit = HlavniTlacitko("Roztřídit", R - 90 - 8 - 130, Y, 130);
            // Notepad opens only if the log file still exists.
            bProtokol.Click += (a, b) => { if (posledniProtokol != null && File.Exists(posledniProtokol)) Process.Start("notepad.exe", "\"" + posledniProtokol + "\""); };
            bTridit.Click += (a, b) => Tridit();
            bZavrit.Click += (a, b) => Close();
            CancelButton = bZavrit;
            Y += 32;
            Dokonci(Sirka);

            // Přetažení složky myší
            AllowDrop = true;
            // Only file drops are accepted. DragDrop then uses the first dropped item, and only if
            // it is a folder.
            DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            DragDrop += (s, e) =>
            {
                string[] p = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (p != null && p.Length > 0 && Directory.Exists(p[0])) { tbSlozka.Text = p[0]; Nahled(); }
            };
            // Closing is refused while a preview or sort is running, so the worker never posts to
            // a closed form.
            FormClosing += (s, e) => { if (bezi) e.Cancel = true; };
            StavVlevo.Text = "Přetáhněte složku do okna, nebo ji vyberte tlačítkem …";
            // A folder passed in is previewed on Shown, so the window is visible before the scan
            // starts.
            if (!string.IsNullOrEmpty(slozka)) { tbSlozka.Text = slozka; Shown += (a, b) => Nahled(); }
            Zavislosti();
        }

        /// <summary>
        /// Adds a caption and a right-aligned value label at the right edge, and returns the value
        /// label. It shows "–" until a preview fills it.
        /// </summary>
        Label Souhrn(string text, int x, int y, bool tucne)
        {
            Popisek(text, x, y);
            Label v = new Label();
            v.Text = "–";
            v.AutoSize = false;
            v.TextAlign = ContentAlignment.MiddleRight;
            v.Location = new Point(R - 90, y + 2);
            v.Size = new Size(90, 20);
            if (tucne) v.Font = Tucne;
            Controls.Add(v);
            return v;
        }

        /// <summary>
        /// Derives every button's state from bezi, plan and posledniProtokol. Call it after any
        /// change to those fields.
        /// </summary>
        void Zavislosti()
        {
            bTridit.Enabled = !bezi && plan != null && plan.Presuny.Count > 0;
            bNahled.Enabled = !bezi;
            tbSlozka.Enabled = !bezi;
            bProtokol.Enabled = posledniProtokol != null;
            bZavrit.Enabled = !bezi;
        }

        void Nahled()
        {
            // Quotes are trimmed because pasted paths often carry them.
            string slozka = tbSlozka.Text.Trim().Trim('"');
            if (!Directory.Exists(slozka)) { Chyba("Složka neexistuje: " + slozka); return; }
            bezi = true;
            Zavislosti();
            lStav.Text = "Procházím soubory…";
            pruh.Style = ProgressBarStyle.Marquee;
            lv.Items.Clear();
            // Naplanuj runs off the UI thread and any exception is reduced to its message. The
            // result is posted back with BeginInvoke, and the empty catch drops the post if the
            // form's handle is gone.
            Thread vlakno = new Thread(delegate()
            {
                PlanTrideni p = null; string chyba = null;
                try { p = Roztrid.Naplanuj(slozka); } catch (Exception e) { chyba = e.Message; }
                try { BeginInvoke((MethodInvoker)delegate { PoNahledu(p, chyba); }); } catch { }
            });
            vlakno.IsBackground = true;
            vlakno.Start();
        }

        void PoNahledu(PlanTrideni p, string chyba)
        {
            // bezi is cleared first so that both the error path and the success path re-enable the
            // controls. On error p is null, so plan becomes null and sorting stays off.
            bezi = false;
            pruh.Style = ProgressBarStyle.Continuous;
            pruh.Value = 0;
            plan = p;
            if (chyba != null)
            {
                lStav.Text = "Chyba: " + chyba;
                lStav.ForeColor = Brand.Cervena;
                Zavislosti();
                return;
            }
            lv.BeginUpdate();
            // One row per year\month target with its file count.
            foreach (KeyValuePair<string, int> m in p.PodleMesicu())
                lv.Items.Add(new ListViewItem(new string[] { m.Key, m.Value.ToString("N0") }));
            lv.EndUpdate();
            lPresun.Text = p.Presuny.Count.ToString("N0");
            lNaMiste.Text = p.NaMiste.ToString("N0");
            lBezData.Text = p.BezData.Count.ToString("N0");
            lJine.Text = p.JineSlozky.Count.ToString("N0");
            // Green text signals that nothing needs moving.
            lStav.ForeColor = p.Presuny.Count > 0 ? Brand.Text : Color.FromArgb(30, 123, 52);
            lStav.Text = p.Presuny.Count > 0 ? "Zkontrolujte náhled a klikněte na Roztřídit." : "Není co přesouvat – vše je roztříděné.";
            StavVlevo.Text = "Složka: " + p.Koren;
            Zavislosti();
        }

        void Tridit()
        {
            if (plan == null || plan.Presuny.Count == 0) return;
            // Nothing moves unless the user confirms the count and the folder.
            if (!Dotaz(string.Format("Přesunout {0:N0} souborů do podsložek rok\\měsíc ve složce\n{1}?\n\nNic se nepřepíše, každý přesun se zapíše do protokolu.", plan.Presuny.Count, plan.Koren))) return;
            bezi = true;
            Zavislosti();
            pruh.Style = ProgressBarStyle.Continuous;
            pruh.Minimum = 0;
            pruh.Maximum = plan.Presuny.Count;
            pruh.Value = 0;
            lStav.ForeColor = Brand.Text;
            lStav.Text = "Přesouvám…";
            // The worker gets a local copy of the confirmed plan, so it is not affected by later
            // changes to the field.
            PlanTrideni p = plan;
            Thread vlakno = new Thread(delegate()
            {
                VysledekTrideni v = null; string chyba = null;
                try
                {
                    v = Roztrid.Proved(p, delegate(int hotovo, int celkem)
                    {
                        // The callback runs on the worker thread, so every update is posted to the
                        // UI thread. Math.Min keeps Value within Maximum, which ProgressBar would
                        // otherwise reject with an exception.
                        try { BeginInvoke((MethodInvoker)delegate { pruh.Value = Math.Min(pruh.Maximum, hotovo); lStav.Text = string.Format("Přesouvám… {0:N0} / {1:N0}", hotovo, celkem); }); } catch { }
                    });
                }
                catch (Exception e) { chyba = e.Message; }
                try { BeginInvoke((MethodInvoker)delegate { PoTrideni(v, chyba); }); } catch { }
            });
            vlakno.IsBackground = true;
            vlakno.Start();
        }

        void PoTrideni(VysledekTrideni v, string chyba)
        {
            bezi = false;
            // On failure the log path stays as it was and only the error is shown.
            if (chyba != null) { Zavislosti(); Chyba("Třídění se nepodařilo: " + chyba); return; }
            posledniProtokol = v.Protokol;
            string zprava = string.Format("Přesunuto: {0:N0}\nKonflikty (stejné jméno v cíli, nechány na místě): {1:N0}\nChyby: {2:N0}\nTrvání: {3:hh\\:mm\\:ss}\n\nProtokol: {4}",
                v.Presunuto, v.Konflikty, v.Chyby, v.Trvani, v.Protokol);
            Zavislosti();
            // Any conflict or error turns the summary into an error dialog instead of an info
            // dialog.
            if (v.Chyby > 0 || v.Konflikty > 0) Chyba(zprava); else Info(zprava);
            // plan still holds the sorted plan here because the new preview has not run yet.
            if (Dotaz("Otevřít roztříděnou složku v Průzkumníku?")) Otevri(plan.Koren);
            // A fresh preview replaces plan and the counts with the folder's new state.
            Nahled();
        }
    }
}

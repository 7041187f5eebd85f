/*
 * A Windows Forms window edits the backup settings for MDB databases and acts on them. The
 * constructor builds the controls in Postav and then fills them in Nacti/DoOkna; that order
 * matters because DoOkna writes into controls that Postav creates. Every action reads the window
 * back through ZOkna into a new Nastaveni, checks it with Zkontroluj, and then either opens
 * OknoPrubeh for a dry run or real backup, or saves the INI and registers a scheduled task through
 * Planovac. The field puvodni carries the values the window cannot show into each rebuilt
 * Nastaveni. The folder search runs on a background thread and returns its result to the UI thread
 * with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PohodaZaloha
{
    /// <summary>
    /// Okno pro zálohování databází POHODA a PAMICA (MDB): nastavení, zkouška nanečisto, okamžitá záloha,
    /// registrace úlohy v Plánovači Windows, ruční převzetí INI, stav úlohy.
    /// </summary>
    public class OknoZaloha : OknoPriroto
    {
        /// <summary>
        /// Form width passed both to Zacni at the start of the layout and to Dokonci at its end.
        /// </summary>
        private const int Sirka = 840;
        /// <summary>
        /// Settings are always saved to this path, whichever file they were read from; it is fixed
        /// when the window is constructed.
        /// </summary>
        private readonly string iniCesta;
        /// <summary>
        /// Last loaded or saved settings, set by DoOkna and after a successful Uloz. ZOkna copies
        /// sources and targets past the third, plus UchovatDni and Protokoly, from it, so it must
        /// be set before ZOkna runs; the constructor ensures this through Nacti.
        /// </summary>
        private Nastaveni puvodni;

        /// <summary>
        /// Parallel rows indexed 0 to 2: zdroj[i] pairs with podslozka[i], and cil[i] pairs with
        /// drzet[i] and jednotka[i].
        /// </summary>
        private readonly TextBox[] zdroj = new TextBox[3], podslozka = new TextBox[3], cil = new TextBox[3];
        private readonly NumericUpDown[] drzet = new NumericUpDown[3];
        private readonly ComboBox[] jednotka = new ComboBox[3];

        private CheckBox chkPodslozky, chkRegistrovat;
        private TextBox tbMaska, tbUcet, tbHeslo, tbUloha;
        private ComboBox cbOtevrene, cbKomprese;
        private NumericUpDown numProtokoly;
        private DateTimePicker dtCas;
        private RadioButton rbDenne, rbVeDny;
        private readonly CheckBox[] chkDen = new CheckBox[7];
        /// <summary>
        /// Jednotky and Pripony are parallel: the unit combo index picks the suffix written to the
        /// INI, and days carry no suffix. So 5 days becomes "5" and 2 weeks becomes "2t";
        /// RetenceDoOkna performs the reverse mapping.
        /// </summary>
        private static readonly string[] Jednotky = { "dní", "týdnů", "měsíců", "let" };
        private static readonly string[] Pripony = { "", "t", "m", "r" };
        /// <summary>
        /// Monday-first order shared with TydenText and chkDen, so index i means the same day in
        /// all three arrays.
        /// </summary>
        private static readonly DayOfWeek[] Tyden = { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };
        private static readonly string[] TydenText = { "Po", "Út", "St", "Čt", "Pá", "So", "Ne" };

        public OknoZaloha(string ini)
        {
            // An empty argument falls back to the default INI; any other value is made absolute,
            // so the path comparisons in Nacti and the /ini: argument of the task both use a full
            // path.
            iniCesta = string.IsNullOrEmpty(ini) ? Nastaveni.VychoziIni : Path.GetFullPath(ini);
            Postav();
            Nacti();
        }

        private void Postav()
        {
            Zacni(Sirka, "Záloha databází POHODY a PAMICY (MDB): každá databáze do vlastního ZIPu ve složce rok\\měsíc\\den, kopie do dalších cílů, úklid starých záloh pro každý cíl zvlášť a úloha pro Plánovač. Nic se neinstaluje, nastavení leží v ProgramData.");
            {
                // Pressing this button searches with rucne set to true, so the results are always
                // reported in a dialog.
                Button b = Tlacitko("Najít POHODU a PAMICU", R - 200, Y - 3, 200);
                Tip.SetToolTip(b, "Prohledá registr, instalaci POHODY a obvyklá umístění a doplní složky,\nve kterých opravdu leží databáze účetních jednotek (<IČO>_<rok>.mdb).");
                b.Click += delegate { NajdiPohodu(true); };
            }

            Sekce("Datové složky POHODY a PAMICY (zdroje)");
            string[] popis = { "1. zdroj:", "2. zdroj (nepovinný):", "3. zdroj (nepovinný):" };
            // The layout runs from right to left: the 128 px subfolder field sits at the right
            // edge, its label 66 px before it, the 40 px folder button ends 8 px before the label,
            // and the source field fills the space up to 6 px before the button.
            int x2 = R - 128, x3 = x2 - 66, poleDo = x3 - 8 - 40;
            for (int i = 0; i < 3; i++)
            {
                Popisek(popis[i], Lx, Y);
                zdroj[i] = Pole(Px, Y, poleDo - 6 - Px);
                TlacitkoSlozka(zdroj[i], poleDo, Y);
                Popisek("do složky:", x3, Y);
                podslozka[i] = Pole(x2, Y, 128);
                Tip.SetToolTip(zdroj[i], "Složka, kde leží databáze (*.mdb), např. C:\\DATA\\POHODA\\Data nebo C:\\ProgramData\\STORMWARE\\PAMICA\\Data.");
                Tip.SetToolTip(podslozka[i], "Podsložka v každém cíli: <cíl>\\POHODA\\RRRR\\MM\\DD.\nDoplní se sama podle cesty (POHODA / PAMICA), jde přepsat. Prázdné = rovnou do RRRR\\MM\\DD.");
                // The for-loop variable is shared by every iteration, so each handler needs its
                // own copy; without it, every handler would see the value 3.
                int idx = i;
                // The subfolder name is derived from the path only while it is empty, so a name
                // the user typed, or one filled earlier, is not overwritten by later path edits.
                zdroj[i].TextChanged += delegate {
                    if (podslozka[idx].Text.Trim() == string.Empty && zdroj[idx].Text.Trim() != string.Empty)
                        podslozka[idx].Text = ZdrojZalohy.NazevPodleCesty(zdroj[idx].Text);
                };
                Y += 30;
            }
            chkPodslozky = Zatrzitko("Procházet i podsložky", Px, Y);
            Popisek("Maska:", 350, Y);
            tbMaska = Pole(400, Y, 80);
            Tip.SetToolTip(tbMaska, "Které soubory se zálohují, výchozí *.mdb.");
            Popisek("Otevřená databáze:", 505, Y);
            cbOtevrene = Vyber(625, Y, R - 625, "zálohovat s varováním", "přeskočit");
            Tip.SetToolTip(cbOtevrene, "Když vedle MDB leží zámek .ldb, má POHODA databázi otevřenou.\nZáloha pak nemusí být konzistentní – nejlepší je zálohovat mimo pracovní dobu.");
            Y += 34;

            Sekce("Cíle záloh");
            string[] popisC = { "1. cíl:", "2. cíl (nepovinný):", "3. cíl (nepovinný):" };
            // Target rows use the same right-to-left layout: unit combo, 56 px number, label,
            // folder button, then the path field.
            int xJ = R - 80, xD = xJ - 6 - 56, xNum = xD - 44, poleDoC = xNum - 8 - 40;
            for (int i = 0; i < 3; i++)
            {
                Popisek(popisC[i], Lx, Y);
                cil[i] = Pole(Px, Y, poleDoC - 6 - Px);
                TlacitkoSlozka(cil[i], poleDoC, Y);
                Popisek("držet:", xNum, Y);
                // The range is 0 to 999 with a default of 0, which means backups in this target
                // are never deleted.
                drzet[i] = Cislo(xD, Y, 56, 0, 999, 0);
                jednotka[i] = Vyber(xJ, Y, 80, Jednotky);
                Tip.SetToolTip(drzet[i], "Jak dlouho se zálohy v tomto cíli drží. 0 = nemazat nikdy.");
                cil[i].TextChanged += delegate { Zavislosti(); };
                drzet[i].ValueChanged += delegate { Zavislosti(); };
                // KeyUp is handled as well because typed digits are not in Value until the control
                // validates; Zavislosti therefore also parses Text.
                drzet[i].KeyUp += delegate { Zavislosti(); };
                Y += 30;
            }
            Poznamka("Každý zdroj má v cíli svou složku: <cíl>\\POHODA\\RRRR\\MM\\DD, <cíl>\\PAMICA\\RRRR\\MM\\DD. ZIP vznikne v prvním dostupném cíli a zkopíruje se do dalších. Držet 0 = nemazat; maže se jen soubory se jménem zálohy. V úloze Plánovače jen místní disky nebo UNC cesty (\\\\NAS\\Zalohy), ne namapovaná písmena.", 3);

            Popisek("Komprese:", Lx, Y);
            cbKomprese = Vyber(Px, Y, 170, "menší (optimal)", "rychlejší (fastest)");
            Popisek("Protokoly držet dní:", 380, Y);
            // Log retention ranges from 0 to 3650 days, with a default of 90.
            numProtokoly = Cislo(505, Y, 60, 0, 3650, 90);
            Tip.SetToolTip(numProtokoly, "Protokoly se ukládají do C:\\ProgramData\\POHODA-Zaloha\\protokoly. 0 = nemazat.");
            Y += 36;

            Sekce("Spouštění");
            Popisek("Čas spuštění:", Lx, Y);
            dtCas = new DateTimePicker();
            dtCas.Format = DateTimePickerFormat.Custom;
            // Only the hour and minute matter; ZOkna drops the date part and the seconds.
            dtCas.CustomFormat = "HH:mm";
            dtCas.ShowUpDown = true;
            dtCas.Location = new Point(Px, Y);
            dtCas.Width = 80;
            Controls.Add(dtCas);

            rbDenne = new RadioButton();
            rbDenne.Text = "Denně";
            rbDenne.AutoSize = false; rbDenne.Size = new Size(70, 22); rbDenne.Location = new Point(270, Y + 1);
            rbVeDny = new RadioButton();
            rbVeDny.Text = "Ve dny:";
            rbVeDny.AutoSize = false; rbVeDny.Size = new Size(80, 22); rbVeDny.Location = new Point(348, Y + 1);
            Controls.Add(rbDenne); Controls.Add(rbVeDny);
            // The two radio buttons always switch together, so one handler on rbVeDny covers both.
            rbVeDny.CheckedChanged += delegate { Zavislosti(); };

            for (int i = 0; i < 7; i++)
                chkDen[i] = Zatrzitko(TydenText[i], 440 + i * 52, Y);
            Y += 32;

            Popisek("Spouštět jako účet:", Lx, Y);
            tbUcet = Pole(Px, Y, 220);
            Popisek("Heslo:", 406, Y);
            tbHeslo = Pole(454, Y, 200);
            tbHeslo.UseSystemPasswordChar = true;
            Tip.SetToolTip(tbUcet, "Např. DOMENA\\Administrator nebo SERVER\\Uzivatel. Účet musí číst datové složky POHODY a zapisovat do všech cílů.");
            Tip.SetToolTip(tbHeslo, "Heslo dostane jen Plánovač úloh, program ho nikam neukládá.\nPo změně hesla účtu je potřeba úlohu uložit znovu s novým heslem – jinak se přestane spouštět, aniž by to hlásila.");
            Y += 30;
            Poznamka("Heslo dostane jen Plánovač úloh, program ho neukládá. S heslem úloha běží i bez přihlášení; bez hesla jen, když je účet přihlášený. Po změně hesla účtu úlohu uložte znovu – jinak se potichu přestane spouštět.", 2);

            Sekce("Úloha");
            Popisek("Název úlohy:", Lx, Y);
            tbUloha = Pole(Px, Y, 260);
            chkRegistrovat = Zatrzitko("Při uložení zaregistrovat v Plánovači (přepíše stejnojmennou)", 446, Y);
            Y += 34;

            {
                int xx = Lx;
                Button bZkouska = Tlacitko("Zkouška nanečisto", xx, Y, 130); xx += 136;
                Button bTed = Tlacitko("Zálohovat nyní", xx, Y, 115); xx += 121;
                Button bStav = Tlacitko("Stav úlohy", xx, Y, 95); xx += 101;
                Button bSpustit = Tlacitko("Spustit úlohu", xx, Y, 105); xx += 111;
                Button bProt = Tlacitko("Otevřít protokoly", xx, Y, 125); xx += 131;
                Button bRoz = Tlacitko("Roztřídit zálohy…", xx, Y, 130);
                Tip.SetToolTip(bZkouska, "Vypíše, co by se zálohovalo a mazalo. Nic nezapíše.");
                Tip.SetToolTip(bTed, "Zálohuje hned podle nastavení v okně (pod přihlášeným uživatelem).");
                Tip.SetToolTip(bStav, "Poslední a příští běh úlohy a výsledek posledního běhu.");
                Tip.SetToolTip(bSpustit, "Spustí uloženou úlohu v Plánovači hned – ověří účet, heslo a práva.");
                Tip.SetToolTip(bRoz, "Otevře Roztrid-Zalohy.exe – roztřídí starší zálohy do složek rok\\měsíc.");
                bZkouska.Click += delegate { Spust(true); };
                bTed.Click += delegate { Spust(false); };
                bStav.Click += delegate { UkazStav(); };
                bSpustit.Click += delegate { SpustUlohu(); };
                bProt.Click += delegate { OtevriProtokoly(); };
                bRoz.Click += delegate { Roztridit(); };
            }
            Y += 34;

            Poznamka("Postup: Zkouška nanečisto → Zálohovat nyní → zkontrolovat protokol → Uložit nastavení → Spustit úlohu. Ráno po prvním nočním běhu: Stav úlohy – dnešní datum posledního běhu a výsledek 0x0.", 2);

            Linka();
            Button bIni = Tlacitko("Načíst INI…", Lx, Y, 110);
            Tip.SetToolTip(bIni, "Převzít nastavení z pohoda-zaloha-mdb.ini skriptu v0.2 (nebo jiného INI).");
            bIni.Click += delegate { NactiCiziIni(); };
            Button bZavrit = Tlacitko("Zavřít", R - 90, Y, 90);
            Button bUloz = HlavniTlacitko("Uložit nastavení", R - 90 - 8 - 150, Y, 150);
            bZavrit.Click += delegate { Close(); };
            bUloz.Click += delegate { Uloz(); };
            // No accept button, so Enter does not press Save while the user is typing; Escape is
            // mapped to Close.
            AcceptButton = null;
            CancelButton = bZavrit;
            Y += 32;

            Dokonci(Sirka);
            // On first display the selection and focus are cleared. Only when all three sources
            // are empty does a silent search start (rucne false); it reports by dialog only if it
            // finds more than one folder.
            Shown += delegate {
                zdroj[0].Select(0, 0);
                ActiveControl = null;
                if (zdroj[0].Text.Trim() == string.Empty && zdroj[1].Text.Trim() == string.Empty && zdroj[2].Text.Trim() == string.Empty)
                    NajdiPohodu(false);
            };
        }

        // ------------------------------------------------------------- hledání

        private void NajdiPohodu(bool rucne)
        {
            // The wait cursor is reset in PoNalezeni, which the search thread always schedules,
            // even after a failure.
            Cursor = Cursors.WaitCursor;
            StavVlevo.Text = "Hledám datové složky POHODY a PAMICY…";
            // Any exception from Najdi becomes an empty list, so PoNalezeni still runs and
            // restores the cursor. A failing BeginInvoke, for example once the window has closed,
            // just drops the result. As a background thread it does not keep the process alive.
            Thread t = new Thread(delegate () {
                List<NalezenaSlozka> nalez;
                try { nalez = HledaniPohody.Najdi(); } catch { nalez = new List<NalezenaSlozka>(); }
                try { BeginInvoke(new MethodInvoker(delegate { PoNalezeni(nalez, rucne); })); } catch { }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs on the UI thread and merges the found folders into the empty source rows.
        /// </summary>
        private void PoNalezeni(List<NalezenaSlozka> nalez, bool rucne)
        {
            Cursor = Cursors.Default;
            if (nalez.Count == 0)
            {
                StavVlevo.Text = "Datová složka POHODY se nenašla – vyberte ji tlačítkem …";
                if (rucne)
                    Info("Datovou složku POHODY se na tomto počítači nepodařilo najít.\n\n" +
                        "Vyberte ji ručně tlačítkem … – je to složka, kde leží soubory <IČO>_<rok>.mdb.\n" +
                        "V POHODĚ ji najdete v nabídce Databáze → Otevřít, sloupec s cestou k souboru.");
                return;
            }
            List<string> doplneno = new List<string>();
            // A folder already entered, compared case-insensitively with the box's trailing
            // backslash removed, is skipped; any other folder takes the first empty row. For
            // example, with rows "C:\DATA\POHODA\Data\" and empty, a find of C:\DATA\POHODA\Data
            // is skipped and a second find goes into row 2. Once no row is free, a folder is only
            // listed.
            foreach (NalezenaSlozka n in nalez)
            {
                bool uz = false;
                foreach (TextBox box in zdroj)
                    if (string.Equals(box.Text.Trim().TrimEnd('\\'), n.Cesta, StringComparison.OrdinalIgnoreCase)) uz = true;
                if (uz) continue;
                foreach (TextBox box in zdroj)
                    if (box.Text.Trim() == string.Empty)
                    {
                        int i = Array.IndexOf(zdroj, box);
                        // The subfolder is set before the path so the zdroj TextChanged handler
                        // sees a non-empty name and leaves it alone. The program name chooses
                        // PAMICA or POHODA; otherwise the name is derived from the path.
                        podslozka[i].Text = n.Program.StartsWith("PAMICA") ? "PAMICA" : (n.Program.StartsWith("POHODA") ? "POHODA" : ZdrojZalohy.NazevPodleCesty(n.Cesta));
                        box.Text = n.Cesta;
                        doplneno.Add(n.Cesta);
                        break;
                    }
            }
            List<string> seznam = new List<string>();
            foreach (NalezenaSlozka n in nalez)
                seznam.Add("• " + n.ToString());
            if (doplneno.Count > 0)
            {
                StavVlevo.Text = "Doplněno automaticky: " + doplneno[0] + (doplneno.Count > 1 ? " a další" : "") + " – zkontrolujte a uložte";
                // In the automatic search, a single filled folder is reported only in the status
                // bar.
                if (rucne || nalez.Count > 1)
                    Info("Nalezené datové složky:\n" + string.Join("\n", seznam.ToArray()) + "\n\nDoplněno do prázdných řádků zdrojů. Zkontrolujte je a uložte nastavení.");
            }
            else if (rucne)
                Info("Nalezené datové složky:\n" + string.Join("\n", seznam.ToArray()) + "\n\nVšechny už jsou zadané (nebo nejsou volné řádky).");
            else
                StavVlevo.Text = "Nastavení: " + iniCesta;
        }

        // ------------------------------------------------------------- závislosti

        private void Zavislosti()
        {
            // A retention value is editable only when its target is filled, and the unit only when
            // retention is above 0, since 0 means never delete. Text is checked as well as Value
            // because of the typing delay described at the KeyUp handler.
            for (int i = 0; i < 3; i++)
            {
                bool cilVyplnen = cil[i].Text.Trim() != string.Empty;
                drzet[i].Enabled = cilVyplnen;
                decimal d;
                bool drzi = drzet[i].Value > 0 || decimal.TryParse(drzet[i].Text, out d) && d > 0;
                jednotka[i].Enabled = cilVyplnen && drzi;
            }
            // The day boxes are active only in "Ve dny" mode.
            foreach (CheckBox c in chkDen)
                c.Enabled = rbVeDny.Checked;
        }

        // ------------------------------------------------------------- nastavení <-> okno

        private void Nacti()
        {
            // Chooses which INI to read; the save target stays iniCesta either way.
            string zdrojIni = iniCesta;
            if (!File.Exists(iniCesta))
            {
                // Bez vlastního je okno naplněné z INI vedle programu – uloží se ale jen do iniCesta, toho vedle programu se netkne.
                string vedle = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), Nastaveni.SouborIni);
                if (File.Exists(vedle) && !string.Equals(vedle, iniCesta, StringComparison.OrdinalIgnoreCase))
                    zdrojIni = vedle;
            }
            Nastaveni n = Nastaveni.Nacti(zdrojIni);
            // Redirects saving to iniCesta even when the values came from the INI next to the
            // executable.
            n.Ini = iniCesta;
            if (string.IsNullOrEmpty(n.Ucet))
                n.Ucet = Environment.UserDomainName + "\\" + Environment.UserName;
            DoOkna(n);
            if (zdrojIni != iniCesta)
                StavVlevo.Text = "Převzato z " + zdrojIni + " – uloží se do " + iniCesta;
            else
                StavVlevo.Text = File.Exists(iniCesta) ? "Nastavení: " + iniCesta : "Nové nastavení – uloží se do " + iniCesta;
        }

        private void DoOkna(Nastaveni n)
        {
            // Recorded so that ZOkna can carry over the entries and values the window does not
            // show.
            puvodni = n;
            for (int i = 0; i < 3; i++)
            {
                // The name is set before the path for the same reason as in PoNalezeni; a stored
                // empty name is then derived from the path.
                podslozka[i].Text = i < n.Zdroje.Count ? n.Zdroje[i].Nazev : string.Empty;
                zdroj[i].Text = i < n.Zdroje.Count ? n.Zdroje[i].Cesta : string.Empty;
                if (i < n.Zdroje.Count && podslozka[i].Text == string.Empty)
                    podslozka[i].Text = ZdrojZalohy.NazevPodleCesty(n.Zdroje[i].Cesta);
                if (i < n.Cile.Count)
                {
                    cil[i].Text = n.Cile[i].Cesta;
                    RetenceDoOkna(n.RetenceCile(n.Cile[i]), i);
                }
                else
                {
                    cil[i].Text = string.Empty;
                    drzet[i].Value = 0;
                    jednotka[i].SelectedIndex = 0;
                }
            }
            // Only rows 0 to 2 are shown; ZOkna appends the rest from puvodni unchanged.
            if (n.Zdroje.Count > 3 || n.Cile.Count > 3)
                Info("Nastavení obsahuje víc než 3 zdroje nebo cíle. Okno ukazuje první tři, ostatní se při uložení zachovají beze změny.");

            chkPodslozky.Checked = n.Podslozky;
            tbMaska.Text = n.Maska;
            // Any stored value other than "preskocit" shows as the first option, and the same
            // applies to "fastest" for compression.
            cbOtevrene.SelectedIndex = n.OtevreneDB == "preskocit" ? 1 : 0;
            cbKomprese.SelectedIndex = n.Komprese == "fastest" ? 1 : 0;
            // Clamped because setting NumericUpDown.Value outside its Minimum and Maximum throws
            // ArgumentOutOfRangeException.
            numProtokoly.Value = Math.Max(0, Math.Min(3650, n.UchovatProtokolyDni));
            dtCas.Value = DateTime.Today + n.Cas;
            // An empty day list means daily. All seven boxes are then checked, so switching to "Ve
            // dny" starts with a full week.
            rbDenne.Checked = n.Dny.Count == 0;
            rbVeDny.Checked = n.Dny.Count > 0;
            for (int i = 0; i < 7; i++)
                chkDen[i].Checked = n.Dny.Count == 0 || n.Dny.Contains(Tyden[i]);
            tbUcet.Text = n.Ucet;
            tbUloha.Text = n.NazevUlohy;
            // Registration is checked on every load, whatever was used last time.
            chkRegistrovat.Checked = true;
            Zavislosti();
        }

        private void RetenceDoOkna(string txt, int i)
        {
            // Accepts digits plus an optional unit letter, in any case and with optional spaces:
            // no letter or d gives days, t weeks, m months, and r or y years. For example, "14"
            // gives 14 days, "2T" gives 2 weeks and "1 y" gives 1 year; text that does not match,
            // such as "-3", shows as 0 (never delete). The number is capped at 999.
            Match m = Regex.Match((txt ?? string.Empty).Trim().ToLowerInvariant(), @"^(\d+)\s*([dtmry]?)$");
            int cislo = 0, je = 0;
            if (m.Success)
            {
                cislo = Math.Min(999, int.Parse(m.Groups[1].Value));
                string p = m.Groups[2].Value;
                je = (p == "t") ? 1 : (p == "m") ? 2 : (p == "r" || p == "y") ? 3 : 0;
            }
            drzet[i].Value = cislo;
            jednotka[i].SelectedIndex = je;
        }

        /// <summary>
        /// Builds a new Nastaveni from the controls. Empty rows are skipped, so the positions close
        /// up: with row 1 empty and row 2 filled, row 2 becomes Zdroje[0].
        /// </summary>
        private Nastaveni ZOkna()
        {
            Nastaveni n = new Nastaveni();
            n.Ini = iniCesta;
            for (int i = 0; i < 3; i++)
                if (zdroj[i].Text.Trim() != string.Empty)
                    n.Zdroje.Add(new ZdrojZalohy(zdroj[i].Text.Trim(), ZdrojZalohy.OcistiNazev(podslozka[i].Text)));
            for (int i = 3; i < puvodni.Zdroje.Count; i++)
                n.Zdroje.Add(puvodni.Zdroje[i]);
            for (int i = 0; i < 3; i++)
            {
                if (cil[i].Text.Trim() == string.Empty) continue;
                int cislo = (int)drzet[i].Value;
                // 0 is written as "0" whatever the unit; any other value is the number plus its
                // suffix, so 3 months becomes "3m".
                n.Cile.Add(new CilZalohy(cil[i].Text.Trim(), cislo == 0 ? "0" : cislo + Pripony[jednotka[i].SelectedIndex]));
            }
            for (int i = 3; i < puvodni.Cile.Count; i++)
                n.Cile.Add(puvodni.Cile[i]);

            n.Podslozky = chkPodslozky.Checked;
            // An empty mask falls back to *.mdb.
            n.Maska = tbMaska.Text.Trim() == string.Empty ? "*.mdb" : tbMaska.Text.Trim();
            n.OtevreneDB = cbOtevrene.SelectedIndex == 1 ? "preskocit" : "zalohovat";
            n.Komprese = cbKomprese.SelectedIndex == 1 ? "fastest" : "optimal";
            // The window has no fields for these two values, so they come from puvodni.
            n.UchovatDni = puvodni.UchovatDni;
            n.Protokoly = puvodni.Protokoly;
            n.UchovatProtokolyDni = (int)numProtokoly.Value;
            n.Cas = new TimeSpan(dtCas.Value.Hour, dtCas.Value.Minute, 0);
            if (rbVeDny.Checked)
                for (int i = 0; i < 7; i++)
                    if (chkDen[i].Checked) n.Dny.Add(Tyden[i]);
            // Seven checked days are stored as an empty list, the same as Denně. "Ve dny" with no
            // day checked also yields an empty list, and Zkontroluj rejects that case through
            // AnyDen.
            if (n.Dny.Count == 7) n.Dny.Clear();

            n.Ucet = tbUcet.Text.Trim();
            n.NazevUlohy = tbUloha.Text.Trim();
            return n;
        }

        /// <summary>
        /// Returns the first problem as a message, or null when the settings can be used.
        /// </summary>
        private string Zkontroluj(Nastaveni n)
        {
            if (n.Zdroje.Count == 0) return "Vyplňte aspoň jednu datovou složku POHODY.";
            if (n.Cile.Count == 0) return "Vyplňte aspoň jeden cíl záloh.";
            foreach (ZdrojZalohy z in n.Zdroje)
                foreach (CilZalohy c in n.Cile)
                    if (string.Equals(n.PlnaCesta(z.Cesta).TrimEnd('\\'), n.PlnaCesta(c.Cesta).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        return "Cíl záloh nesmí být stejná složka jako datová složka POHODY: " + c.Cesta;
            if (rbVeDny.Checked && !AnyDen()) return "Vyberte aspoň jeden den spuštění.";
            return null;
        }

        /// <summary>
        /// Warns when a target's last folder already has a source's subfolder name. For example,
        /// target D:\Zalohy\POHODA with subfolder POHODA would put backups in
        /// D:\Zalohy\POHODA\POHODA\RRRR\MM\DD, so D:\Zalohy is suggested instead. Sources with an
        /// empty name are ignored; null means there is nothing to warn about.
        /// </summary>
        private string DvojitaSlozka(Nastaveni n)
        {
            List<string> s = new List<string>();
            foreach (CilZalohy c in n.Cile)
            {
                string slozka = Path.GetFileName(c.Cesta.Trim().TrimEnd('\\'));
                foreach (ZdrojZalohy z in n.Zdroje)
                    if (z.Nazev != string.Empty && slozka.Equals(z.Nazev, StringComparison.OrdinalIgnoreCase))
                    {
                        string nadrazena = Path.GetDirectoryName(c.Cesta.Trim().TrimEnd('\\'));
                        s.Add("• Cíl " + c.Cesta + " už končí složkou " + z.Nazev + " – zálohy budou v " + Path.Combine(c.Cesta.Trim().TrimEnd('\\'), z.Nazev)
                            + "\\RRRR\\MM\\DD." + (string.IsNullOrEmpty(nadrazena) ? "" : "\n   Doporučuji jako cíl " + nadrazena + " – program si složky " + z.Nazev + " a PAMICA založí sám."));
                    }
            }
            return s.Count == 0 ? null : string.Join("\n", s.ToArray());
        }

        /// <summary>
        /// Reads the checkboxes directly, because ZOkna turns an empty selection into the daily
        /// empty list.
        /// </summary>
        private bool AnyDen()
        {
            foreach (CheckBox c in chkDen)
                if (c.Checked) return true;
            return false;
        }

        // ------------------------------------------------------------- akce

        private void Spust(bool zkouska)
        {
            // Uses the current window values, not the saved ones. A double-folder warning can be
            // confirmed, but a Zkontroluj error stops the run; the progress window is modal and is
            // disposed afterwards.
            Nastaveni n = ZOkna();
            string chyba = Zkontroluj(n);
            if (chyba != null) { Chyba(chyba); return; }
            string dvojita = DvojitaSlozka(n);
            if (dvojita != null && !Dotaz(dvojita + "\n\nPokračovat s tímto cílem?")) return;
            using (OknoPrubeh ok = new OknoPrubeh(n, zkouska))
                ok.ShowDialog(this);
        }

        /// <summary>
        /// Order: read, validate, run checks that apply only to registration, save the INI, record
        /// puvodni, write the XML copy, and only then register, so a failed registration still
        /// leaves the settings saved.
        /// </summary>
        private void Uloz()
        {
            Nastaveni n = ZOkna();
            string chyba = Zkontroluj(n);
            if (chyba != null) { Chyba(chyba); return; }

            if (chkRegistrovat.Checked)
            {
                // The name must not be empty and must not contain \ / : * ? " < > |.
                if (n.NazevUlohy == string.Empty || Regex.IsMatch(n.NazevUlohy, @"[\\/:*?""<>|]"))
                { Chyba("Název úlohy je prázdný nebo obsahuje nepovolené znaky."); return; }
                if (n.Ucet == string.Empty) { Chyba("Vyplňte účet, pod kterým má úloha běžet."); return; }
                string d = DvojitaSlozka(n);
                if (d != null && !Dotaz(d + "\n\nPřesto uložit?")) return;
                string pl = VarovaniProPlanovac(n);
                if (pl != null && !Dotaz(pl + "\n\nPřesto uložit a zaregistrovat?")) return;
                if (tbHeslo.Text == string.Empty && !Dotaz(
                    "Heslo není vyplněné – úloha poběží jen tehdy, když je účet " + n.Ucet + " přihlášený.\n\nNa serveru, kde se nikdo nepřihlašuje, vyplňte heslo. Pokračovat bez hesla?"))
                    return;
            }

            // On a failed save, neither puvodni nor the scheduler is touched.
            try { n.Uloz(); }
            catch (Exception e) { Chyba("Nastavení se nepodařilo uložit do " + n.Ini + ":\n" + e.Message); return; }
            puvodni = n;
            StavVlevo.Text = "Uloženo: " + n.Ini + " (" + DateTime.Now.ToString("HH:mm") + ")";

            string exe = Application.ExecutablePath;
            bool heslo = tbHeslo.Text != string.Empty;
            // The task starts this executable with /auto and the quoted INI path; heslo tells Xml
            // whether a password will be supplied.
            string xml = Planovac.Xml(exe, "/auto /ini:\"" + n.Ini + "\"", n.Cas, n.Dny, n.Ucet, heslo, Program.Nazev + " v" + Program.Verze + " – záloha databází POHODY (" + Planovac.PopisPlanu(n.Cas, n.Dny) + "). Autor s.r.o. - www.autor.example");
            // The copy lies next to the INI as uloha-<task name>.xml, written as UTF-16
            // (Encoding.Unicode).
            string soubor = Path.Combine(n.IniSlozka, "uloha-" + n.NazevUlohy + ".xml");
            // The XML copy is optional, so a write failure does not stop saving; the messages then
            // do not offer the file for a manual import.
            bool zapsano = false;
            try { File.WriteAllText(soubor, xml, Encoding.Unicode); zapsano = true; } catch { /* definice je jen pomocná kopie */ }

            if (!chkRegistrovat.Checked)
            {
                Info("Nastavení uloženo:\n" + n.Ini + (zapsano ? "\n\nDefinice úlohy pro ruční import do Plánovače:\n" + soubor : "\n\nDefinici úlohy se nepodařilo zapsat do " + soubor + "."));
                return;
            }

            bool chybaPrava;
            string err = Planovac.Registruj(n.NazevUlohy, xml, n.Ucet, tbHeslo.Text, out chybaPrava);
            // The password is cleared after every registration attempt, successful or not, which
            // is why the admin restart asks for it again.
            tbHeslo.Text = string.Empty;

            if (err == null)
            {
                // Offered only after a successful registration, so a failure never leaves the
                // machine without a task.
                SmazStarouUlohu(n.NazevUlohy);
                Info("Nastavení uloženo a úloha \"" + n.NazevUlohy + "\" zaregistrována: " + Planovac.PopisPlanu(n.Cas, n.Dny) + ", účet " + n.Ucet
                    + (heslo ? "." : " (bez hesla – jen při přihlášení).")
                    + "\n\nDoporučení: tlačítkem Spustit úlohu ji teď jednou spusťte a ve Stavu úlohy zkontrolujte výsledek 0x0.");
                return;
            }
            // A permission failure without administrator rights offers a restart as administrator
            // with the same INI; this window closes only when the restart reports success.
            if (chybaPrava && !Planovac.JeSpravce())
            {
                if (Dotaz(err + "\n\nNastavení je uložené. Spustit program znovu jako správce a úlohu uložit tam? (Heslo bude potřeba zadat znovu.)"))
                    if (Planovac.RestartJakoSpravce("/ini:\"" + n.Ini + "\"")) Close();
                return;
            }
            Chyba("Nastavení je uložené, ale úloha se nezaregistrovala:\n" + err + (zapsano ? "\n\nDefinici úlohy lze naimportovat ručně v Plánovači úloh (Importovat úlohu):\n" + soubor : string.Empty));
        }

        /// <summary>
        /// Removes only the task named StaryNazevUlohy, and only when the new task has a different
        /// name, the old one exists, its command contains POHODA-Zaloha.exe and the user confirms;
        /// any error text from Smaz is shown.
        /// </summary>
        private void SmazStarouUlohu(string novy)
        {
            // Starší verze měla úlohu POHODA_ZALOHA_MDB, která spouštěla "POHODA-Zaloha.exe".
            if (novy.Equals(Nastaveni.StaryNazevUlohy, StringComparison.OrdinalIgnoreCase)) return;
            StavUlohy s = Planovac.Stav(Nastaveni.StaryNazevUlohy);
            if (!s.Existuje || s.Prikaz.IndexOf("POHODA-Zaloha.exe", StringComparison.OrdinalIgnoreCase) < 0) return;
            if (!Dotaz("V Plánovači zůstala úloha \"POHODA_ZALOHA_MDB\" ze starší verze (" + s.Prikaz.Trim() + ").\nVedle nové úlohy by zálohovala podruhé. Smazat ji?")) return;
            string e = Planovac.Smaz(Nastaveni.StaryNazevUlohy);
            if (e != null) Chyba(e);
        }

        /// <summary>Varování, která platí pro Plánovač, ne pro ruční spuštění (síťový disk bez mapování, běh ze Stažených souborů).</summary>
        private string VarovaniProPlanovac(Nastaveni n)
        {
            // Sources and targets are checked alike. UNC paths pass; a drive of type Network
            // produces a warning. A path whose drive cannot be examined is skipped by the empty
            // catch, so it never blocks saving.
            List<string> v = new List<string>();
            List<string> cesty = new List<string>();
            foreach (ZdrojZalohy z in n.Zdroje) cesty.Add(z.Cesta);
            foreach (CilZalohy c in n.Cile) cesty.Add(c.Cesta);
            foreach (string surova in cesty)
                try
                {
                    string cesta = n.PlnaCesta(surova);
                    if (cesta.StartsWith(@"\\")) continue; // UNC je ta správná cesta
                    DriveInfo info = new DriveInfo(Path.GetPathRoot(cesta));
                    if (info.DriveType == DriveType.Network)
                        v.Add("• " + surova + " je namapovaný síťový disk – úloha bez přihlášeného uživatele ho neuvidí. Použijte UNC cestu (\\\\SERVER\\Sdileni\\…).");
                }
                catch { }
            // The comparison is done in lower case against the Downloads folder names and the temp
            // path.
            string ja = Application.ExecutablePath.ToLowerInvariant();
            if (ja.Contains("\\downloads\\") || ja.Contains("\\stažené soubory\\") || ja.StartsWith(Path.GetTempPath().ToLowerInvariant()))
                v.Add("• Program běží ze Stažených souborů nebo z TEMP. Úloha na něj bude ukazovat – přesuňte ho nejdřív na trvalé místo (např. C:\\DATA\\POHODA-Zaloha).");
            return v.Count == 0 ? null : string.Join("\n", v.ToArray());
        }

        /// <summary>
        /// Queries the task named in the field, which can differ from the saved name.
        /// </summary>
        private void UkazStav()
        {
            string jmeno = tbUloha.Text.Trim();
            StavUlohy s = Planovac.Stav(jmeno);
            if (s.Chyba != null) { Chyba("Stav úlohy se nepodařilo zjistit: " + s.Chyba); return; }
            if (!s.Existuje) { Info("Úloha \"" + jmeno + "\" v Plánovači není. Uložte nastavení se zaškrtnutou registrací."); return; }
            string text = "Úloha: " + jmeno + (s.Povolena ? "" : "  (ZAKÁZANÁ)")
                + "\nStav: " + s.StavText
                + "\nÚčet: " + s.Ucet
                + "\nPoslední běh: " + (s.PosledniBeh.HasValue ? s.PosledniBeh.Value.ToString("d. M. yyyy HH:mm") : "zatím neproběhla")
                + "\nVýsledek: " + s.VysledekText
                + "\nPříští běh: " + (s.PristiBeh.HasValue ? s.PristiBeh.Value.ToString("d. M. yyyy HH:mm") : "–")
                + "\nSpouští: " + s.Prikaz;

            List<string> pozor = new List<string>();
            if (!s.Povolena) pozor.Add("Úloha je zakázaná – nespouští se.");
            // A run that ended with a result other than 0 or 267009 is reported as a problem.
            if (s.PosledniBeh.HasValue && s.PosledniVysledek != 0 && s.PosledniVysledek != 267009)
                pozor.Add("Poslední běh neskončil v pořádku – podívejte se do protokolu.");
            if (s.PosledniBeh.HasValue && s.PristiBeh.HasValue)
            {
                Nastaveni n = ZOkna();
                // The stale-run limit follows the window's day selection, not the task's: 1.5 days
                // when daily and 8 days otherwise. A last run 2 days ago therefore warns for a
                // daily plan but not for a plan on chosen days.
                double limit = n.Dny.Count == 0 ? 1.5 : 8;
                if ((DateTime.Now - s.PosledniBeh.Value).TotalDays > limit)
                    pozor.Add("Poslední běh je starší, než by měl být. Úloha se nejspíš nespouští – typicky po změně hesla účtu. Uložte nastavení znovu s aktuálním heslem.");
            }
            if (!s.PosledniBeh.HasValue) pozor.Add("Úloha ještě neproběhla. Ověřte ji tlačítkem Spustit úlohu.");
            // The registered command must contain this executable's path, compared
            // case-insensitively.
            if (s.Prikaz.IndexOf(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) < 0)
                pozor.Add("Úloha spouští jiný program než tento (" + Application.ExecutablePath + "). Uložte nastavení znovu.");

            // Any warning turns the whole report into an error dialog.
            if (pozor.Count > 0)
                Chyba(text + "\n\nPOZOR:\n• " + string.Join("\n• ", pozor.ToArray()));
            else
                Info(text + "\n\nV pořádku.");
        }

        /// <summary>
        /// Existence is checked first so that a missing task gets the hint to register it;
        /// SpustHned returns error text, or null once started.
        /// </summary>
        private void SpustUlohu()
        {
            string jmeno = tbUloha.Text.Trim();
            StavUlohy s = Planovac.Stav(jmeno);
            if (s.Chyba != null) { Chyba("Stav úlohy se nepodařilo zjistit: " + s.Chyba); return; }
            if (!s.Existuje) { Info("Úloha \"" + jmeno + "\" v Plánovači není. Uložte nastavení se zaškrtnutou registrací."); return; }
            string e = Planovac.SpustHned(jmeno);
            if (e != null) Chyba(e);
            else Info("Úloha spuštěna na pozadí pod účtem " + s.Ucet + ".\nPo doběhnutí zkontrolujte Stav úlohy (výsledek 0x0) a nejnovější protokol.");
        }

        private void OtevriProtokoly()
        {
            // The folder comes from the current window values; a failure to create it is ignored
            // and opening is still attempted.
            string slozka = ZOkna().SlozkaProtokolu;
            try { Directory.CreateDirectory(slozka); } catch { }
            Otevri(slozka);
        }

        private void Roztridit()
        {
            // The helper must lie next to this executable.
            string exe = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Roztrid-Zalohy.exe");
            if (!File.Exists(exe)) { Chyba("Vedle programu chybí Roztrid-Zalohy.exe."); return; }
            // The first target is passed quoted, with its trailing backslash removed, because a
            // backslash before the closing quote would escape that quote when the command line is
            // split. An empty first target passes no argument.
            string slozka = cil[0].Text.Trim() != string.Empty ? "\"" + cil[0].Text.Trim().TrimEnd('\\') + "\"" : string.Empty;
            try { System.Diagnostics.Process.Start(exe, slozka); }
            catch (Exception e) { Chyba(e.Message); }
        }

        /// <summary>
        /// Imports another INI into the window without saving anything; Uloz writes it to iniCesta
        /// later.
        /// </summary>
        private void NactiCiziIni()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Filter = "Nastavení (*.ini)|*.ini|Všechny soubory|*.*";
                d.Title = "Načíst nastavení ze souboru INI";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                Nastaveni n = Nastaveni.Nacti(d.FileName);
                // Paths are resolved while n.Ini still holds the chosen file, before it is
                // redirected to iniCesta below.
                foreach (ZdrojZalohy z in n.Zdroje) z.Cesta = n.PlnaCesta(z.Cesta);
                foreach (CilZalohy c in n.Cile) c.Cesta = n.PlnaCesta(c.Cesta);
                // The log folder is reset to "protokoly" rather than taken from the imported file.
                n.Protokoly = "protokoly";
                n.Ini = iniCesta;
                if (string.IsNullOrEmpty(n.Ucet)) n.Ucet = tbUcet.Text;
                // DoOkna also replaces puvodni, so any sources or targets beyond three now come
                // from the imported file.
                DoOkna(n);
                StavVlevo.Text = "Převzato z " + d.FileName + " – uložte tlačítkem Uložit nastavení";
            }
        }
    }
}

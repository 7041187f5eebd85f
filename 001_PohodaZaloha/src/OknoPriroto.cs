/*
 * Base form that stacks the program's window controls from top to bottom, using a running vertical
 * cursor Y. A derived window calls Zacni first. Zacni sets the font, colours and title, draws a
 * header with the logo and description, and ends with a divider line. The window then adds its
 * rows through the helper methods and finishes with Dokonci, which adds the status strip and sizes
 * the client area from the final Y. Only Linka, Sekce and Poznamka advance Y themselves; the other
 * helpers place controls at the coordinates they are given, so the caller moves Y for those rows.
 * Layout stays suspended from Zacni until Dokonci.
 */
using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace PohodaZaloha
{
    /// <summary>
    /// Sdílená stavba okna: písmo Segoe UI 9 pt, popisky šedé,
    /// hlavní akce zvýrazněná, stavový řádek dole.
    /// </summary>
    public class OknoPriroto : Form
    {
        /// <summary>
        /// Left margin shared by every full-width element; R mirrors it on the right.
        /// </summary>
        protected const int Lx = 12;
        protected const int Px = 170;
        /// <summary>
        /// Right edge of the content area, set in Zacni to the client width minus Lx. It stays 0
        /// until Zacni runs.
        /// </summary>
        protected int R;
        /// <summary>
        /// Top of the next free row. Zacni leaves it at 78: 70, plus 8 for the divider line.
        /// </summary>
        protected int Y;
        /// <summary>
        /// Left part of the status strip. It stays null until Dokonci creates it.
        /// </summary>
        protected ToolStripStatusLabel StavVlevo;
        /// <summary>
        /// Bold copy of the form font. It stays null until Zacni runs, so Sekce and HlavniTlacitko
        /// depend on Zacni having been called.
        /// </summary>
        protected Font Tucne;
        /// <summary>
        /// Optional callback run after TlacitkoSlozka writes a chosen folder into its text box; it
        /// receives that text box.
        /// </summary>
        protected Action<TextBox> SlozkaVybrana;
        protected readonly ToolTip Tip = new ToolTip();

        /// <summary>
        /// Must be the first call. Its SuspendLayout is paired with the ResumeLayout in Dokonci.
        /// </summary>
        protected void Zacni(int sirka, string popis)
        {
            SuspendLayout();
            Font = new Font("Segoe UI", 9f);
            Tucne = new Font(Font, FontStyle.Bold);
            ForeColor = Brand.Text;
            BackColor = SystemColors.Window;
            Text = Program.Nazev + " v" + Program.Verze + " - " + Brand.Autor;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Brand.NastavIkonu(this);
            // Tooltips appear after 0.4 s and stay visible for 20 s.
            Tip.AutoPopDelay = 20000;
            Tip.InitialDelay = 400;

            // Example: sirka 600 gives R = 588. A logo 46 px wide then sits at x = 542, and the
            // description gets 588 - 46 - 20 - 12 = 510 px of width.
            R = sirka - Lx;
            Control logo = Brand.LogoPanel(46);
            logo.Location = new Point(R - logo.Width, 8);
            Controls.Add(logo);
            Label lPopis = new Label();
            lPopis.Text = popis;
            lPopis.ForeColor = Brand.Seda;
            lPopis.Location = new Point(Lx, 10);
            lPopis.Size = new Size(R - logo.Width - 20 - Lx, 56);
            Controls.Add(lPopis);
            // The description occupies y 10 to 66, so the divider at y 70 falls just below it.
            Y = 70;
            Linka();
        }

        /// <summary>
        /// Must be the last call. The height Y + 8 + 24 leaves an 8 px gap and room for the status
        /// strip; for example, Y = 300 gives a client height of 332.
        /// </summary>
        protected void Dokonci(int sirka)
        {
            StatusStrip stav = new StatusStrip();
            stav.SizingGrip = false;
            stav.BackColor = Brand.Bezova;
            StavVlevo = new ToolStripStatusLabel(string.Empty);
            StavVlevo.Spring = true;
            StavVlevo.TextAlign = ContentAlignment.MiddleLeft;
            StavVlevo.ForeColor = Brand.Seda;
            stav.Items.Add(StavVlevo);
            stav.Items.Add(Brand.StavovyPopisek());
            Controls.Add(stav);
            ClientSize = new Size(sirka, Y + 8 + 24);
            // Sizes above are in 96-DPI units; Dpi scaling then enlarges the whole form on
            // higher-DPI screens.
            AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Draws a 1 px horizontal line from Lx to R at the current Y and moves Y down 8 px.
        /// </summary>
        protected void Linka()
        {
            Panel p = new Panel();
            p.BackColor = Brand.Linka;
            p.Location = new Point(Lx, Y);
            p.Size = new Size(R - Lx, 1);
            Controls.Add(p);
            Y += 8;
        }

        /// <summary>
        /// Bold section heading at the left margin; it reserves 24 px of height.
        /// </summary>
        protected void Sekce(string text)
        {
            Label l = new Label();
            l.Text = text;
            l.Font = Tucne;
            l.AutoSize = true;
            l.Location = new Point(Lx, Y);
            Controls.Add(l);
            Y += 24;
        }

        /// <summary>
        /// Does not move Y. The 4 px offset lines the label's text up with a text box placed at the
        /// same y.
        /// </summary>
        protected Label Popisek(string text, int x, int y)
        {
            Label l = new Label();
            l.Text = text;
            l.AutoSize = true;
            l.Location = new Point(x, y + 4);
            Controls.Add(l);
            return l;
        }

        protected TextBox Pole(int x, int y, int w)
        {
            TextBox t = new TextBox();
            t.Location = new Point(x, y);
            t.Width = w;
            Controls.Add(t);
            return t;
        }

        protected Button Tlacitko(string text, int x, int y, int w)
        {
            Button b = new Button();
            b.Text = text;
            // Shifted up 1 px and made 27 px high so it lines up with text boxes in the same row.
            b.Location = new Point(x, y - 1);
            b.Size = new Size(w, 27);
            b.UseVisualStyleBackColor = true;
            Controls.Add(b);
            return b;
        }

        protected Button HlavniTlacitko(string text, int x, int y, int w)
        {
            Button b = Tlacitko(text, x, y, w);
            b.Font = Tucne;
            b.BackColor = Brand.HlavniAkce;
            // Visual-style background must be turned off, or the highlight BackColor would not be
            // drawn.
            b.UseVisualStyleBackColor = false;
            b.FlatStyle = FlatStyle.Standard;
            return b;
        }

        /// <summary>Tlačítko ... pro výběr složky do pole.</summary>
        protected Button TlacitkoSlozka(TextBox cil, int x, int y)
        {
            Button b = Tlacitko("...", x, y, 40);
            b.Click += delegate
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog())
                {
                    d.ShowNewFolderButton = true;
                    try
                    {
                        // The dialog starts in the folder already typed, if it exists. Exceptions
                        // from an invalid path are swallowed so the dialog still opens at its
                        // default location.
                        if (Directory.Exists(cil.Text.Trim()))
                        {
                            d.SelectedPath = cil.Text.Trim();
                        }
                    }
                    catch
                    {
                    }
                    if (d.ShowDialog(this) == DialogResult.OK)
                    {
                        cil.Text = d.SelectedPath;
                        // Runs only after OK, once the text box already holds the new path.
                        if (SlozkaVybrana != null)
                        {
                            SlozkaVybrana(cil);
                        }
                    }
                }
            };
            Tip.SetToolTip(b, "Vybrat složku");
            return b;
        }

        /// <summary>Zaškrtávací políčko s popiskem za sebou, Y nemění.</summary>
        protected CheckBox Zatrzitko(string text, int x, int y)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.AutoSize = true;
            c.Location = new Point(x, y + 3);
            Controls.Add(c);
            return c;
        }

        protected ComboBox Vyber(int x, int y, int w, params string[] polozky)
        {
            ComboBox c = new ComboBox();
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.Location = new Point(x, y);
            c.Width = w;
            c.Items.AddRange(polozky);
            // Preselects the first item, so polozky must hold at least one entry.
            c.SelectedIndex = 0;
            Controls.Add(c);
            return c;
        }

        protected NumericUpDown Cislo(int x, int y, int w, int min, int max, int hodnota)
        {
            NumericUpDown n = new NumericUpDown();
            n.Location = new Point(x, y);
            n.Width = w;
            n.Minimum = min;
            n.Maximum = max;
            // Clamps the start value, because setting Value outside Minimum..Maximum throws.
            // Example: min 1, max 10, hodnota 0 gives 1.
            n.Value = Math.Max(min, Math.Min(max, hodnota));
            Controls.Add(n);
            return n;
        }

        /// <summary>
        /// Full-width grey note, 17 px per line of text. Example: radku 2 gives a 34 px label, and
        /// Y then advances by 42.
        /// </summary>
        protected void Poznamka(string text, int radku)
        {
            Label l = new Label();
            l.Text = text;
            l.ForeColor = Brand.Seda;
            l.Location = new Point(Lx, Y);
            l.Size = new Size(R - Lx, 17 * radku);
            Controls.Add(l);
            Y += (17 * radku) + 8;
        }

        protected void Otevri(string cesta)
        {
            try
            {
                // The path is quoted so Explorer treats a path with spaces as one argument. A
                // failure to start Explorer is reported through Chyba.
                Process.Start("explorer.exe", "\"" + cesta + "\"");
            }
            catch (Exception e)
            {
                Chyba("Nelze otevřít " + cesta + ": " + e.Message);
            }
        }

        protected void Info(string text)
        {
            MessageBox.Show(this, text, Program.Nazev, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        protected void Chyba(string text)
        {
            MessageBox.Show(this, text, Program.Nazev, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        protected bool Dotaz(string text)
        {
            // True only when the user answers Yes; closing the box counts as No.
            return MessageBox.Show(this, text, Program.Nazev, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}

using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace PohodaZaloha
{
    /// <summary>
    /// Firemní prvek: logo, barvy a odkaz na web. Logo je vložené do programu jako
    /// prostředek (…logo.png), takže nezávisí na tom, co je v programové složce.
    /// </summary>
    public static class Brand
    {
        public const string Autor = "VZOR s.r.o.";
        /// <summary>Drobný řádek do zápatí – stejný jako v ZáloháPohody.</summary>
        public const string Paticka = "VZOR s.r.o. · IČO 12345678 · Mesto · www.vzorfirma.example · info@vzorfirma.example";
        public const string Web = "https://www.vzorfirma.example";

        /// <summary>Barvy firemního stylu.</summary>
        public static readonly Color Cervena    = Color.FromArgb(227, 6, 19);
        public static readonly Color Linka      = Color.FromArgb(229, 223, 217);
        public static readonly Color Seda       = Color.FromArgb(110, 107, 104);
        public static readonly Color Text       = Color.FromArgb(29, 29, 27);
        public static readonly Color Bezova       = Color.FromArgb(243, 238, 234);
        public static readonly Color HlavniAkce   = Color.FromArgb(204, 228, 247); // modrá = hlavní akce programu

        private static Image logo;
        private static bool nacteno;

        public static Image Logo
        {
            get
            {
                // The first read of Logo decides the result for good: nacteno is set before
                // loading, so a missing or broken resource leaves null and is not retried on later
                // reads.
                if (nacteno) return logo;
                nacteno = true;
                try
                {
                    // Any resource whose name ends in logo.png counts, whatever its namespace
                    // prefix. If several match, each is loaded in turn and the last one stays in
                    // logo.
                    Assembly a = Assembly.GetExecutingAssembly();
                    foreach (string jmeno in a.GetManifestResourceNames())
                    {
                        if (jmeno.EndsWith("logo.png", StringComparison.OrdinalIgnoreCase))
                        {
                            using (Stream s = a.GetManifestResourceStream(jmeno))
                            using (Image img = Image.FromStream(s))
                                logo = new Bitmap(img);   // kopie, ať se nedrží otevřený stream
                        }
                    }
                }
                catch { logo = null; }
                return logo;
            }
        }

        /// <summary>Ikona programu (zobrazí se v oknech, úkolovce i hláškách).</summary>
        public static void NastavIkonu(Form f)
        {
            try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }
        }

        /// <summary>
        /// Logo pro horní lištu v zadané výšce, pod ním červený pruh. Kliknutím se otevře web.
        /// </summary>
        public static Control LogoPanel(int vyska)
        {
            Image l = Logo;
            // Without a logo, a 1×1 empty panel is returned so callers can still add a control to
            // the bar.
            if (l == null) return new Panel { Width = 1, Height = 1 };
            // The width keeps the logo's aspect ratio at the given height. For example, a 300×100
            // logo at height 40 gives width 120. Integer division rounds down.
            int sirka = l.Width * vyska / l.Height;
            Panel p = new Panel();
            // The 2 extra pixels of width leave room for the stripe, which starts at x = 2.
            p.Size = new Size(sirka + 2, vyska + 6);            // +6 = červený pruh pod logem
            p.Margin = new Padding(6, 4, 14, 4);
            p.Cursor = Cursors.Hand;
            p.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // The drawing size is worked out again from the panel's current height, so the
                // logo still fits if the panel is resized later. The bottom 6 pixels are kept for
                // the stripe.
                int ly = p.Height - 6;
                int lx = l.Width * ly / l.Height;
                e.Graphics.DrawImage(l, 0, 0, lx, ly);
                using (SolidBrush pruh = new SolidBrush(Cervena))
                    e.Graphics.FillRectangle(pruh, 2, p.Height - 3, (int)(lx * 0.9), 3);
            };
            ToolTip tip = new ToolTip();
            tip.SetToolTip(p, "VZOR s.r.o. · www.vzorfirma.example");
            p.Click += delegate
            {
                // If the default browser cannot be started, the click does nothing and no error is
                // shown.
                try { Process.Start(Web); } catch { }
            };
            return p;
        }

        /// <summary>Nenápadný popisek do stavové lišty – stejný styl jako v ZáloháPohody.</summary>
        public static ToolStripStatusLabel StavovyPopisek()
        {
            // This has no IsLink styling, but clicking it still opens the web page.
            ToolStripStatusLabel l = new ToolStripStatusLabel("VZOR s.r.o. · www.vzorfirma.example");
            l.ForeColor = Seda;
            l.IsLink = false;
            l.Click += delegate
            {
                try { Process.Start(Web); } catch { }
            };
            return l;
        }
    }
}

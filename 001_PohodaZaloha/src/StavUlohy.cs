/*
 * Carries a snapshot of a Windows Task Scheduler task and turns its numeric codes into Czech
 * display texts. StavText maps the state values 1 to 4, and VysledekText maps the known last-run
 * codes, including the backup's own exit codes 0 to 3.
 */
using System;

namespace PohodaZaloha
{
    // Stav úlohy v Plánovači úloh Windows
    public class StavUlohy
    {
        public bool Existuje;
        public bool Povolena;
        /// <summary>
        /// Numeric task state. Values other than 1 to 4 are shown as "neznámý".
        /// </summary>
        public int Stav;
        public DateTime? PosledniBeh;
        public int PosledniVysledek;
        public DateTime? PristiBeh;
        public string Chyba;
        public string Ucet = string.Empty;
        public string Prikaz = string.Empty;
        public string StavText
        {
            get
            {
                switch (Stav)
                {
                    case 1: return "zakázaná";
                    case 2: return "ve frontě";
                    case 3: return "připravená";
                    case 4: return "právě běží";
                    default: return "neznámý";
                }
            }
        }
        public string VysledekText
        {
            get
            {
                switch (PosledniVysledek)
                {
                    case 0: return "0x0 (v pořádku)";
                    case 1: return "0x1 (některé soubory selhaly – viz protokol)";
                    case 2: return "0x2 (chyba v nastavení)";
                    case 3: return "0x3 (jiná záloha právě běžela)";
                    case 267009: return "0x41301 (právě běží)";
                    case 267011: return "0x41303 (ještě neproběhla)";
                }
                // Unknown codes are shown as uppercase hex without padding: 255 gives "0xFF", and
                // a negative value gives eight hex digits.
                return "0x" + PosledniVysledek.ToString("X");
            }
        }
    }
}

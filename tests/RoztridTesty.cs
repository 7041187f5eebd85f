/*
 * Tests the backup sorter, loaded from its own assembly under the roztrid alias, which files dated
 * backups into year and month subfolders. The tests cover the /auto command-line run, the plan it
 * builds, carrying out that plan with a conflict, and reading the date from a file name. Naplanuj
 * only surveys a folder, and Proved then moves files by that plan and writes a protocol.
 */
extern alias roztrid;
using System;
using System.IO;
using Xunit;
using PlanTrideni = roztrid::PohodaZaloha.PlanTrideni;
using Roztrid = roztrid::PohodaZaloha.Roztrid;
using VysledekTrideni = roztrid::PohodaZaloha.VysledekTrideni;

namespace PohodaZaloha.Tests
{
    public class RoztridTesty
    {
        [Fact]
        public void R4_AutoRoztridiSlozkuBezOkna()
        {
            using (Slozka s = new Slozka())
            {
                s.Soubor("zalohy/230601_2307_a.zip");
                s.Soubor("zalohy/20240115_b.zip");
                s.Soubor("zalohy/2024/01/240110_c.zip");
                s.Soubor("zalohy/2024/xx/240301_d.zip");
                s.Soubor("zalohy/poznamka.txt");

                // /zkouska only reports, so the file is still in place afterwards.
                Assert.Equal(0, Slozka.Spust("Roztrid-Zalohy.exe", s.Cesta, "/auto", "zalohy", "/zkouska"));
                Assert.True(File.Exists(s["zalohy/230601_2307_a.zip"]));

                Assert.Equal(0, Slozka.Spust("Roztrid-Zalohy.exe", s.Cesta, "/auto", "zalohy"));
                Assert.True(File.Exists(s["zalohy/2023/06/230601_2307_a.zip"]));
                // Both long yyyyMMdd and short yyMMdd names are filed. A file already in its month
                // folder stays, a folder like xx that is not a month is left alone, and so is a
                // name with no date.
                Assert.True(File.Exists(s["zalohy/2024/01/20240115_b.zip"]));
                Assert.True(File.Exists(s["zalohy/2024/01/240110_c.zip"]));
                Assert.True(File.Exists(s["zalohy/2024/xx/240301_d.zip"]));
                Assert.True(File.Exists(s["zalohy/poznamka.txt"]));
                // Both runs used this folder, so one protocol file means the dry run wrote none.
                Assert.Single(Directory.GetFiles(s["zalohy"], "_roztrid-zalohy-protokol-*.txt"));

                // A missing folder ends with exit code 2.
                Assert.Equal(2, Slozka.Spust("Roztrid-Zalohy.exe", s.Cesta, "/auto", "chybi"));
            }
        }

        [Fact]
        public void R1_NaplanujPocitaPresunyPodleMesicuAOstatni()
        {
            using (Slozka s = new Slozka())
            {
                s.Soubor("230601_a.zip");
                s.Soubor("230615_b.zip");
                s.Soubor("2024/240301_c.zip");
                s.Soubor("2024/02/240310_d.zip");
                s.Soubor("2024/03/240305_e.zip");
                s.Soubor("2024/stare/240101_f.zip");
                s.Soubor("bez-data.txt");
                s.Soubor("_roztrid-zalohy-protokol-20240101-120000.txt");

                PlanTrideni p = Roztrid.Naplanuj(s.Cesta);

                // Keys use a backslash separator. 2023\06 gets a and b; 2024\03 gets c from the
                // year folder and d from the wrong month folder 2024/02, while e is already in
                // place and counts in NaMiste.
                Assert.Equal(new[] { "2023\\06", "2024\\03" }, p.PodleMesicu().Keys);
                Assert.Equal(2, p.PodleMesicu()["2023\\06"]);
                Assert.Equal(2, p.PodleMesicu()["2024\\03"]);
                Assert.Equal(1, p.NaMiste);
                Assert.Equal(new[] { s["bez-data.txt"] }, p.BezData);
                // The old protocol file is neither planned nor listed as undated, and the
                // non-month folder stare is reported rather than searched.
                Assert.Equal(new[] { s["2024/stare"] }, p.JineSlozky);
            }
        }

        [Fact]
        public void R2_ProvedNechaKonfliktAZapiseProtokol()
        {
            using (Slozka s = new Slozka())
            {
                s.Soubor("230601_a.zip", "novy");
                s.Soubor("2023/06/230601_a.zip", "stary");
                s.Soubor("230702_b.zip");

                // When the target file exists, the source is left where it is, the target is not
                // overwritten, and the pair counts as a conflict.
                VysledekTrideni v = Roztrid.Proved(Roztrid.Naplanuj(s.Cesta), null);

                Assert.Equal(1, v.Presunuto);
                Assert.Equal(1, v.Konflikty);
                Assert.Equal(0, v.Chyby);
                Assert.Equal("novy", File.ReadAllText(s["230601_a.zip"]));
                Assert.Equal("stary", File.ReadAllText(s["2023/06/230601_a.zip"]));
                Assert.True(File.Exists(s["2023/07/230702_b.zip"]));
                string log = File.ReadAllText(v.Protokol);
                // Protocol lines are tab-separated: the status, the source and, for a move, the
                // target.
                Assert.Contains("KONFLIKT (v cili uz je, nechano)\t" + s["230601_a.zip"], log);
                Assert.Contains("OK\t" + s["230702_b.zip"] + "\t" + s["2023/07/230702_b.zip"], log);
                Assert.Contains("Přesunuto: 1, konflikty: 1, chyby: 0", log);
            }
        }

        [Fact]
        public void DatumZNazvu_DlouheKratkeANeplatne()
        {
            Assert.Equal(new DateTime(2024, 1, 15), Roztrid.DatumZNazvu("20240115_zaloha.zip"));
            Assert.Equal(new DateTime(2023, 6, 1), Roztrid.DatumZNazvu("230601_2307_a.zip"));
            Assert.Equal(new DateTime(2020, 12, 31), Roztrid.DatumZNazvu("201231.zip"));
            // The date must be the leading 6 or 8 digits and a real calendar day; month 13, 30
            // February, seven digits or a date later in the name all give null.
            Assert.Null(Roztrid.DatumZNazvu("231301_a.zip"));
            Assert.Null(Roztrid.DatumZNazvu("20240230_a.zip"));
            Assert.Null(Roztrid.DatumZNazvu("2401151_a.zip"));
            Assert.Null(Roztrid.DatumZNazvu("zaloha_240115.zip"));
        }
    }
}

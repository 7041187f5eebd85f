/*
 * Runs the backup end to end: the built exe in /auto mode, a dry run that only reports, and a real
 * run that skips a database with a lock file and prunes old backups. Each test builds its data,
 * targets and ini in a temporary folder, and relative paths in the settings resolve against the
 * ini file's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Xunit;

namespace PohodaZaloha.Tests
{
    public class ZalohaTesty
    {
        [Fact]
        public void Z11_AutoZalohujeDoZipuKopirujeAPiseProtokol()
        {
            using (Slozka s = new Slozka())
            {
                s.Soubor("data/12345678_2024.mdb", "databaze");
                Directory.CreateDirectory(s["cil1"]);
                Directory.CreateDirectory(s["cil2"]);
                // Each source and target line is a path with an optional | name or retention; here
                // cil1 keeps 30 days and cil2 has no retention.
                s.Soubor("z.ini", "[Zalohovani]\nZdroj = data | POHODA\nCil = cil1 | 30\nCil = cil2\n");

                Assert.Equal(0, Slozka.Spust("POHODA-PAMICA-Zaloha.exe", s.Cesta, "/auto", "/ini:\"z.ini\""));

                string zip = Assert.Single(Directory.GetFiles(s["cil1"], "*", SearchOption.AllDirectories));
                // The zip lands in target/name/yyyy/MM/dd as yyMMdd_HHmm_database.zip, so for
                // 2024/05/07 group 5 must be 240507, which the next line checks.
                Match m = Regex.Match(zip.Substring(s.Cesta.Length), @"^/cil1/POHODA/(\d{2})(\d{2})/(\d{2})/(\d{2})/(\d{6})_\d{4}_12345678_2024\.zip$");
                Assert.True(m.Success, zip);
                Assert.Equal(m.Groups[2].Value + m.Groups[3].Value + m.Groups[4].Value, m.Groups[5].Value);
                using (ZipArchive a = ZipFile.OpenRead(zip))
                using (StreamReader r = new StreamReader(Assert.Single(a.Entries).Open()))
                {
                    // The archive holds one entry named after the database, with its exact
                    // content.
                    Assert.Equal("12345678_2024.mdb", a.Entries[0].Name);
                    Assert.Equal("databaze", r.ReadToEnd());
                }
                // The second target receives a copy under the same relative path.
                Assert.True(File.Exists(s["cil2"] + zip.Substring(s["cil1"].Length)));
                string log = File.ReadAllText(Assert.Single(Directory.GetFiles(s["protokoly"], "pohoda-zaloha-mdb-*.txt")));
                Assert.Contains("Zálohováno: 1 z 1", log);

                // A missing ini makes the run fail with exit code 2.
                Assert.Equal(2, Slozka.Spust("POHODA-PAMICA-Zaloha.exe", s.Cesta, "/auto", "/ini:\"chybi.ini\""));
            }
        }

        private static Nastaveni Nastav(Slozka s, string retence)
        {
            Nastaveni n = new Nastaveni();
            n.Ini = s["z.ini"];
            n.Zdroje.Add(new ZdrojZalohy("data", "POHODA"));
            n.Cile.Add(new CilZalohy("cil", retence));
            Directory.CreateDirectory(s["data"]);
            Directory.CreateDirectory(s["cil"]);
            return n;
        }

        [Fact]
        public void Z3_ZkouskaJenVypiseCoByZalohovalaAMazala()
        {
            using (Slozka s = new Slozka())
            {
                Nastaveni n = Nastav(s, "30");
                s.Soubor("data/12345678_2024.mdb");
                string stara = s.Soubor("cil/POHODA/2020/01/15/200115_0100_12345678_2024.zip");
                List<string> vypis = new List<string>();

                // true selects the dry run; the callback receives each reported line, and the
                // level is ignored here.
                int kod = new ZalohaMdb(n, true, (text, uroven) => vypis.Add(text)).Spust();

                Assert.Equal(0, kod);
                DateTime d = DateTime.Now;
                string dnes = string.Join(@"[\\/]", d.ToString("yyyy"), d.ToString("MM"), d.ToString("dd"));
                Assert.Contains(vypis, r => Regex.IsMatch(r, @"\[1/1\] .*12345678_2024\.mdb -> POHODA[\\/]" + dnes + @"\\\d{6}_\d{4}_12345678_2024\.zip$"));
                // The 2020 backup is older than 30 days, so the dry run names it but leaves it,
                // creates no folder for today and writes no protocol.
                Assert.Contains("Smazal bych: " + stara, vypis);
                Assert.True(File.Exists(stara));
                Assert.Equal(new[] { s["cil/POHODA"] }, Directory.GetDirectories(s["cil"]));
                Assert.Single(Directory.GetDirectories(s["cil/POHODA"]));
                Assert.False(Directory.Exists(s["protokoly"]));
            }
        }

        [Fact]
        public void Z4_UklidMazeStareZalohyAPreskociOtevrenouDatabazi()
        {
            using (Slozka s = new Slozka())
            {
                Nastaveni n = Nastav(s, "30");
                // With preskocit, a database that has a .ldb file beside it is skipped, so only
                // 12345678_2024.mdb is backed up.
                n.OtevreneDB = "preskocit";
                s.Soubor("data/12345678_2023.mdb");
                s.Soubor("data/12345678_2023.ldb");
                s.Soubor("data/12345678_2024.mdb");
                s.Soubor("cil/POHODA/2020/01/15/200115_0100_a.zip");
                s.Soubor("cil/POHODA/2020/01/15/200115_0100_b.zip.part");
                s.Soubor("cil/POHODA/2020/01/15/poznamka.txt");
                s.Soubor("cil/POHODA/2020/02/01/200201_0100_c.zip");
                string novy = "cil/POHODA/" + DateTime.Today.AddDays(-1).ToString("yyyy/MM/dd") + "/000000_0000_d.zip";
                s.Soubor(novy);
                ZalohaMdb z = new ZalohaMdb(n, false, null);

                Assert.Equal(0, z.Spust());

                Assert.Equal(1, z.Preskoceno);
                Assert.Equal(1, z.Hotovo);
                // The old .zip and .zip.part files go but the txt stays, which keeps its folder.
                // 2020/02 is emptied and removed, and yesterday's backup is inside the 30 days and
                // survives.
                Assert.Equal(new[] { s["cil/POHODA/2020/01/15/poznamka.txt"] }, Directory.GetFiles(s["cil/POHODA/2020/01/15"]));
                Assert.False(Directory.Exists(s["cil/POHODA/2020/02"]));
                Assert.True(File.Exists(s[novy]));
            }
        }
    }
}

/*
 * Tests the settings class and the scheduler helper: saving and reloading an ini, reading the
 * older v0.2 ini layout, building task XML, reporting task state when the query fails, parsing and
 * wording retention periods, and naming a backup source from its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PohodaZaloha.Tests
{
    public class NastaveniTesty
    {
        [Fact]
        public void Z5_UlozANactiVratiTotez()
        {
            using (Slozka s = new Slozka())
            {
                Nastaveni n = new Nastaveni();
                n.Ini = s["nastaveni/z.ini"];
                n.Zdroje.Add(new ZdrojZalohy("/data/pohoda", "POHODA"));
                // An empty source name must come back empty, not dropped, as the round-trip
                // assertion below shows.
                n.Zdroje.Add(new ZdrojZalohy("/data/jine", string.Empty));
                n.Cile.Add(new CilZalohy("/zalohy", "13t"));
                n.Cile.Add(new CilZalohy("/nas/zalohy", string.Empty));
                n.OtevreneDB = "preskocit";
                n.Komprese = "fastest";
                n.Cas = new TimeSpan(6, 45, 0);
                n.Dny.AddRange(new[] { DayOfWeek.Monday, DayOfWeek.Friday });
                n.Ucet = "DOMENA\\zaloha";
                n.Uloz();

                Nastaveni m = Nastaveni.Nacti(n.Ini);

                Assert.Equal(new[] { "/data/pohoda|POHODA", "/data/jine|" }, m.Zdroje.ConvertAll(z => z.Cesta + "|" + z.Nazev));
                Assert.Equal(new[] { "/zalohy|13t", "/nas/zalohy|" }, m.Cile.ConvertAll(c => c.Cesta + "|" + c.Retence));
                Assert.Equal("preskocit", m.OtevreneDB);
                Assert.Equal("fastest", m.Komprese);
                Assert.Equal(new TimeSpan(6, 45, 0), m.Cas);
                Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Friday }, m.Dny.ToArray());
                Assert.Equal("DOMENA\\zaloha", m.Ucet);
                // The log folder comes back as protokoly beside the ini file, though the test
                // never set it.
                Assert.Equal(Path.Combine(s["nastaveni"], "protokoly"), m.SlozkaProtokolu);
            }
        }

        [Fact]
        public void Z10_IniSkriptuV02()
        {
            using (Slozka s = new Slozka())
            {
                // The v0.2 layout uses numbered keys Zdroj1 and Cil1, a global UchovatDni and the
                // Czech compression word rychla.
                s.Soubor("v02.ini", "; skript v0.2\r\n[Zalohovani]\r\nZdroj1 = data\r\nZdroj2 = \"/srv/PAMICA/Data\"\r\nCil1 = /zalohy\r\n"
                    + "UchovatDni = 3m\r\nKomprese = rychla\r\nNazevUlohy = POHODA_ZALOHA_MDB\r\nDny = 1,1,3,9\r\n");
                s.Soubor("sedm.ini", "Dny = 0,1,2,3,4,5,6\r\nCas = 1.02:00\r\n");

                Nastaveni n = Nastaveni.Nacti(s["v02.ini"]);
                Nastaveni sedm = Nastaveni.Nacti(s["sedm.ini"]);

                // A relative source such as data resolves against the ini file's folder, while a
                // quoted absolute path only loses its quotes.
                Assert.Equal(new[] { s["data"], "/srv/PAMICA/Data" }, n.Zdroje.ConvertAll(z => n.PlnaCesta(z.Cesta)));
                // The target has no retention of its own, so RetenceCile falls back to the global
                // UchovatDni value 3m.
                Assert.Equal("3m", n.RetenceCile(Assert.Single(n.Cile)));
                Assert.Equal("fastest", n.Komprese);
                // The old task name is replaced by POHODA_PAMICA_ZALOHA_MDB.
                Assert.Equal("POHODA_PAMICA_ZALOHA_MDB", n.NazevUlohy);
                // Dny 1,1,3,9 yields only Monday and Wednesday: the duplicate 1 collapses and 9
                // lies outside 0 to 6.
                Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Wednesday }, n.Dny.ToArray());
                // Listing all seven days gives an empty list, the same form the XML builder turns
                // into a daily schedule.
                Assert.Empty(sedm.Dny);
                // Cas 1.02:00 parses as one day and two hours, not a time of day, so 23:30 is used
                // instead.
                Assert.Equal(new TimeSpan(23, 30, 0), sedm.Cas);
            }
        }

        [Fact]
        public void Z5_XmlUlohyPodleDnuAHesla()
        {
            XNamespace t = "http://schemas.microsoft.com/windows/2004/02/mit/task";
            XDocument ve = XDocument.Parse(Planovac.Xml("/opt/z/POHODA-PAMICA-Zaloha.exe", "/auto /ini:\"/etc/z & z.ini\"", new TimeSpan(2, 15, 0),
                new List<DayOfWeek> { DayOfWeek.Wednesday, DayOfWeek.Monday }, "PC\\ja", false, "popis"));
            XDocument denne = XDocument.Parse(Planovac.Xml("/opt/z/a.exe", "/auto", new TimeSpan(23, 30, 0), new List<DayOfWeek>(), "PC\\ja", true, "popis"));

            // Days come out in week order even though Wednesday was passed first.
            Assert.Equal(new[] { "Monday", "Wednesday" }, ve.Descendants(t + "DaysOfWeek").Elements().Select(e => e.Name.LocalName));
            Assert.EndsWith("T02:15:00", ve.Descendants(t + "StartBoundary").Single().Value);
            // Passing false as the sixth argument gives an interactive logon with least privilege;
            // passing true gives a Password logon at the highest available level.
            Assert.Equal("InteractiveToken", ve.Descendants(t + "LogonType").Single().Value);
            Assert.Equal("LeastPrivilege", ve.Descendants(t + "RunLevel").Single().Value);
            // The ampersand and quotes survive XML escaping unchanged, and the working directory
            // is the exe's own folder.
            Assert.Equal("/auto /ini:\"/etc/z & z.ini\"", ve.Descendants(t + "Arguments").Single().Value);
            Assert.Equal("/opt/z", ve.Descendants(t + "WorkingDirectory").Single().Value);
            // An empty day list becomes a daily trigger with an interval of 1.
            Assert.Equal("1", denne.Descendants(t + "ScheduleByDay").Single().Value);
            Assert.Equal("Password", denne.Descendants(t + "LogonType").Single().Value);
            Assert.Equal("HighestAvailable", denne.Descendants(t + "RunLevel").Single().Value);
            Assert.Equal("Po, St 02:15", Planovac.PopisPlanu(new TimeSpan(2, 15, 0), new List<DayOfWeek> { DayOfWeek.Wednesday, DayOfWeek.Monday }));
        }

        [Fact]
        public void Z6_Z7_BezPlanovaceStavASpusteniHlasiChybu()
        {
            // The test expects the state query to fail here: Existuje is false and the reason sits
            // in Chyba.
            StavUlohy s = Planovac.Stav("POHODA_PAMICA_ZALOHA_MDB");

            Assert.False(s.Existuje);
            Assert.NotNull(s.Chyba);
            Assert.StartsWith("Úlohu se nepodařilo spustit: ", Planovac.SpustHned("POHODA_PAMICA_ZALOHA_MDB"));
            Assert.Equal("0x0 (v pořádku)", new StavUlohy().VysledekText);
            // VysledekText prints the code in hex, 267011 being 0x41303, with a label for known
            // codes; a code without one, as on the next line, shows as bare hex.
            Assert.Equal("0x41303 (ještě neproběhla)", new StavUlohy { PosledniVysledek = 267011 }.VysledekText);
            Assert.Equal("0x8007052E", new StavUlohy { PosledniVysledek = -2147023570 }.VysledekText);
        }

        [Fact]
        public void Hranice_RetenceVTydnechMesicichRocichANikdy()
        {
            DateTime od = new DateTime(2024, 3, 31);
            // 13 weeks are 91 days, and going back from 31 March 2024 through March's 31,
            // February's 29 and January's 31 days lands on 31 December 2023. Spaces and letter
            // case are ignored.
            Assert.Equal(new DateTime(2023, 12, 31), Nastaveni.Hranice("13t", od));
            Assert.Equal(new DateTime(2023, 12, 31), Nastaveni.Hranice(" 13 T ", od));
            // Months are subtracted by calendar, and 31 February clamps to the leap-year 29
            // February.
            Assert.Equal(new DateTime(2024, 2, 29), Nastaveni.Hranice("1m", od));
            Assert.Equal(new DateTime(2022, 3, 31), Nastaveni.Hranice("2r", od));
            Assert.Equal(new DateTime(2023, 3, 31), Nastaveni.Hranice("1y", od));
            Assert.Equal(new DateTime(2024, 3, 1), Nastaveni.Hranice("30", od));
            // Zero means never delete and yields null; an unknown unit and null both throw
            // FormatException.
            Assert.Null(Nastaveni.Hranice("0", od));
            Assert.Throws<FormatException>(() => Nastaveni.Hranice("3 tydny", od));
            Assert.Throws<FormatException>(() => Nastaveni.Hranice(null, od));
        }

        [Fact]
        public void RetenceText_CeskeTvary()
        {
            // Each unit takes the Czech plural form for its count, zero reads nemazat, and text
            // that does not parse comes back unchanged.
            Assert.Equal("1 týden", Nastaveni.RetenceText("1t"));
            Assert.Equal("3 měsíce", Nastaveni.RetenceText("3m"));
            Assert.Equal("5 let", Nastaveni.RetenceText("5r"));
            Assert.Equal("2 dny", Nastaveni.RetenceText("2"));
            Assert.Equal("31 dní", Nastaveni.RetenceText("31d"));
            Assert.Equal("nemazat", Nastaveni.RetenceText("0t"));
            Assert.Equal("abc", Nastaveni.RetenceText("abc"));
        }

        [Fact]
        public void NazevPodleCesty_PamicaPohodaNeboSlozka()
        {
            // PAMICA wins when a path names both programs and POHODA comes next; otherwise the
            // folder name is uppercased, skipping a last folder called data.
            Assert.Equal("PAMICA", ZdrojZalohy.NazevPodleCesty("/srv/Pohoda-Pamica/Data"));
            Assert.Equal("POHODA", ZdrojZalohy.NazevPodleCesty("/srv/stormware/pohoda"));
            Assert.Equal("FIRMA", ZdrojZalohy.NazevPodleCesty(Path.Combine("/srv", "firma", "data")));
            Assert.Equal("UCTO", ZdrojZalohy.NazevPodleCesty("/srv/ucto"));
        }
    }
}

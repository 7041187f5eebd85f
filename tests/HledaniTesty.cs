/*
 * Checks that HledaniPohody.Najdi follows the Data entry of the PohodaDir.ini and PamicaDir.ini
 * files under ProgramFiles and reports only a folder holding databases named like
 * 12345678_2023.mdb. For the test, ProgramFiles points at a temporary tree and is restored
 * afterwards.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace PohodaZaloha.Tests
{
    public class HledaniTesty
    {
        [Fact]
        public void Z2_NajdiPocitaVeSpolehliveSlozceJenDatabazeIcoRok()
        {
            string pf = Environment.GetEnvironmentVariable("ProgramFiles");
            string pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            using (Slozka s = new Slozka())
            {
                s.Soubor("pf/STORMWARE/POHODA/PohodaDir.ini", "[Dirs]\r\nData=" + s["data1"] + "\r\n");
                s.Soubor("pf/STORMWARE/PAMICA/PamicaDir.ini", "[Dirs]\r\nData=" + s["data2"] + "\r\n");
                s.Soubor("data1/12345678_2023.mdb");
                s.Soubor("data1/12345678_2024.mdb");
                s.Soubor("data1/pomocna.mdb");
                // data2 holds only helper.mdb and data1 also has pomocna.mdb, so a single result
                // with a count of 2 shows that such files are not counted and that a folder with
                // none is left out.
                s.Soubor("data2/helper.mdb");
                try
                {
                    Environment.SetEnvironmentVariable("ProgramFiles", s["pf"]);
                    // Clearing the x86 variable keeps the search inside the fake tree.
                    Environment.SetEnvironmentVariable("ProgramFiles(x86)", null);

                    List<NalezenaSlozka> nalez = HledaniPohody.Najdi();

                    NalezenaSlozka n = Assert.Single(nalez);
                    Assert.Equal(s["data1"], n.Cesta);
                    Assert.Equal("POHODA", n.Program);
                    Assert.Equal(2, n.Databazi);
                    Assert.True(n.Jiste);
                }
                finally
                {
                    // These variables belong to the whole process, so they are restored even when
                    // an assertion fails.
                    Environment.SetEnvironmentVariable("ProgramFiles", pf);
                    Environment.SetEnvironmentVariable("ProgramFiles(x86)", pf86);
                }
            }
        }
    }
}

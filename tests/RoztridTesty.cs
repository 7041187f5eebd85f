using System.IO;
using Xunit;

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

                Assert.Equal(0, Slozka.Spust("Roztrid-Zalohy.exe", s.Cesta, "/auto", "zalohy", "/zkouska"));
                Assert.True(File.Exists(s["zalohy/230601_2307_a.zip"]));

                Assert.Equal(0, Slozka.Spust("Roztrid-Zalohy.exe", s.Cesta, "/auto", "zalohy"));
                Assert.True(File.Exists(s["zalohy/2023/06/230601_2307_a.zip"]));
                Assert.True(File.Exists(s["zalohy/2024/01/20240115_b.zip"]));
                Assert.True(File.Exists(s["zalohy/2024/01/240110_c.zip"]));
                Assert.True(File.Exists(s["zalohy/2024/xx/240301_d.zip"]));
                Assert.True(File.Exists(s["zalohy/poznamka.txt"]));
                Assert.Single(Directory.GetFiles(s["zalohy"], "_roztrid-zalohy-protokol-*.txt"));

                Assert.Equal(2, Slozka.Spust("Roztrid-Zalohy.exe", s.Cesta, "/auto", "chybi"));
            }
        }
    }
}

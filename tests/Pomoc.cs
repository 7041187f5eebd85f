using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// ZalohaMdb drží pojmenovaný mutex a Najdi čte proměnnou ProgramFiles: testy běží po jednom.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PohodaZaloha.Tests
{
    /// <summary>Dočasná složka pro jeden test a spuštění sestaveného programu.</summary>
    public sealed class Slozka : IDisposable
    {
        public readonly string Cesta = Path.Combine(Path.GetTempPath(), "pz-test-" + Guid.NewGuid().ToString("N"));

        public Slozka() { Directory.CreateDirectory(Cesta); }

        public string Soubor(string relativni, string obsah = "x")
        {
            string p = Path.Combine(Cesta, relativni);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, obsah);
            return p;
        }

        public string this[string relativni] { get { return Path.Combine(Cesta, relativni); } }

        public void Dispose() { try { Directory.Delete(Cesta, true); } catch { } }

        /// <summary>Spustí exe z výstupní složky testů (leží vedle testovací knihovny) a vrátí jeho kód.</summary>
        public static int Spust(string exe, string pracovni, params string[] argumenty)
        {
            ProcessStartInfo si = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), string.Join(" ", argumenty));
            si.UseShellExecute = false;
            si.WorkingDirectory = pracovni;
            using (Process p = Process.Start(si))
            {
                p.WaitForExit(60000);
                return p.ExitCode;
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SpraakNaarTekst.Tests
{
    public class StartTests
    {
        // Het programma start (proefstart, met een model zodat het modelvenster
        // niet komt), opent zijn hoofdvenster en schrijft dat in het logboek.
        [Fact]
        public void ProgrammaStartMetHoofdvenster()
        {
            string model = Path.Combine(Modellen.MapOpComputer, Modellen.Gekozen.Bestand);
            Directory.CreateDirectory(Modellen.MapOpComputer);
            if (Modellen.Pad(Modellen.Gekozen) == null)
                Proces.Draai("python3", "\"" + Path.Combine(Map.Bron, "stubs", "maak-model.py") + "\" \"" + model + "\"", 60000);
            long begin = File.Exists(Logboek.Bestand) ? new FileInfo(Logboek.Bestand).Length : 0;

            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Mappen.Programma, "Spraak naar tekst.exe") + "\" --proefstart")
                { UseShellExecute = false, WorkingDirectory = Mappen.Programma };
            using (Process p = Process.Start(start))
            {
                try
                {
                    string venster = "";
                    for (int i = 0; i < 60 && venster.Length == 0; i++)
                    {
                        Thread.Sleep(500);
                        venster = Proces.Draai("xdotool", "search --name \"^Spraak naar tekst$\"", 10000).Trim();
                    }
                    Assert.NotEqual("", venster);
                    Assert.False(p.HasExited);
                }
                finally { p.Kill(); }
            }
            string log;
            using (var f = new FileStream(Logboek.Bestand, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                f.Position = begin;
                log = new StreamReader(f).ReadToEnd();
            }
            Assert.Contains("Spraak naar tekst " + Versie.Tekst + " gestart.", log);
            Assert.DoesNotContain(" Fout ", log);
        }
    }

    internal static class Proces
    {
        public static string Draai(string programma, string argumenten, int ms)
        {
            var start = new ProcessStartInfo(programma, argumenten) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(start))
            {
                string uit = p.StandardOutput.ReadToEnd();
                p.WaitForExit(ms);
                return uit;
            }
        }
    }
}

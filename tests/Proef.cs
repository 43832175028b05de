using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SpraakNaarTekst.Tests
{
    // De map van de broncode, gezocht vanaf de testmap.
    internal static class Map
    {
        public static string Bron
        {
            get
            {
                string map = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(map, "src"))) map = Path.GetDirectoryName(map.TrimEnd('/', '\\'));
                return map;
            }
        }
    }

    internal static class Proces
    {
        public static string Draai(string programma, string argumenten, int ms)
        {
            var start = new ProcessStartInfo(programma, argumenten) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(start))
            {
                // Output is read to the end before waiting, so the child cannot block on a full
                // pipe; the timeout only starts after that.
                string uit = p.StandardOutput.ReadToEnd();
                p.WaitForExit(ms);
                return uit;
            }
        }

        // Start het programma (proefstart, met een model zodat het modelvenster niet komt) uit
        // zijn map of uit map, en wacht op het hoofdvenster; venster is leeg als het niet kwam.
        public static Process Programma(string microfoon, out string venster, string map = null)
        {
            // Reading Model first makes sure the model file exists before the program looks for
            // it.
            string model = Proef.Model;
            map = map ?? Mappen.Programma;
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(map, "Spraak naar tekst.exe") + "\" --proefstart")
                { UseShellExecute = false, WorkingDirectory = map };
            if (microfoon != null) start.EnvironmentVariables["SNT_MICROFOON_WAV"] = microfoon;
            Process p = Process.Start(start);
            venster = "";
            // Up to 60 polls of 500 ms, about 30 seconds, for a visible window with exactly this
            // title.
            for (int i = 0; i < 60 && venster.Length == 0; i++)
            {
                Thread.Sleep(500);
                venster = Draai("xdotool", "search --onlyvisible --name \"^Spraak naar tekst$\"", 10000).Trim();
            }
            return p;
        }

        public static long LogLengte { get { return File.Exists(Logboek.Bestand) ? new FileInfo(Logboek.Bestand).Length : 0; } }

        // Wat het logboek na begin schreef.
        public static string Log(long begin)
        {
            // ReadWrite sharing allows reading while the program may still have the log open for
            // writing.
            using (var f = new FileStream(Logboek.Bestand, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                f.Position = begin;
                return new StreamReader(f).ReadToEnd();
            }
        }
    }
}

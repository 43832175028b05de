/*
 * Runs the real program from a temporary copy against a local HTTP server that offers a modified
 * build, then clicks the confirmation dialog with xdotool. It checks the restarted program's log
 * and the executable left on disk. The copy, zip, server, storage and settings are prepared first
 * because the program picks them up at start. The finally block undoes them before the asserts, so
 * a failure cannot leave the update URL set or the process running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SpraakNaarTekst.Tests
{
    /// <summary>
    /// Sharing this collection with other tests that touch the same data and settings makes xUnit
    /// run them one after another, not in parallel.
    /// </summary>
    [Collection("Mappen.Gegevens")]
    public class BijwerkenTests
    {
        // Als een gebruiker: een kopie van het programma vindt op de achtergrond een nieuwere
        // versie op 127.0.0.1 en vraagt of die erop moet; na ja sluit het, zet cmd.exe de nieuwe
        // bestanden over de oude en start het programma opnieuw, ook in een map met een é.
        [Fact]
        public void UpdateWordtGeinstalleerdEnHetProgrammaStartOpnieuw()
        {
            string map = Path.Combine(Path.GetTempPath(), "snt-bijwerken-é-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(map);
            // Copies the whole program tree, keeping each file's path relative to
            // Mappen.Programma, so the update replaces files in this throwaway copy and not in the
            // build under test.
            foreach (string bestand in Directory.GetFiles(Mappen.Programma, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(map + bestand.Substring(Mappen.Programma.Length)));
                File.Copy(bestand, map + bestand.Substring(Mappen.Programma.Length));
            }
            // De nieuwe versie: hetzelfde programma met een hoger bestandsversienummer.
            Encoding latijn = Encoding.GetEncoding(28591);
            // Code page 28591 (ISO-8859-1) maps every byte to exactly one char and back, so string
            // Replace here edits raw bytes. The version is searched as its UTF-16 bytes and only
            // its first character becomes 9, so the file keeps its length.
            string exe = latijn.GetString(File.ReadAllBytes(Path.Combine(map, "Spraak naar tekst.exe")));
            byte[] nieuw = latijn.GetBytes(exe.Replace(latijn.GetString(Encoding.Unicode.GetBytes(Versie.Tekst)),
                latijn.GetString(Encoding.Unicode.GetBytes("9" + Versie.Tekst.Substring(1)))));
            var zip = new MemoryStream();
            using (var pakket = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (Stream s = pakket.CreateEntry("Spraak naar tekst.exe").Open())
                s.Write(nieuw, 0, nieuw.Length);

            // Port 0 lets the OS pick a free port; the listener is stopped at once so HttpListener
            // can bind that port.
            var poort = new TcpListener(IPAddress.Loopback, 0);
            poort.Start();
            string adres = "http://127.0.0.1:" + ((IPEndPoint)poort.LocalEndpoint).Port + "/";
            poort.Stop();
            var server = new HttpListener();
            server.Prefixes.Add(adres);
            server.Start();
            new Thread(() =>
            {
                try
                {
                    // Every request, whatever its path, gets the same zip until server.Stop makes
                    // GetContext throw, which ends the thread.
                    while (true)
                        using (HttpListenerResponse antwoord = server.GetContext().Response)
                            antwoord.OutputStream.Write(zip.ToArray(), 0, (int)zip.Length);
                }
                catch (Exception) { } // de server is gestopt
            }) { IsBackground = true }.Start();
            // Geen vraag over een schijf tussendoor.
            foreach (DriveInfo schijf in Opslag.Schijven()) Opslag.NietGebruiken.Add(Opslag.Serienummer(schijf));
            Opslag.Bewaar();
            Instellingen.Zet("UpdateUrl", adres + "update.zip");
            Instellingen.Bewaar();

            // The log length before launch marks where this run's output starts.
            long begin = Proces.LogLengte;
            string log = "", venster, ja = "";
            byte[] geinstalleerd;
            try
            {
                using (Process p = Proces.Programma(null, out venster, map))
                {
                    Proces.Draai("xdotool", "windowfocus --sync " + venster.Split('\n')[0], 10000);
                    // Polls up to 60 times, 500 ms apart (about 30 seconds), for a visible window
                    // titled exactly Yes; only the first id xdotool prints is used.
                    for (int i = 0; i < 60 && ja.Length == 0; i++)
                    {
                        Thread.Sleep(500);
                        ja = Proces.Draai("xdotool", "search --onlyvisible --name \"^Yes$\"", 10000).Trim();
                    }
                    Proces.Draai("xdotool", "mousemove --window " + ja.Split('\n')[0] + " 5 5 click 1", 10000);
                    Assert.True(p.WaitForExit(30000));
                }
                // Wat na het klaarzetten in het logboek kwam: de nieuwe start.
                for (int i = 0; i < 60 && !log.Contains("Opstart:"); i++)
                {
                    Thread.Sleep(500);
                    string alles = Proces.Log(begin);
                    // Only text from the first "klaargezet" onward counts, so the loop waits up to
                    // about 30 seconds for an "Opstart:" line written after the update was staged,
                    // not the first instance's start line.
                    log = alles.Contains("klaargezet") ? alles.Substring(alles.IndexOf("klaargezet")) : "";
                }
                geinstalleerd = File.ReadAllBytes(Path.Combine(map, "Spraak naar tekst.exe"));
            }
            finally
            {
                // pkill -f matches the full command line, so this ends the restarted program
                // running from the temporary folder before that folder is deleted.
                Proces.Draai("pkill", "-f " + map, 10000);
                Directory.Delete(map, true);
                server.Stop();
                Instellingen.Zet("UpdateUrl", "");
                Instellingen.Bewaar();
            }
            Assert.Contains("Opstart: Spraak naar tekst " + Versie.Tekst + " gestart.", log);
            Assert.Equal(nieuw, geinstalleerd);
        }
    }
}

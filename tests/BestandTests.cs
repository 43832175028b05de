using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace SpraakNaarTekst.Tests
{
    public class BestandTests
    {
        [Fact]
        public void KnipPuntValtInDeStilteVoorDertigSeconden()
        {
            // 40 seconds at 16000 samples per second, loud on every sample.
            float[] geluid = new float[40 * 16000];
            for (int i = 0; i < geluid.Length; i++) geluid[i] = i % 2 == 0 ? 0.5f : -0.5f;
            // 3200 samples, 0.2 seconds of silence, starting at 27 seconds.
            for (int i = 27 * 16000; i < 27 * 16000 + 3200; i++) geluid[i] = 0;

            int eind = UitschrijfVenster.KnipPunt(geluid, 0, 30);
            Assert.InRange(eind, 27 * 16000, 27 * 16000 + 3200);
            // het tweede stuk loopt tot het eind, niet verder
            Assert.Equal(geluid.Length, UitschrijfVenster.KnipPunt(geluid, eind, 30));
        }

        [Fact]
        public void KnipPuntZonderStilteHaaltDeDertigSecondenNet()
        {
            float[] geluid = Enumerable.Repeat(0.5f, 70 * 16000).ToArray();
            // Starting at 10 s with a 30 s limit, the cut must land between 39 and 40 s. That is
            // as late as allowed without passing 40.
            int eind = UitschrijfVenster.KnipPunt(geluid, 10 * 16000, 30);
            Assert.InRange(eind, 39 * 16000, 40 * 16000);
        }

        [Fact]
        public void VoegToeSchoontOpEnLaatLegeStukkenWeg()
        {
            List<Stuk> stukken = new List<Stuk>();
            // Spaces are collapsed and the space before the period is removed. "Bedankt voor het
            // kijken." and the piece equal to the third argument are dropped.
            UitschrijfVenster.VoegToe(stukken, new List<Stuk>
            {
                new Stuk { Tekst = " Het regent  vandaag ." },
                new Stuk { Tekst = "Bedankt voor het kijken." },
                new Stuk { Tekst = "Jansen, Pietersen." },
                new Stuk { Tekst = "maar niet hard." }
            }, "Jansen, Pietersen.", "Kom je morgen ook?");

            Assert.Equal(new[] { "Het regent vandaag.", "maar niet hard." }, stukken.Select(s => s.Tekst));
            // A piece that starts in lower case joins the one before it, whose period becomes a
            // comma.
            Assert.Equal("Het regent vandaag, maar niet hard.", UitschrijfVenster.AlsTekst(stukken));
            // Een gedicteerd e-mailadres wordt aaneengeschreven; "at" voor het eind van een zin niet.
            Assert.Equal("Mail jan.jansen@gmail.com.", Nabewerking.Schoon("Mail jan punt jansen at gmail punt com.", null));
            Assert.Equal("We arrived at home. Then we left.", Nabewerking.Schoon("We arrived at home. Then we left.", null));
        }

        [Fact]
        public void TijdMetUrenAlsHetLangDuurt()
        {
            Assert.Equal("0:00", UitschrijfVenster.Tijd(0));
            // Seconds are truncated, not rounded, so 75.9 gives 1:15. Hours appear only from 3600
            // on: 3725 is 1 h 2 min 5 s.
            Assert.Equal("1:15", UitschrijfVenster.Tijd(75.9));
            Assert.Equal("59:59", UitschrijfVenster.Tijd(3599));
            Assert.Equal("1:02:05", UitschrijfVenster.Tijd(3725));
        }

        [Fact]
        public void WordDocumentHeeftEenAlineaPerRegel()
        {
            string pad = Path.Combine(Path.GetTempPath(), "snt-proef-" + Guid.NewGuid().ToString("N") + ".docx");
            try
            {
                // The &, < and quotes must survive XML escaping, and the blank line in "\r\n\r\n"
                // becomes an empty paragraph.
                TekstVenster.Word(pad, "Piet & Klaas <zeggen> \"hoi\".\r\n\r\nTweede regel");
                using (ZipArchive zip = ZipFile.OpenRead(pad))
                {
                    Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
                    Assert.NotNull(zip.GetEntry("_rels/.rels"));
                    XDocument doc;
                    using (Stream s = zip.GetEntry("word/document.xml").Open()) doc = XDocument.Load(s);
                    XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                    // Each paragraph is read as the text of its first run.
                    string[] alineas = doc.Descendants(w + "p").Select(p => (string)p.Element(w + "r").Element(w + "t")).ToArray();
                    Assert.Equal(new[] { "Piet & Klaas <zeggen> \"hoi\".", "", "Tweede regel" }, alineas);
                }
            }
            finally
            {
                File.Delete(pad);
            }
        }

        // Als een gebruiker: Bestand > Computergeluid opnemen, twee keer snel op Start (de tweede klik
        // valt in het wachten tot de opname loopt en start niets), na drie seconden stoppen en uitschrijven.
        [Fact]
        public void ComputergeluidWordtOpgenomenEnUitgeschreven()
        {
            string map = Path.Combine(Path.GetTempPath(), "snt-proef-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(map);
            string wav = Path.Combine(map, "b.wav");
            Proces.Draai("espeak-ng", "-v nl -w \"" + Path.Combine(map, "a.wav") + "\" \"Goedemorgen, dit is een proef.\"", 30000);
            // Met vijf minuten stilte erachter: de vervanger leest het even in voor de opname loopt.
            Proces.Draai("sox", "\"" + Path.Combine(map, "a.wav") + "\" -r 16000 -c 1 -b 16 \"" + wav + "\" pad 0 300", 30000);
            // Every drive is marked as not to be used and saved, so the started program asks no
            // question about a drive.
            foreach (DriveInfo schijf in Opslag.Schijven()) Opslag.NietGebruiken.Add(Opslag.Serienummer(schijf));
            Opslag.Bewaar();
            Environment.SetEnvironmentVariable("SNT_COMPUTERGELUID_WAV", wav);
            // Only log lines written after this point belong to this run.
            long begin = Proces.LogLengte;
            string log = "", venster, knop = "";
            try
            {
                using (Process p = Proces.Programma(null, out venster))
                {
                    try
                    {
                        // Alt+F opens the File menu and C picks the recording item.
                        Proces.Draai("xdotool", "windowfocus --sync " + venster.Split('\n')[0] + " key alt+f sleep 0.5 key c", 20000);
                        // Waits up to 20 × 0.5 s for the window whose title ends in "Start
                        // recording".
                        for (int i = 0; i < 20 && knop.Length == 0; i++)
                        {
                            Thread.Sleep(500);
                            knop = Proces.Draai("xdotool", "search --onlyvisible --name \"Start recording$\"", 10000).Trim().Split('\n')[0];
                        }
                        // Two clicks 20 ms apart, then after three seconds a third click stops the
                        // recording.
                        Proces.Draai("xdotool", "mousemove --window " + knop + " 5 5 click --repeat 2 --delay 20 1 sleep 3 click 1", 20000);
                        // Allows up to 30 seconds for the transcription to finish or fail.
                        for (int i = 0; i < 60 && !log.Contains("Uitschrijven: Klaar:") && !log.Contains("mislukt"); i++)
                        {
                            Thread.Sleep(500);
                            log = Proces.Log(begin);
                        }
                    }
                    finally { p.Kill(); }
                }
            }
            finally
            {
                // Reset so that later tests in the same process do not pick up this file.
                Environment.SetEnvironmentVariable("SNT_COMPUTERGELUID_WAV", null);
                Directory.Delete(map, true);
            }
            Assert.Contains("Uitschrijven: Klaar: computergeluid-", log);
            Assert.DoesNotContain("mislukt", log);
        }

        [Fact]
        public void MapbewakerSlaatBestandenMetTekstErnaastOver()
        {
            string map = Path.Combine(Path.GetTempPath(), "snt-proef-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(map);
            try
            {
                // a.wav and c.WAV have a text or Word file beside them. Neither they, the name
                // starting with a dot, nor notities.txt are returned, so only b.mp3 and d.M4A
                // remain.
                foreach (string naam in new[] { "a.wav", "a.txt", "b.mp3", "c.WAV", "c.docx", "d.M4A", ".verborgen.wav", "notities.txt" })
                    File.WriteAllText(Path.Combine(map, naam), naam);
                MethodInfo nogTeDoen = typeof(Mapbewaker).GetMethod("NogTeDoen", BindingFlags.NonPublic | BindingFlags.Static);
                List<FileInfo> over = (List<FileInfo>)nogTeDoen.Invoke(null, new object[] { map });
                // Sorted because the listing order of a folder is not fixed.
                Assert.Equal(new[] { "b.mp3", "d.M4A" }, over.Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal));

                // Mislukt het werk aan een bestand, dan is het bij de volgende start weer aan de beurt.
                MethodInfo klaar = typeof(Mapbewaker).GetMethod("Klaar", BindingFlags.NonPublic | BindingFlags.Instance);
                object sleutel = typeof(Mapbewaker).GetMethod("Sleutel", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { over[0] });
                klaar.Invoke(new Mapbewaker(null, () => false, () => { }), new object[] { over[0].FullName, sleutel, null, "Schijf vol" });
                // Laden rereads the stored state, and the failed file must still count as to do.
                Mapbewaker.Laden();
                Assert.Equal(2, ((List<FileInfo>)nogTeDoen.Invoke(null, new object[] { map })).Count);
            }
            finally
            {
                Directory.Delete(map, true);
            }
        }
    }
}

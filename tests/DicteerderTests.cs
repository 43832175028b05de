using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SpraakNaarTekst.Tests
{
    public class DicteerderTests
    {
        // Als een gebruiker: het programma draait, de stand-in-microfoon speelt gesproken Nederlands,
        // xdotool drukt de toetsen. Geeft wat het logboek daarna schreef.
        private static string Dicteer(string toetsen)
        {
            string map = Path.Combine(Path.GetTempPath(), "snt-dicteer-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(map);
            Proces.Draai("espeak-ng", "-v nl -w \"" + Path.Combine(map, "a.wav") + "\" \"Goedemorgen, dit is een proef van het dicteren.\"", 30000);
            // Converted to 16 kHz, mono, 16-bit.
            Proces.Draai("sox", "\"" + Path.Combine(map, "a.wav") + "\" -r 16000 -c 1 -b 16 \"" + Path.Combine(map, "b.wav") + "\"", 30000);
            long begin = Proces.LogLengte;
            string log = "", venster;
            // The wav path is handed to the program as its microphone input.
            using (Process p = Proces.Programma(Path.Combine(map, "b.wav"), out venster))
            {
                try
                {
                    // Focus comes first, then a one-second wait, so the keys reach the program's
                    // window.
                    Proces.Draai("xdotool", "windowfocus --sync " + venster.Split('\n')[0] + " sleep 1 " + toetsen, 20000);
                    // Allows up to 30 seconds until the text is pasted or an error is logged.
                    for (int i = 0; i < 60 && !log.Contains("Geplakt:") && !log.Contains(" Fout "); i++)
                    {
                        Thread.Sleep(500);
                        log = Proces.Log(begin);
                    }
                }
                finally { p.Kill(); }
            }
            Assert.Contains("Dicteren: Geplakt:", log);
            Assert.DoesNotContain(" Fout ", log);
            return log;
        }

        // De tekst wordt uitgeschreven, geplakt en geteld.
        [Fact]
        public void HoudtoetsNeemtOpSchrijftUitEnPlakt()
        {
            // Both keys are held 3.5 seconds and released in reverse order.
            Assert.Contains("Dicteren: Opname gestart met de houdtoets.", Dicteer("keydown Control_L Shift_L sleep 3.5 keyup Shift_L Control_L"));
        }

        // Ctrl+Alt+Spatie start, nog eens stopt; de vervanger van user32 bezorgt WM_HOTKEY.
        [Fact]
        public void VasteToetsStartEnStoptHetDictaat()
        {
            string log = Dicteer("key ctrl+alt+space sleep 3.5 key ctrl+alt+space");
            Assert.Contains("Dicteren: Opname gestart met de vaste toets.", log);
            // The stop must come from the second press, not from the automatic stop.
            Assert.DoesNotContain("Vanzelf gestopt", log);
        }

        /// <summary>
        /// Pretends that exactly the given virtual-key codes are down.
        /// </summary>
        private static System.Func<int, bool> Neer(params int[] toetsen)
        {
            return vk => toetsen.Contains(vk);
        }

        [Fact]
        public void HoudtoetsVraagtBeideToetsenEnStaatUitMetRechterCtrl()
        {
            Instellingen.Zet("RechterCtrl", true);
            Instellingen.Zet("HoudToets", "lctrlshift");
            Sneltoetsen.Keuze houd = Dicteerder.HoudToets();
            // In Windows key codes, 162 is left Ctrl and 160 is left Shift; one of the two alone
            // is not enough.
            Assert.False(Dicteerder.HoudIngedrukt(houd, Neer(162)));
            Assert.True(Dicteerder.HoudIngedrukt(houd, Neer(162, 160)));

            Instellingen.Zet("RechterCtrl", false);
            // With RechterCtrl off, the hold key never counts as pressed.
            Assert.False(Dicteerder.HoudIngedrukt(Dicteerder.HoudToets(), Neer(162, 160)));
            Instellingen.Zet("RechterCtrl", true);
        }

        [Fact]
        public void HerstartNeemtDeNieuweToetsen()
        {
            Instellingen.Zet("RechterCtrl", true);
            Instellingen.Zet("HoudToets", "lctrlshift");
            using (var venster = new System.Windows.Forms.Form())
            {
                // The keys are read when Dicteerder is built, so a later setting change takes
                // effect only after Herstart.
                var dicteerder = new Dicteerder(venster);
                Instellingen.Zet("HoudToets", "f12");
                Assert.True(Dicteerder.HoudIngedrukt(dicteerder.Houd, Neer(162, 160)));
                dicteerder.Herstart();
                Assert.True(Dicteerder.HoudIngedrukt(dicteerder.Houd, Neer(123)));
                Assert.False(Dicteerder.HoudIngedrukt(dicteerder.Houd, Neer(162, 160)));
                Instellingen.Zet("RechterCtrl", false);
                dicteerder.Herstart();
                // With RechterCtrl off, Herstart leaves no hold key at all.
                Assert.Null(dicteerder.Houd);
                dicteerder.Stop();
            }
            // Instellingen is shared state, so the defaults are put back for other tests.
            Instellingen.Zet("RechterCtrl", true);
            Instellingen.Zet("HoudToets", "lctrlshift");
        }

        [Fact]
        public void CtrlShiftMetEenAndereToetsOfEvenGetiktIsGeenDictaat()
        {
            Sneltoetsen.Keuze ctrlShift = Sneltoetsen.HoudToetsen[0];
            // The generic Ctrl (17) and Shift (16) codes belong to the combination, while 37
            // counts as another key. For F12 (123), the extra 65 does not count.
            Assert.False(Dicteerder.AndereToets(ctrlShift, Neer(162, 160, 17, 16)));
            Assert.True(Dicteerder.AndereToets(ctrlShift, Neer(162, 160, 17, 16, 37)));
            Assert.False(Dicteerder.AndereToets(Sneltoetsen.HoudToetsen.First(k => k.Id == "f12"), Neer(123, 65)));
            // Een korte tik op Ctrl+Shift begint niets, F12 meteen.
            Assert.False(Dicteerder.MagBeginnen(ctrlShift, 0.1));
            Assert.True(Dicteerder.MagBeginnen(ctrlShift, 0.3));
            Assert.True(Dicteerder.MagBeginnen(Sneltoetsen.HoudToetsen.First(k => k.Id == "f12"), 0));
        }

        [Fact]
        public void VasteToetsStoptNaStilteOfMaximaleDuur()
        {
            // The second argument reaching the third (30) stops on silence. A first argument of
            // 600 with a fourth of 10 stops on duration. With the third and fourth both 0, nothing
            // stops.
            Assert.Null(Dicteerder.Stopreden(100, 29.9, 30, 10));
            Assert.Equal("SayStopSilence", Dicteerder.Stopreden(100, 30, 30, 10));
            Assert.Equal("SayStopMaxTime", Dicteerder.Stopreden(600, 0, 30, 10));
            Assert.Null(Dicteerder.Stopreden(5000, 5000, 0, 0));
        }

        [Fact]
        public void TeKortOfStilGeeftNiets()
        {
            // A length that is too short (0.3) or a level with no sound (0) gives nothing.
            Assert.False(Dicteerder.Bruikbaar(0.3, 0.5));
            Assert.False(Dicteerder.Bruikbaar(4, 0));
            Assert.True(Dicteerder.Bruikbaar(4, 0.3));
        }

        [Fact]
        public void LeesDatVoorIsEenOpdrachtZolangDieAanStaat()
        {
            Instellingen.Zet("VoorleesOpdracht", true);
            Assert.True(Dicteerder.IsOpdracht("Lees dat maar voor."));
            // The phrase must be the whole sentence; a longer sentence is plain text.
            Assert.False(Dicteerder.IsOpdracht("Lees dat voor aan de kinderen van de buren."));
            Instellingen.Zet("VoorleesOpdracht", false);
            Assert.False(Dicteerder.IsOpdracht("Lees dat voor."));
            Instellingen.Zet("VoorleesOpdracht", true);
        }

        [Fact]
        public void SpatieErtussenAlleenWaarNodig()
        {
            Instellingen.Zet("SpatieErtussen", true);
            // A space goes in only when Ervoor is non-empty or unknown (null); an empty Ervoor
            // gets none.
            Assert.Equal(" Dit klopt.", Dicteerder.Vorm(new Invulveld.Info { Ervoor = "Hallo." }, "Dit klopt."));
            Assert.Equal("Dit klopt.", Dicteerder.Vorm(new Invulveld.Info { Ervoor = "" }, "Dit klopt."));
            Assert.Equal(" Dit klopt.", Dicteerder.Vorm(new Invulveld.Info(), "Dit klopt."));
            Instellingen.Zet("SpatieErtussen", false);
            Assert.Equal("Dit klopt.", Dicteerder.Vorm(new Invulveld.Info { Ervoor = "Hallo." }, "Dit klopt."));
            Instellingen.Zet("SpatieErtussen", true);
        }

        [Fact]
        public void HetVeldBepaaltDeTekst()
        {
            Instellingen.Zet("SpatieErtussen", false);
            // A short field loses the closing period even with SpatieErtussen off; a search field
            // loses it only while Zoekvak is on.
            Assert.Equal("Vergadering morgen", Dicteerder.Vorm(new Invulveld.Info { Soort = Invulveld.Soort.Kort }, "Vergadering morgen."));
            Instellingen.Zet("Zoekvak", true);
            Assert.Equal("Weer in Utrecht", Dicteerder.Vorm(new Invulveld.Info { Soort = Invulveld.Soort.Zoek }, "Weer in Utrecht."));
            Instellingen.Zet("Zoekvak", false);
            Assert.Equal("Weer in Utrecht.", Dicteerder.Vorm(new Invulveld.Info { Soort = Invulveld.Soort.Zoek }, "Weer in Utrecht."));
            Instellingen.Zet("Zoekvak", true);
            Instellingen.Zet("SpatieErtussen", true);
        }
    }
}

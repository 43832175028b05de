using System;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    // ---------------------------------------------------------------------
    // MicrofoonTest
    //
    // Test een microfoon stap voor stap. Eerst hoor je dat de test begint,
    // dan klinkt een signaal, dan neemt hij vier seconden op en speelt hij
    // de opname terug. Daarna volgt een melding met de naam van de
    // microfoon en hoe luid de opname was.
    // ---------------------------------------------------------------------
    internal static class MicrofoonTest
    {
        /// <summary>
        /// Four seconds of recording, read back below as 16000 samples of two bytes, which is
        /// 128000 bytes.
        /// </summary>
        private const int OpnameMs = 4000;
        private static bool bezig;
        public static bool Bezig { get { return bezig; } }

        public static void Start(Form venster, string id)
        {
            // A second start while a test is running is ignored; every path that ends the test
            // must clear bezig again, or the test stays locked.
            if (bezig)
                return;
            if (Microfoons.Lijst().Count == 0)
            {
                Melding.Fout(venster, Teksten.T("MsgNoMic"));
                return;
            }
            // Set only after the microphone check, so an early return leaves the test free to
            // start.
            bezig = true;

            var opname = new Opname();
            Spraak.Zeg(Teksten.T("MsgTestIntro"));

            // eerst volledig zeggen, met het signaal vlak voor het stilvalt
            Na(2800, delegate
            {
                Geluidjes.Speel(Geluid.Start, true);
                Na(250, delegate
                {
                    opname.Start(id);
                    Na(OpnameMs, delegate
                    {
                        // Recording stops before the stop sound plays, so that sound is not in the
                        // recording.
                        byte[] samples = opname.Stop();
                        Geluidjes.Speel(Geluid.Stop, true);
                        if (!opname.Gestart || opname.Fout.Length > 0)
                        {
                            bezig = false;
                            // The owner is looked up only now, because the window may have closed
                            // during the test.
                            Melding.Fout(Eigenaar(venster), FoutTekst(opname));
                            return;
                        }
                        // even uitademen voor het terugspelen
                        Na(500, delegate
                        {
                            Geluidjes.SpeelWav(Opname.Wav(samples, 16000));
                            // Playback length at 32000 bytes per second plus 400 ms of slack, e.g.
                            // 128000 bytes gives 4000 + 400 = 4400 ms.
                            int terug = (int)(samples.Length / 32000.0 * 1000) + 400;
                            Na(terug, delegate
                            {
                                bezig = false;
                                Melding.Info(Eigenaar(venster), Uitslag(opname.MaxPiek, id));
                            });
                        });
                    });
                });
            });
        }

        /// <summary>
        /// Wat er misging, in woorden die iemand kan gebruiken. Eén plaats,
        /// zodat Proberen in het modelvenster en deze test het op dezelfde
        /// manier zeggen.
        /// </summary>
        public static string FoutTekst(Opname opname)
        {
            // -2147024891 is 0x80070005: Windows zei nee. Dat verdient een
            // eigen zin in plaats van een rauw nummer.
            if (opname.FoutCode == -2147024891)
                return Teksten.T("MsgMicNoAccess");
            return string.Format(Teksten.T("MsgMicError"), opname.Fout);
        }

        private static string Uitslag(double piek, string id)
        {
            string naam = "";
            // The last matching device wins; with no match the default device's name is used, or
            // an empty name if there is none.
            foreach (Apparaat a in Microfoons.Lijst())
                if (a.Id == id) naam = a.Naam;
            if (naam.Length == 0)
            {
                Apparaat d = Microfoons.Standaard();
                naam = d != null ? d.Naam : "";
            }
            string waarde;
            // The checks run in this order: below 0.002 is silent, below 0.03 quiet, above 0.97
            // loud, anything else good.
            if (piek < 0.002)
                waarde = Teksten.T("MsgTestSilent");
            else if (piek < 0.03)
                waarde = Teksten.T("MsgTestQuiet");
            else if (piek > 0.97)
                waarde = Teksten.T("MsgTestLoud");
            else
                waarde = Teksten.T("MsgTestGood");
            Logboek.Info("Microfoon testen", naam + ": piek " + piek.ToString("0.000"));
            return string.Format(Teksten.T("MsgTestResult"), naam, waarde);
        }

        // Geen eigenaar meer als het venster intussen gesloten of verborgen is.
        private static IWin32Window Eigenaar(Form venster)
        {
            if (venster == null || venster.IsDisposed || !venster.Visible)
                return null;
            return venster;
        }

        private static void Na(int ms, Action doe)
        {
            // WinForms-timer: dit draait op de schermdraad, dus Speel en Info
            // mogen er zo nodig rechtstreeks naar toe.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            // A timer interval must be above zero, so 0 or a negative delay becomes 1 ms.
            t.Interval = Math.Max(1, ms);
            // The timer stops and is disposed before the action runs, so each step fires exactly
            // once.
            t.Tick += delegate { t.Stop(); t.Dispose(); doe(); };
            t.Start();
        }
    }
}

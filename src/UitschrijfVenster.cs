/*
 * Transcribes an audio or video file on a background thread while a modal dialog shows progress.
 * Uitschrijven checks FFmpeg and the model, shows the dialog, and afterwards reads its tekst, fout
 * and stoppen fields to report the result. The static Open flag stays set for the whole dialog.
 * Shown starts the worker Werk and a 500 ms UI timer whose Volg reads the volatile progress fields
 * and closes the dialog once the thread ends. Werk cuts the samples into pieces with KnipPunt,
 * transcribes each piece, cleans it through VoegToe and joins the pieces with AlsTekst.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    // Schrijft een geluids- of videobestand uit, in stukken van 30 seconden,
    // met een voortgangsbalk en een stopknop. Daarna staat de tekst in een
    // TekstVenster. Gestopt? Dan blijft wat al klaar was.
    internal class UitschrijfVenster : Form
    {
        // Zolang er een open is, wacht de mapbewaker.
        public static bool Open;

        // Zoveel seconden kan Whisper in één keer aan.
        private const int StukSeconden = 30;

        private readonly string pad;
        private readonly string modelPad;
        private readonly bool vertalen;
        private readonly Label stand;
        private readonly ProgressBar balk;
        /// <summary>
        /// Runs on the UI thread every half second to poll the worker's progress.
        /// </summary>
        private readonly System.Windows.Forms.Timer klok = new System.Windows.Forms.Timer { Interval = 500 };
        private Thread draad;
        /// <summary>
        /// Written by the UI thread and read by the worker between pieces, which is why it is
        /// volatile.
        /// </summary>
        private volatile bool stoppen;
        /// <summary>
        /// Set once totaal holds the full sample count, so Volg does not show progress before
        /// reading is done.
        /// </summary>
        private volatile bool gelezen;
        private volatile int totaal, gedaan; // in samples
        private string recorder = "";
        /// <summary>
        /// The last tens-of-percent step announced; -1 means nothing has been announced yet.
        /// </summary>
        private int gemeld = -1;
        /// <summary>
        /// Written by Werk and read by Uitschrijven after the dialog closes; fout stays null on
        /// success.
        /// </summary>
        private string tekst = "";
        private string fout;

        // Vanuit het menu: een bestand kiezen en uitschrijven.
        public static void Kies(Form eigenaar)
        {
            string pad = Bestandskiezer.Kies(eigenaar);
            if (pad != null) Uitschrijven(eigenaar, pad);
        }

        // Een bestand uitschrijven (ook de opname van computergeluid); modaal.
        public static void Uitschrijven(Form eigenaar, string pad)
        {
            string naam = Path.GetFileName(pad);
            // Een WAV-bestand lukt ook zonder FFmpeg.
            if (!string.Equals(Path.GetExtension(pad), ".wav", StringComparison.OrdinalIgnoreCase) && FFmpeg.Ffmpeg == null && !FFmpeg.Zoek())
            {
                // Reached for a non-WAV file when no FFmpeg is known and Zoek finds none: a
                // download is offered and nothing is transcribed.
                FFmpeg.VraagOmDownload(eigenaar);
                return;
            }
            bool vertalen = Modellen.Vertalen;
            // The model depends on the translate setting, and a missing model is reported with the
            // matching message.
            string modelPad = Modellen.Pad(Modellen.Voor(vertalen));
            if (modelPad == null)
            {
                Melding.Info(eigenaar, Teksten.T(vertalen ? "SayNoTranslateModel" : "SayNoModel"));
                return;
            }

            Logboek.Info("Uitschrijven", "Begin: " + naam);
            string tekst, fout;
            bool gestopt;
            // Open is reset in finally so it cannot stay set after an exception from the dialog.
            Open = true;
            try
            {
                using (UitschrijfVenster venster = new UitschrijfVenster(pad, modelPad, vertalen))
                {
                    venster.ShowDialog(eigenaar);
                    tekst = venster.tekst;
                    fout = venster.fout;
                    // Read before the using block disposes the window; stoppen tells whether the
                    // user stopped the run.
                    gestopt = venster.stoppen;
                }
            }
            finally
            {
                Open = false;
            }

            if (fout != null)
            {
                Geluidjes.Speel(Geluid.Fout, false);
                Melding.Fout(eigenaar, string.Format(Teksten.T("ErrTranscribe"), fout));
                return;
            }
            // After a stop, empty text gives no message; without a stop, the user is told nothing
            // was found.
            if (tekst.Length == 0)
            {
                if (!gestopt) Melding.Info(eigenaar, string.Format(Teksten.T("MsgTranscribeNothing"), naam));
                return;
            }
            Logboek.Info("Uitschrijven", (gestopt ? "Gestopt: " : "Klaar: ") + naam);
            // History and counter failures are only logged, so the text is still shown.
            try { Geschiedenis.Toevoegen(tekst, naam); } catch (Exception e) { Logboek.Fout("Geschiedenis", e); }
            try { Teller.Bestand(tekst); } catch (Exception e) { Logboek.Fout("Teller", e); }
            Geluidjes.Speel(Geluid.Klaar, false);
            TekstVenster.Toon(eigenaar, tekst, pad);
        }

        private UitschrijfVenster(string pad, string modelPad, bool vertalen)
        {
            this.pad = pad;
            this.modelPad = modelPad;
            this.vertalen = vertalen;
            Text = string.Format(Teksten.T("TitleTranscribe"), Path.GetFileName(pad));
            Font = new Font("Segoe UI", 12);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            ClientSize = new Size(640, 190);

            stand = new Label { Location = new Point(16, 16), Size = new Size(608, 56), Text = string.Format(Teksten.T("StatusTranscribeRead"), Path.GetFileName(pad)) };
            balk = new ProgressBar { Location = new Point(16, 80), Size = new Size(608, 26), AccessibleName = Teksten.T("LblTranscribeProgress") };
            Button stop = new Button { Text = Teksten.T("BtnStopTranscribe"), Location = new Point(16, 124), AutoSize = true, MinimumSize = new Size(160, 44) };
            stop.Click += (s, e) => Stop();
            Controls.AddRange(new Control[] { stand, balk, stop });
            CancelButton = stop;

            klok.Tick += (s, e) => Volg();
            // Closing is refused while the worker is alive and becomes a stop request. The dialog
            // then closes itself once Volg sees that the thread has ended.
            FormClosing += (s, e) =>
            {
                if (draad != null && draad.IsAlive) { e.Cancel = true; Stop(); }
            };
            Shown += (s, e) =>
            {
                stop.Focus();
                Spraak.Zeg(stand.Text);
                // A background thread does not keep the process alive if the program exits during
                // a transcription.
                draad = new Thread(Werk) { IsBackground = true };
                draad.Start();
                klok.Start();
            };
        }

        // Na het stuk dat nu loopt, stopt het uitschrijven.
        private void Stop()
        {
            // Repeated presses are ignored. The worker finishes its current piece before it sees
            // the flag.
            if (stoppen) return;
            stoppen = true;
            stand.Text = Teksten.T("StatusTranscribeStopping");
            Spraak.Zeg(stand.Text);
        }

        private void Volg()
        {
            if (gelezen)
            {
                // The long cast keeps gedaan * 100 from overflowing int beyond about 21 million
                // samples; e.g. 240000 of 960000 gives 25.
                int pct = totaal > 0 ? (int)Math.Min(100, (long)gedaan * 100 / totaal) : 100;
                balk.Value = pct;
                // de eerste keer na het lezen: een herkende recorder hoorbaar melden
                if (gemeld < 0 && recorder.Length > 0) Spraak.Zeg(string.Format(Teksten.T("StatusRecorder"), recorder));
                if (!stoppen)
                {
                    stand.Text = string.Format(Teksten.T("StatusTranscribeFile"), Tijd(gedaan / 16000d), Tijd(totaal / 16000d))
                        + (recorder.Length > 0 ? "\n" + string.Format(Teksten.T("StatusRecorder"), recorder) : "");
                }
                // Speaks once per new tens step below 100. The first tick after reading normally
                // sets step 0 silently, so the recorder note above is spoken then; a later 25
                // percent announces 20.
                if (pct / 10 > gemeld && pct < 100)
                {
                    gemeld = pct / 10;
                    if (pct >= 10) Spraak.Zeg(string.Format(Teksten.T("SayPercent"), gemeld * 10));
                }
            }
            // The dialog closes through DialogResult only after the worker has ended, whether it
            // finished, was stopped or failed.
            if (draad != null && !draad.IsAlive)
            {
                klok.Stop();
                DialogResult = DialogResult.OK;
            }
        }

        // Op de eigen draad: lezen, in stukken knippen en uitschrijven.
        private void Werk()
        {
            try
            {
                // Recorder recognition runs only when the noise filter is on.
                bool filter = Instellingen.JaNee("RuisFilter", true);
                if (filter && Recorder.Aan) recorder = Recorder.Naam(Recorder.Herken(pad));
                float[] alles = FFmpeg.Lees16kMono(pad, filter);
                totaal = alles.Length;
                // gelezen is set only after totaal, so Volg never works from a total of zero once
                // reading is done.
                gelezen = true;
                string hint = Woordenboek.Hint();
                string taal = Modellen.TaalVoor(modelPad, alles);
                // Translation happens only when it is requested and the detected language is not
                // English.
                bool vertaal = vertalen && taal != "en";
                string prompt = Nabewerking.Prompt(false, vertaal || taal == "en");
                List<Stuk> stukken = new List<Stuk>();
                int begin = 0;
                // stoppen is checked only between pieces, so a stop takes effect after the running
                // piece.
                while (begin < alles.Length && !stoppen)
                {
                    int eind = KnipPunt(alles, begin, StukSeconden);
                    float[] stuk = new float[eind - begin];
                    Array.Copy(alles, begin, stuk, 0, stuk.Length);
                    int vanaf = begin;
                    // The callback maps 0 to 100 within this piece onto the whole file: a
                    // 480000-sample piece starting at 960000 gives 1200000 at 50. The TimeSpan
                    // passes the piece's start in seconds.
                    List<Stuk> klaar = Herkenner.UitschrijvenMetTijden(modelPad, stuk, taal, prompt,
                        p => gedaan = vanaf + (int)((long)stuk.Length * Math.Max(0, Math.Min(100, p)) / 100),
                        TimeSpan.FromSeconds(begin / 16000d), vertaal);
                    VoegToe(stukken, klaar, hint, prompt);
                    begin = eind;
                    // After each piece, progress jumps to the piece's exact end, whatever the last
                    // callback value was.
                    gedaan = begin;
                }
                // Reached after the last piece or after a stop, so a stopped run keeps the text of
                // the pieces already finished.
                tekst = AlsTekst(stukken);
            }
            catch (Exception e)
            {
                Logboek.Fout("Uitschrijven", e);
                // Only the message is kept; Uitschrijven shows it after the dialog closes.
                fout = e.Message;
            }
        }

        // "m:ss", vanaf een uur "u:mm:ss".
        public static string Tijd(double seconden)
        {
            // Fractions are floored and negatives become zero: 65.9 gives 1:05, and 3725 gives
            // 1:02:05.
            TimeSpan t = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconden)));
            if (t.TotalHours >= 1) return string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds);
            return string.Format("{0}:{1:00}", t.Minutes, t.Seconds);
        }

        // Het einde van het stuk dat bij begin start: hooguit seconden lang, geknipt op
        // de stilste tiende seconde van de laatste vijf seconden, zodat er geen woord
        // doormidden gaat. Nooit voorbij het einde.
        public static int KnipPunt(float[] samples, int begin, int seconden)
        {
            // At 16000 samples per second, 30 seconds from begin 0 ends at 480000; if that reaches
            // the end of the samples, the rest becomes one piece.
            int doel = begin + seconden * 16000;
            if (doel >= samples.Length) return samples.Length;
            const int blok = 1600;
            int beste = doel;
            double minst = double.MaxValue;
            // Windows of 1600 samples (0.1 s), overlapping by half, cover the last five seconds
            // before doel and never start before begin. For doel 480000 they run from 400000 until
            // a window would pass 480000.
            for (int b = Math.Max(begin, doel - 5 * 16000); b + blok <= doel; b += blok / 2)
            {
                double som = 0;
                for (int i = b; i < b + blok; i++) som += samples[i] * samples[i];
                // bij gelijke stilte de latere: dan wordt het stuk zo lang mogelijk
                if (som <= minst) { minst = som; beste = b + blok / 2; }
            }
            // The cut lies in the middle of the quietest window, e.g. 479200 when the window at
            // 478400 is quietest. If no window fits, doel itself is returned.
            return beste;
        }

        // De nieuwe stukken met het woordenboek erop en opgeschoond; lege stukken vallen weg.
        public static void VoegToe(List<Stuk> stukken, List<Stuk> nieuw, string hint, string prompt)
        {
            foreach (Stuk stuk in nieuw)
            {
                // Each Stuk is changed in place: the dictionary is applied first, then the cleanup
                // with the prompt.
                stuk.Tekst = Nabewerking.Schoon(Woordenboek.Toepassen(stuk.Tekst, hint), prompt);
                if (stuk.Tekst.Length > 0) stukken.Add(stuk);
            }
        }

        public static string AlsTekst(List<Stuk> stukken)
        {
            // Joins only the texts; the pieces' timestamps are not used here.
            return Nabewerking.Samenvoegen(stukken.Select(s => s.Tekst).ToList());
        }
    }
}

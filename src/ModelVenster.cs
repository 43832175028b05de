/*
 * Dialog listing every model in Modellen.Alle, one row each in the same order, so a list index
 * maps directly to a Model. From the selected row the user can download, choose, try or delete a
 * model. A download runs in a ModelDownload on its own thread, while a 500 ms timer polls it on
 * the window thread to update the bar, the label and spoken progress, and handles the result once
 * Bezig is false. Trying a model chains one-shot timers through the spoken intro, a beep and six
 * seconds of recording, then transcribes on a background thread that a second timer polls. Closing
 * is refused during a trial and must be confirmed during a download.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    /// <summary>
    /// Het venster Spraakmodel.
    /// </summary>
    internal class ModelVenster : Form
    {
        private readonly ListBox lijst;
        private readonly ProgressBar balk;
        private readonly Label stand;
        private readonly Button downloaden;
        /// <summary>
        /// The running or last-started download; set to null once VolgDownload has handled its
        /// outcome.
        /// </summary>
        private ModelDownload download;
        /// <summary>
        /// Blocks a second trial and closing the window while a trial runs.
        /// </summary>
        private bool proefBezig;
        private readonly Timer klok = new Timer { Interval = 500 };
        /// <summary>
        /// The last tens of percent that were reported; -1 so that the first poll counts as new.
        /// </summary>
        private int gemeld = -1;

        public ModelVenster(bool meteenDownloaden, Model kies = null)
        {
            Text = Teksten.Kaal(Teksten.T("MiModel"));
            Font = new Font("Segoe UI", 12);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(760, 470);

            Label uitleg = new Label { Text = Teksten.T("LblModels"),
                AutoSize = true, Location = new Point(16, 12), MaximumSize = new Size(730, 0) };
            lijst = new ListBox();
            lijst.Location = new Point(16, 84);
            lijst.Size = new Size(728, 170);
            lijst.IntegralHeight = false;
            lijst.AccessibleName = Teksten.T("LblModelList");
            stand = new Label { Location = new Point(16, 266), Size = new Size(728, 30),
                                Text = "" };
            balk = new ProgressBar { Location = new Point(16, 300), Size = new Size(728, 26),
                                     Minimum = 0, Maximum = 100,
                                     AccessibleName = Teksten.T("LblDownloadProgress") };

            downloaden = Knop("BtnDownload", 16);
            Button gebruiken = Knop("BtnUseModel", 200);
            Button proberen = Knop("BtnTryModel", 384);
            Button verwijderen = Knop("BtnDeleteModel", 568);

            Button sluiten = new Button();
            sluiten.Text = Teksten.T("BtnClose");
            sluiten.Location = new Point(16, 408);
            sluiten.AutoSize = true;
            sluiten.MinimumSize = new Size(176, 44);
            sluiten.DialogResult = DialogResult.Cancel;

            Controls.AddRange(new Control[] {
                uitleg, lijst, stand, balk, downloaden, gebruiken, proberen,
                verwijderen, sluiten });
            CancelButton = sluiten;

            // One button both starts and stops; its text is switched in StartDownload and
            // VolgDownload.
            downloaden.Click += (s, e) =>
            {
                if (download != null && download.Bezig) StopDownload();
                else StartDownload();
            };
            gebruiken.Click += (s, e) => Gebruik();
            proberen.Click += (s, e) => Probeer();
            verwijderen.Click += (s, e) => Verwijder();
            lijst.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    Gebruik();
                }
            };
            klok.Tick += (s, e) => VolgDownload();
            FormClosing += Sluiten;
            Vul(kies ?? Modellen.Gekozen);
            Shown += (s, e) =>
            {
                lijst.Focus();
                // Runs only once the window is on screen, after the list has focus.
                if (meteenDownloaden) StartDownload();
            };
        }

        private Button Knop(string sleutel, int x)
        {
            Button b = new Button();
            b.Text = Teksten.T(sleutel);
            b.Location = new Point(x, 350);
            b.AutoSize = true;
            b.MinimumSize = new Size(176, 44);
            return b;
        }

        private Model Gekozen
        {
            get
            {
                int i = lijst.SelectedIndex;
                // Valid because Vul adds rows in the order of Modellen.Alle; no selection or an
                // out-of-range index gives null.
                return i < 0 || i >= Modellen.Alle.Count ? null : Modellen.Alle[i];
            }
        }

        private void Vul(Model kies)
        {
            lijst.BeginUpdate();
            lijst.Items.Clear();
            foreach (var m in Modellen.Alle)
            {
                // Pad counts a file of at most 1,000,000 bytes as absent, so such a file shows as
                // not downloaded.
                string status = Modellen.Pad(m) != null
                    ? Teksten.T("ModelDownloaded") : Teksten.T("ModelNotDownloaded");
                if (m == Modellen.Gekozen) status += ", " + Teksten.T("ModelInUse");
                lijst.Items.Add(m.Id + ": " + Teksten.T(m.Omschrijving) + " "
                                + Modellen.Grootte(m.Grootte) + ". " + status + ".");
            }
            lijst.EndUpdate();
            // IndexOf gives -1 for a null or unknown model, and Math.Max then selects the first
            // row.
            lijst.SelectedIndex = Math.Max(0, Modellen.Alle.IndexOf(kies));
        }

        private void StartDownload()
        {
            Model m = Gekozen;
            if (m == null) return;
            if (Modellen.Pad(m) != null)
            {
                Melding.Info(this, Teksten.T("MsgModelAlready"));
                return;
            }
            download = new ModelDownload(m);
            download.Start();
            // Reset so that a new download announces its progress from the start again.
            gemeld = -1;
            downloaden.Text = Teksten.T("BtnStopDownload");
            stand.Text = string.Format(Teksten.T("StatusDownloadStart"), m.Id);
            Spraak.Zeg(stand.Text);
            klok.Start();
        }

        private void StopDownload()
        {
            if (download == null || !download.Bezig) return;
            download.Stop();
        }

        private void VolgDownload()
        {
            if (download == null) { klok.Stop(); return; }
            int pct = download.Procent;
            // ProgressBar rejects values outside 0 to 100, so the value is clamped.
            balk.Value = Math.Max(0, Math.Min(100, pct));
            stand.Text = string.Format(Teksten.T("StatusDownload"), pct,
                             Modellen.Grootte(download.Binnen),
                             Modellen.Grootte(download.Totaal));
            // Voortgang hoorbaar, maar niet elke halve seconde.
            if (pct / 10 > gemeld && pct < 100)
            {
                gemeld = pct / 10;
                if (pct >= 10)
                    Spraak.Zeg(string.Format(Teksten.T("SayPercent"), gemeld * 10));
            }
            // Keep polling while the worker runs; the code below runs once per download.
            if (download.Bezig) return;

            klok.Stop();
            downloaden.Text = Teksten.T("BtnDownload");
            Model m = download.Model;
            ModelDownload d = download;
            // The timer is stopped and the field cleared before any message box, so this outcome
            // is handled only once and a new download can start.
            download = null;
            if (d.Klaar)
            {
                balk.Value = 100;
                // Het vertaalmodel wordt niet gekozen als het gekozen model niet
                // kan vertalen: dat blijft staan.
                bool vertaal = m == Modellen.VertaalModel && !Modellen.KanVertalen(Modellen.Gekozen);
                if (!vertaal) Modellen.Gekozen = m;
                Vul(m);
                stand.Text = Teksten.T("StatusDownloadDone");
                Geluidjes.Speel(Geluid.Stop, true);   // klaar
                Melding.Info(this, string.Format(
                    Teksten.T(vertaal ? "MsgTranslateModelDone" : "MsgDownloadDone"), m.Id));
            }
            else if (d.Gestopt)
            {
                stand.Text = Teksten.T("StatusDownloadStopped");
                Spraak.Zeg(stand.Text);
            }
            else
            {
                stand.Text = "";
                // Fout holds the worker's exception message.
                Melding.Fout(this, string.Format(Teksten.T("ErrDownload"), d.Fout));
            }
        }

        private void Gebruik()
        {
            Model m = Gekozen;
            if (m == null) return;
            // A model that is not on disk cannot be chosen.
            if (Modellen.Pad(m) == null)
            {
                Melding.Info(this, Teksten.T("MsgModelNotYet"));
                return;
            }
            Modellen.Gekozen = m;
            Vul(m);
            Spraak.Zeg(string.Format(Teksten.T("MsgModelChosen"), m.Id));
        }

        private void Verwijder()
        {
            Model m = Gekozen;
            if (m == null) return;
            string pad = Modellen.Pad(m);
            if (pad == null)
            {
                Melding.Info(this, Teksten.T("MsgModelNotYet"));
                return;
            }
            // Deleting is ignored while a download runs.
            if (download != null && download.Bezig) return;
            if (!Melding.JaNee(this, string.Format(Teksten.T("AskDeleteModel"),
                                    m.Id, Modellen.Grootte(m.Grootte)))) return;
            try
            {
                Herkenner.Vrijgeven();   // bestand kan anders niet worden verwijderd
                File.Delete(pad);
                // Pad searches the folder next to the program first, so if a second copy exists in
                // the local folder, the row still shows the model as downloaded.
                Vul(m);
                Spraak.Zeg(Teksten.T("MsgModelDeleted"));
            }
            catch (Exception f)
            {
                Logboek.Fout("Model verwijderen", f);
                Melding.Fout(this, Teksten.T("ErrDeleteModel") + "\n\n" + f.Message);
            }
        }

        /// <summary>
        /// Opnemen, uitschrijven en de uitslag tonen, vanuit dit venster.
        /// </summary>
        private void Probeer()
        {
            if (proefBezig) return;
            Model m = Gekozen;
            if (m == null) return;
            string pad = Modellen.Pad(m);
            if (pad == null)
            {
                Melding.Info(this, Teksten.T("MsgModelNotYet"));
                return;
            }
            if (Microfoons.Lijst().Count == 0)
            {
                Melding.Fout(this, Teksten.T("MsgNoMic"));
                return;
            }
            proefBezig = true;

            // When no microphone is in use, an empty id is passed to Opname.Start.
            Apparaat mic = Microfoons.InGebruik();
            var opname = new Opname();
            Spraak.Zeg(Teksten.T("MsgTryIntro"));
            // Timeline: 3500 ms for the intro, a beep, 250 ms, then 6000 ms of recording.
            Na(3500, delegate
            {
                Geluidjes.Speel(Geluid.Start, true);
                Na(250, delegate
                {
                    opname.Start(mic != null ? mic.Id : "");
                    Na(6000, delegate
                    {
                        byte[] pcm = opname.Stop();
                        Geluidjes.Speel(Geluid.Stop, true);
                        if (!opname.Gestart || opname.Fout.Length > 0)
                        {
                            proefBezig = false;
                            Melding.Fout(Eigenaar(), MicrofoonTest.FoutTekst(opname));
                            return;
                        }
                        // The text tells whether the model still has to be loaded before
                        // transcription starts.
                        stand.Text = Herkenner.IsGeladen(pad)
                            ? Teksten.T("StatusTranscribing") : Teksten.T("StatusLoadingModel");
                        Spraak.Zeg(stand.Text);
                        // Conversion happens here on the window thread; the background thread only
                        // reads pad and samples.
                        float[] samples = Herkenner.NaarFloat(pcm);
                        string uitslag = null, mislukt = null;
                        // uitslag and mislukt are written by this thread and read by the timer
                        // only after IsAlive is false.
                        var draad = new System.Threading.Thread(delegate ()
                        {
                            try { uitslag = Woordenboek.Uitschrijven(pad, samples, null, false, null); }
                            catch (Exception f)
                            {
                                Logboek.Fout("Proberen", f);
                                mislukt = f.Message;
                            }
                        });
                        draad.IsBackground = true;
                        draad.Start();
                        // Polls every 200 ms instead of blocking the window thread with a wait.
                        Timer wacht = new Timer { Interval = 200 };
                        wacht.Tick += delegate
                        {
                            if (draad.IsAlive) return;
                            wacht.Stop();
                            wacht.Dispose();
                            proefBezig = false;
                            // The label is only touched while the form still exists.
                            if (!IsDisposed) stand.Text = "";
                            if (mislukt != null)
                                Melding.Fout(Eigenaar(), string.Format(Teksten.T("ErrTranscribe"), mislukt));
                            else if (string.IsNullOrEmpty(uitslag))
                                Melding.Info(Eigenaar(), Teksten.T("MsgTryNothing"));
                            else
                            {
                                // A failure to save the history is logged and does not stop the
                                // result from being shown.
                                try { Geschiedenis.Toevoegen(uitslag, "proef"); }
                                catch (Exception f) { Logboek.Fout("Geschiedenis", f); }
                                Melding.Info(Eigenaar(), string.Format(Teksten.T("MsgTryResult"), uitslag));
                            }
                        };
                        wacht.Start();
                    });
                });
            });
        }

        // Geen eigenaar meer als het venster intussen gesloten of verborgen is.
        private IWin32Window Eigenaar()
        {
            // Null lets the message appear without an owner instead of under a closed or hidden
            // window.
            if (IsDisposed || !Visible) return null;
            return this;
        }

        private void Sluiten(object sender, FormClosingEventArgs e)
        {
            // Tijdens een proef blijft het venster open.
            if (proefBezig)
            {
                // Cancelling keeps the window open until the trial's timers have finished.
                e.Cancel = true;
                Spraak.Zeg(Teksten.T("MsgWaitBusy"));
                return;
            }
            if (download != null && download.Bezig)
            {
                if (!Melding.JaNee(this, Teksten.T("AskStopDownload")))
                { e.Cancel = true; return; }
                // Only requests the stop; the window then closes while the worker ends on its own
                // and leaves the .part file for a later resume.
                download.Stop();
            }
            // Stops polling so no tick touches the closing window.
            klok.Stop();
        }

        /// <summary>
        /// One-shot delay: the timer fires on the window thread, then stops and disposes itself
        /// before calling the action, so the action runs exactly once.
        /// </summary>
        private static void Na(int ms, Action doe)
        {
            Timer t = new Timer();
            t.Interval = Math.Max(1, ms);
            t.Tick += delegate { t.Stop(); t.Dispose(); doe(); };
            t.Start();
        }
    }
}

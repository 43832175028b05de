/*
 * Records what the computer plays to a 16 kHz mono WAV file in the temporary folder, through
 * JaeLoopback, optionally passing a running screen reader's process id to the recorder. One button
 * toggles: with no recording it calls Begin, otherwise Klaar. Begin starts the recorder, waits
 * until it reports Started, then runs a one-second timer whose Volg updates the elapsed time and
 * watches for silence. Klaar closes the dialog with OK, leaving the path in Bestand for the
 * caller, unless the take was too short or silent. Annuleer and closing during a recording stop
 * it, delete the file and return Cancel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    // Het venster voor het opnemen van computergeluid.
    // Na afloop wordt de opname uitgeschreven, net als een geluidsbestand.
    internal class ComputerGeluidVenster : Form
    {
        private readonly Label stand;
        private readonly CheckBox zonderSchermlezer;
        private readonly Button knop;
        private readonly System.Windows.Forms.Timer klok = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Non-null only while a recording runs; Klaar and Annuleer clear it before calling Stop,
        /// so a later tick or FormClosing no longer sees a running recording.
        /// </summary>
        private JaeLoopback opname;
        /// <summary>
        /// Consecutive one-second ticks whose peak stayed below 0.003; any louder tick resets it to
        /// zero.
        /// </summary>
        private int stilteSeconden;
        /// <summary>
        /// True only during Begin's wait loop, where Application.DoEvents can deliver a second
        /// click on the button.
        /// </summary>
        private bool starten;
        /// <summary>
        /// Set in Begin and cleared by WisBestand, so after OK it still holds the recorded file.
        /// </summary>
        public string Bestand;

        public ComputerGeluidVenster()
        {
            Text = Teksten.Kaal(Teksten.T("MiComputerAudio"));
            Font = new Font("Segoe UI", 12F);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var lay = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                Padding = new Padding(16),
                WrapContents = false,
            };

            lay.Controls.Add(new Label
            {
                Text = Teksten.T("LblComputerAudio"),
                AutoSize = true,
                MaximumSize = new Size(620, 0),
                Margin = new Padding(0, 0, 0, 12),
            });

            zonderSchermlezer = new CheckBox
            {
                Text = Teksten.T("ChkSkipReader"),
                AutoSize = true,
                MaximumSize = new Size(620, 0),
                Checked = Instellingen.JaNee("ZonderSchermlezer", true),
            };
            lay.Controls.Add(zonderSchermlezer);

            stand = new Label
            {
                Text = "",
                AutoSize = true,
                MaximumSize = new Size(620, 0),
                Margin = new Padding(0, 12, 0, 0),
            };
            lay.Controls.Add(stand);

            var rij = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 16, 0, 0) };
            knop = new Button { Text = Teksten.T("BtnStartRecording"), AutoSize = true, MinimumSize = new Size(200, 44) };
            var annuleer = new Button { Text = Teksten.T("BtnCancel"), AutoSize = true, MinimumSize = new Size(110, 44) };
            rij.Controls.AddRange(new Control[] { knop, annuleer });
            lay.Controls.Add(rij);

            Controls.Add(lay);
            AcceptButton = knop;
            CancelButton = annuleer;

            knop.Click += (s, e) => { if (opname == null) Begin(); else Klaar(); };
            annuleer.Click += (s, e) => Annuleer();
            klok.Tick += (s, e) => Volg();
            // Closing the window mid-recording goes through Annuleer, which also deletes the file.
            FormClosing += (s, e) => { if (opname != null) Annuleer(); };
            Shown += (s, e) => knop.Focus();
        }

        // De draaiende schermlezer, of null als er geen is.
        private static Process Schermlezer()
        {
            // The array order settles which reader wins when several run; within one name the
            // earliest started process is taken, and one whose StartTime throws sorts last as
            // DateTime.MaxValue.
            foreach (string naam in new[] { "jfw", "nvda", "Narrator" })
            {
                Process[] gevonden;
                try { gevonden = Process.GetProcessesByName(naam); }
                catch (Exception) { continue; }
                if (gevonden.Length > 0)
                {
                    // het eerst gestarte proces
                    return gevonden.OrderBy(x =>
                    {
                        try { return x.StartTime; }
                        catch (Exception) { return DateTime.MaxValue; }
                    }).First();
                }
            }
            return null;
        }

        private void Begin()
        {
            if (starten) return; // nog een klik terwijl de opname start
            Instellingen.Zet("ZonderSchermlezer", zonderSchermlezer.Checked);
            Instellingen.Bewaar();

            // By default the recorder gets this program's own process id; a found screen reader's
            // id replaces it.
            int uitgesloten = Process.GetCurrentProcess().Id;
            string tekst = Teksten.T("TxtAllComputerAudio");
            if (zonderSchermlezer.Checked)
            {
                Process lezer = Schermlezer();
                if (lezer != null)
                {
                    uitgesloten = lezer.Id;
                    tekst = string.Format(Teksten.T("TxtComputerAudioNoReader"), lezer.ProcessName.ToUpperInvariant());
                }
            }

            Directory.CreateDirectory(Mappen.Tijdelijk);
            Bestand = Path.Combine(Mappen.Tijdelijk, "computergeluid-" + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".wav");

            var l = new JaeLoopback();
            l.Start(Bestand, 16000, 1, uitgesloten, 0);
            // even wachten tot de opname echt loopt, zo weet je zeker dat er niets mist
            starten = true;
            // Polls every 40 ms for at most 6 seconds, and stops early if the recorder is no
            // longer running; DoEvents keeps the dialog responsive meanwhile.
            DateTime tot = DateTime.Now.AddSeconds(6);
            while (l.Running && !l.Started && DateTime.Now < tot)
            {
                Application.DoEvents();
                Thread.Sleep(40);
            }
            starten = false;
            // On failure the recorder is stopped, the partial file deleted and the recorder's
            // Error text shown, while opname stays null so the button still starts a new attempt.
            if (!l.Started)
            {
                string reden = l.Error;
                try { l.Stop(); } catch (Exception) { }
                WisBestand();
                Logboek.Waarschuwing("Computergeluid", "Opnemen mislukt: " + reden);
                Melding.Fout(this, string.Format(Teksten.T("ErrComputerAudio"), reden));
                return;
            }

            opname = l;
            stilteSeconden = 0;
            zonderSchermlezer.Enabled = false;
            knop.Text = Teksten.T("BtnStopAndTranscribe");
            Logboek.Info("Computergeluid", "Begin: " + tekst);
            stand.Text = string.Format(Teksten.T("StatusComputerAudio"), UitschrijfVenster.Tijd(0));
            Spraak.Zeg(string.Format(Teksten.T("SayComputerAudioStarted"), tekst));
            klok.Start();
        }

        private void Volg()
        {
            if (opname == null) { klok.Stop(); return; }
            // A recorder that stopped by itself is handled as if the user pressed stop.
            if (!opname.Running) { Klaar(); return; }

            stand.Text = string.Format(Teksten.T("StatusComputerAudio"), UitschrijfVenster.Tijd(opname.Seconds));
            // klopt de bron wel
            if (opname.TakePeak() < 0.003) stilteSeconden++; else stilteSeconden = 0;
            // Testing for exactly 20 speaks the warning once, at the 20th silent second, and only
            // if nothing louder was ever captured.
            if (stilteSeconden == 20 && opname.MaxPeak < 0.003)
                Spraak.Zeg(Teksten.T("SayComputerAudioSilent"));
        }

        private void Klaar()
        {
            klok.Stop();
            // Taking the recorder out of opname first means a timer tick during Stop finds null
            // and just stops the timer.
            JaeLoopback l = opname;
            opname = null;
            l.Stop();
            Logboek.Info("Computergeluid", "Gestopt na " + l.Seconds.ToString("0") + " s, piek " + l.MaxPeak.ToString("0.000"));

            // A take of 0.5 s, or one whose loudest peak was 0.002, is discarded; the dialog stays
            // open with the start button restored.
            if (l.Seconds < 1 || l.MaxPeak < 0.003)
            {
                WisBestand();
                Melding.Info(this, Teksten.T("MsgComputerAudioNothing"));
                knop.Text = Teksten.T("BtnStartRecording");
                zonderSchermlezer.Enabled = true;
                return;
            }

            // Setting DialogResult closes the modal dialog; Bestand keeps the path.
            DialogResult = DialogResult.OK;
        }

        private void Annuleer()
        {
            klok.Stop();
            if (opname != null)
            {
                JaeLoopback l = opname;
                opname = null;
                try { l.Stop(); } catch (Exception) { }
                Spraak.Zeg(Teksten.T("SayCancelled"));
            }
            // Runs even without a recording, removing any file still named in Bestand.
            WisBestand();
            DialogResult = DialogResult.Cancel;
        }

        private void WisBestand()
        {
            // Errors while deleting are swallowed; Bestand is cleared either way.
            try { if (Bestand != null && File.Exists(Bestand)) File.Delete(Bestand); } catch (Exception) { }
            Bestand = null;
        }
    }
}

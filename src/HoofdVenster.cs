/*
 * Builds the main window, starts the program's parts in order, and shows the shortcut list and a
 * status line. The whole menu is rebuilt through Vul whenever texts or shortcuts change. Status
 * text from any thread reaches the window through Spraak.Status and ToonStand. Once the window is
 * shown, BijTonen runs the first-start windows. On closing, Sluiten may refuse or ask for
 * confirmation, then stops the timer, the watcher, dictation and storage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    // Het hoofdvenster: start de onderdelen van het programma, toont de
    // sneltoetsen en de stand, en opent elk venster vanuit het menu.
    internal class HoofdVenster : Form
    {
        private readonly Label toetsen;
        private readonly Label stand;
        private readonly Dicteerder dicteerder;
        private readonly Mapbewaker mapbewaker;
        private readonly Bijwerken bijwerken;
        /// <summary>
        /// A Windows Forms timer, so its ticks run on the UI thread. Every 5 seconds it lets
        /// Bijwerken update the state of its update check.
        /// </summary>
        private readonly Timer updateKlok = new Timer { Interval = 5000 };

        public HoofdVenster()
        {
            Text = "Spraak naar tekst";
            Font = new Font("Segoe UI", 12F);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(640, 260);

            toetsen = new Label { AutoSize = true, Location = new Point(16, 48), MaximumSize = new Size(600, 0) };
            stand = new Label { AutoSize = true, Location = new Point(16, 160), MaximumSize = new Size(600, 0) };
            Controls.AddRange(new Control[] { toetsen, stand });

            // These are set before any other part starts, so status messages from other threads
            // already reach ToonStand.
            Spraak.Venster = this;
            Spraak.Status = ToonStand;

            // Missing parts are logged and reported, but startup continues.
            List<string> mist = Onderdelen.Ontbrekend();
            if (mist.Count > 0)
            {
                Logboek.Waarschuwing("Opstart", "Ontbreekt: " + string.Join(", ", mist));
                Melding.Fout(null, string.Format(Teksten.T("ErrMissingParts"), string.Join("\n", mist)));
            }
            Opslag.Laden();
            Woordenboek.Laden();
            dicteerder = new Dicteerder(this);
            // The watcher gets two callbacks: one to learn whether dictation is busy, and one to
            // put the status back to ready.
            mapbewaker = new Mapbewaker(this, () => dicteerder.Bezig, () => ToonStand(Teksten.T("StatusReady")));
            mapbewaker.Start();
            // Bijwerken treats the program as busy while dictating, while the transcription window
            // is open, or during a microphone test.
            bijwerken = new Bijwerken(this, () => dicteerder.Bezig || UitschrijfVenster.Open || MicrofoonTest.Bezig);
            bijwerken.StartUpdateControle();
            updateKlok.Tick += (s, e) => bijwerken.WerkUpdateControleBij();
            updateKlok.Start();

            Vul();
            // The first-start windows wait until the main window is on screen, so they have a
            // visible owner.
            Shown += (s, e) => BijTonen();
            FormClosing += Sluiten;
        }

        // Het menu en de teksten, opnieuw na een andere taal.
        private void Vul()
        {
            // The previous menu is removed before a new one is built, so a rebuild after a
            // language or shortcut change does not stack menus.
            Controls.Remove(MainMenuStrip);
            var menu = new MenuStrip();
            menu.Items.Add(Submenu("MiFile",
                Item("MiTranscribeFile", () => UitschrijfVenster.Kies(this)),
                Item("MiComputerAudio", ComputerGeluid),
                Item("MiWatchFolder", () => Mapbewaker.Venster(this)),
                new ToolStripSeparator(),
                Item("MiExit", Close)));
            menu.Items.Add(Submenu("MiDictation",
                Microfoonmenu(),
                Item("MiMicTest", () => { Apparaat mic = Microfoons.InGebruik(); MicrofoonTest.Start(this, mic != null ? mic.Id : ""); }),
                Keuzemenu("MiDictationLanguage", Modellen.Taal, t => { Modellen.Taal = t; Vul(); },
                    new[] { "nl", "MiLangDutch" }, new[] { "en", "MiLangEnglish" }, new[] { "auto", "MiLangAuto" }),
                Vinkje("MiTranslate", Modellen.Vertalen, aan => Modellen.Vertalen = aan),
                Item("MiModel", () => { using (var v = new ModelVenster(false)) v.ShowDialog(this); }),
                Item("MiDictionary", () => WoordenboekVenster.Toon(this))));
            menu.Items.Add(Submenu("MiSettings",
                Item("MiSounds", () => InstellingenVenster.Geluidjes(this)),
                Item("MiSpeed", () => InstellingenVenster.Snelheid(this)),
                Item("MiInsertText", () => InstellingenVenster.TekstInvullen(this)),
                Item("MiAutoStop", () => InstellingenVenster.AutomatischStoppen(this)),
                Item("MiShortcuts", () => { Sneltoetsen.Venster(this, dicteerder); Vul(); }),
                Keuzemenu("MiInterfaceLanguage", Teksten.Taal, t => { Instellingen.Zet("Taal", t); Instellingen.Bewaar(); Teksten.Laden(); Vul(); },
                    new[] { "nl", "MiLangDutch" }, new[] { "en", "MiLangEnglish" }),
                new ToolStripSeparator(),
                Item("MiStorage", () => OpslagVenster.Toon(this)),
                Item("MiMakePortable", () => PortableVenster.Maak(this))));
            menu.Items.Add(Submenu("MiHelp",
                Item("MiTour", () => Hulp.Rondleiding(this)),
                Item("MiCounter", () => Teller.Toon(this)),
                Item("MiCheckUpdates", () => bijwerken.ControleerOpUpdates()),
                new ToolStripSeparator(),
                Item("MiMailLog", () => Hulp.MailLogbestand(this)),
                Item("MiOpinion", () => Hulp.MeningSturen(this))));
            Controls.Add(menu);
            MainMenuStrip = menu;
            toetsen.Text = Sneltoetsen.Lijst();
            // The status is only filled when it is empty, so a rebuild keeps whatever status is
            // showing.
            if (stand.Text.Length == 0) stand.Text = Teksten.T("StatusReady");
        }

        private static ToolStripMenuItem Submenu(string sleutel, params ToolStripItem[] items)
        {
            var m = new ToolStripMenuItem(Teksten.T(sleutel));
            m.DropDownItems.AddRange(items);
            return m;
        }

        private static ToolStripMenuItem Item(string sleutel, Action doe)
        {
            return new ToolStripMenuItem(Teksten.T(sleutel), null, (s, e) => doe());
        }

        private static ToolStripMenuItem Vinkje(string sleutel, bool aan, Action<bool> zet)
        {
            var m = new ToolStripMenuItem(Teksten.T(sleutel)) { Checked = aan, CheckOnClick = true };
            m.Click += (s, e) => zet(m.Checked);
            return m;
        }

        // Een submenu waarin één keuze een vinkje heeft.
        private static ToolStripMenuItem Keuzemenu(string sleutel, string nu, Action<string> kies, params string[][] keuzes)
        {
            var m = new ToolStripMenuItem(Teksten.T(sleutel));
            foreach (string[] k in keuzes)
            {
                string waarde = k[0];
                // waarde is copied inside the loop, so each item's handler passes its own value.
                // The checked item is the one equal to nu, and none is checked if nu matches no
                // choice.
                m.DropDownItems.Add(new ToolStripMenuItem(Teksten.T(k[1]), null, (s, e) => kies(waarde)) { Checked = waarde == nu });
            }
            return m;
        }

        // De microfoon die gebruikt wordt: de standaard of een gekozen.
        private ToolStripMenuItem Microfoonmenu()
        {
            var m = new ToolStripMenuItem(Teksten.T("MiMicrophone"));
            m.DropDownOpening += (s, e) =>
            {
                // The list is rebuilt each time the submenu opens, so microphones plugged in since
                // the last opening appear.
                m.DropDownItems.Clear();
                string nu = Instellingen.Tekst("Microfoon", "");
                var lijst = new List<string[]> { new[] { "", Teksten.T("MiMicDefault") } };
                foreach (Apparaat a in Microfoons.Lijst()) lijst.Add(new[] { a.Id, a.Naam });
                // Een gekozen microfoon die er niet meer is: dan de standaard.
                if (!lijst.Exists(k => k[0] == nu)) nu = "";
                foreach (string[] k in lijst)
                {
                    string id = k[0];
                    m.DropDownItems.Add(new ToolStripMenuItem(k[1], null, (x, y) =>
                    {
                        // The choice is written to disk at once.
                        Instellingen.Zet("Microfoon", id);
                        Instellingen.Bewaar();
                    }) { Checked = id == nu });
                }
            };
            // This placeholder is cleared on the first opening. Without at least one item the
            // entry has no dropdown, so DropDownOpening would never run.
            m.DropDownItems.Add(new ToolStripMenuItem(Teksten.T("MiMicDefault")));
            return m;
        }

        // Computergeluid opnemen en dan uitschrijven als een bestand.
        private void ComputerGeluid()
        {
            using (var v = new ComputerGeluidVenster())
            {
                if (v.ShowDialog(this) != DialogResult.OK) return;
                // The recording is deleted in finally, even when transcription throws; a failed
                // delete is only logged.
                try { UitschrijfVenster.Uitschrijven(this, v.Bestand); }
                finally
                {
                    try { File.Delete(v.Bestand); }
                    catch (Exception x) { Logboek.Waarschuwing("Computergeluid", x.Message); }
                }
            }
        }

        private void ToonStand(string tekst)
        {
            if (IsDisposed) return;
            // Calls from other threads are posted to the UI thread and return at once. After
            // disposal they are ignored.
            if (InvokeRequired) { BeginInvoke((Action)(() => ToonStand(tekst))); return; }
            stand.Text = tekst;
        }

        private void BijTonen()
        {
            // This is read before the tour runs, so it tells whether the tour had already been
            // seen before this start.
            bool eersteStart = !Instellingen.JaNee("RondleidingGehad", false);
            Hulp.RondleidingBijEersteStart(this);
            Hulp.WijzigingenNaUpdate(this, eersteStart);
            // When the chosen model has no path, the model window opens before anything else.
            if (Modellen.Pad(Modellen.Gekozen) == null)
                using (var v = new ModelVenster(true)) v.ShowDialog(this);
            // Pas na de vensters van de eerste start: schijven die verschijnen.
            OpslagVenster.Volg(this);
        }

        private void Sluiten(object sender, FormClosingEventArgs e)
        {
            // Questions are asked only when the user closes the window and SluitZonderVraag is
            // off. Other close reasons go straight to cleanup.
            if (!Program.SluitZonderVraag && e.CloseReason == CloseReason.UserClosing)
            {
                // While dictation is busy, closing is refused and the reason is spoken instead of
                // shown.
                if (dicteerder.Bezig) { e.Cancel = true; Spraak.Zeg(Teksten.T("MsgWaitBusy")); return; }
                if (!Melding.JaNee(this, Teksten.T("AskClose"))) { e.Cancel = true; return; }
            }
            // Cleanup runs in this order: the update timer first, then the watcher and dictation,
            // then storage.
            updateKlok.Stop();
            mapbewaker.Stop();
            dicteerder.Stop();
            OpslagVenster.BijAfsluiten();
        }
    }
}

/*
 * Manages a dialog listing the storage places in Opslag.Plekken, plus a static drive watcher that
 * runs for the program's lifetime. Vul rebuilds the dialog rows in the same order as
 * Opslag.Plekken, so Gekozen uses a selected row index directly as a list index. Each add or
 * remove saves through Opslag.Bewaar and then calls Vul to keep that mapping. Adding a place syncs
 * it at once through Gelijk, which uses the same static MaakGelijk as the watcher. Volg starts a
 * timer whose ticks call Kijk to compare the current drive serial numbers with the previous tick's
 * set, and BijAfsluiten stops that timer before a final sync.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    // Het venster met de opslagplekken: de schijven en cloudmappen waarmee de
    // gegevens gelijk worden gehouden. Volg houdt de schijven bij die
    // verschijnen, BijAfsluiten maakt bij het sluiten gelijk wat is gewijzigd.
    internal class OpslagVenster : Form
    {
        /// <summary>
        /// Rows mirror Opslag.Plekken one to one and in order. Anything that changes that list must
        /// call Vul again, or row indexes point at the wrong place.
        /// </summary>
        private readonly ListBox lijst;

        private OpslagVenster()
        {
            Text = Teksten.Kaal(Teksten.T("LblStoragePlaces"));
            Font = new Font("Segoe UI", 12);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var kader = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, AutoSize = true,
                Padding = new Padding(16), WrapContents = false
            };
            kader.Controls.Add(new Label { Text = Teksten.T("LblStoragePlaces"), AutoSize = true, MaximumSize = new Size(620, 0), Margin = new Padding(0, 0, 0, 12) });
            lijst = new ListBox { Width = 620, Height = 200, IntegralHeight = false, AccessibleName = Teksten.Kaal(Teksten.T("LblStoragePlaces")) };
            kader.Controls.Add(lijst);

            var knoppen = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(640, 0), Margin = new Padding(0, 16, 0, 0) };
            Knop(knoppen, "BtnAddDrive", SchijfToevoegen);
            Knop(knoppen, "BtnAddFolder", MapToevoegen);
            // Both sync buttons call Gelijk; the restore button passes terugZetten true, which
            // asks for confirmation and is passed on to Opslag.MaakGelijk.
            Knop(knoppen, "BtnSyncNow", delegate { Gelijk(false); });
            Knop(knoppen, "BtnRestorePlace", delegate { Gelijk(true); });
            Knop(knoppen, "BtnRemovePlace", Verwijder);
            // Close gets no click handler; its DialogResult alone ends the modal dialog, and as
            // CancelButton it also answers Escape.
            var sluiten = Knop(knoppen, "BtnClose", null);
            sluiten.DialogResult = DialogResult.Cancel;
            kader.Controls.Add(knoppen);
            Controls.Add(kader);
            CancelButton = sluiten;
            Shown += delegate { lijst.Focus(); };
            // Filled once here; later refreshes come from adding, removing and syncing.
            Vul();
        }

        private static Button Knop(FlowLayoutPanel knoppen, string sleutel, Action klik)
        {
            var knop = new Button { Text = Teksten.T(sleutel), AutoSize = true, MinimumSize = new Size(110, 44) };
            // A null action leaves the button without a Click handler.
            if (klik != null) knop.Click += delegate { klik(); };
            knoppen.Controls.Add(knop);
            return knop;
        }

        public static void Toon(Form eigenaar)
        {
            // The dialog is modal and is disposed as soon as it closes, so every call builds a new
            // instance with a freshly filled list.
            using (var venster = new OpslagVenster())
                venster.ShowDialog(eigenaar);
        }

        // De plekken met tot wanneer ze gelijk zijn.
        private void Vul()
        {
            // The selected index is remembered before clearing so the selection can be restored
            // after the rebuild.
            int keuze = lijst.SelectedIndex;
            lijst.Items.Clear();
            foreach (Plek p in Opslag.Plekken)
            {
                // LaatsteSync is read as UTC ticks and shown in local time in the program's
                // culture; zero or less means the place was never synced.
                if (p.LaatsteSync > 0)
                    lijst.Items.Add(string.Format(Teksten.T("ItemLastSync"), p.Naam,
                        new DateTime(p.LaatsteSync, DateTimeKind.Utc).ToLocalTime().ToString("g", Teksten.Cultuur)));
                else
                    lijst.Items.Add(string.Format(Teksten.T("ItemNeverSynced"), p.Naam));
            }
            // Restores the old selection clamped into range. With no selection (-1) the first row
            // is chosen, and after removing the last of five rows index 4 becomes 3.
            if (lijst.Items.Count > 0) lijst.SelectedIndex = Math.Max(0, Math.Min(keuze, lijst.Items.Count - 1));
        }

        private Plek Gekozen()
        {
            // Relies on rows and Opslag.Plekken sharing their order. With nothing selected, the
            // user hears a prompt and callers get null and stop.
            if (lijst.SelectedIndex >= 0) return Opslag.Plekken[lijst.SelectedIndex];
            Spraak.Zeg(Teksten.T("SayNoPlaceChosen"));
            return null;
        }

        private void SchijfToevoegen()
        {
            // Only drives whose serial number is not yet a place are offered, so this path cannot
            // add the same drive twice.
            List<DriveInfo> schijven = Opslag.Schijven().Where(d => Opslag.ZoekSchijf(Opslag.Serienummer(d)) == null).ToList();
            if (schijven.Count == 0)
            {
                Melding.Info(this, Teksten.T("MsgNoNewDrive"));
                return;
            }
            // The names come from the same filtered list, so the returned index picks the matching
            // DriveInfo; -1 means cancelled.
            int i = Kies(this, Teksten.T("BtnAddDrive"), schijven.Select(Opslag.SchijfNaam).ToList());
            if (i < 0) return;
            Voeg(new Plek { Soort = "schijf", Naam = Opslag.SchijfNaam(schijven[i]), Serie = Opslag.Serienummer(schijven[i]) });
        }

        // Een cloudmap die het programma vindt, of een map naar keuze.
        private void MapToevoegen()
        {
            List<KeyValuePair<string, string>> mappen = Opslag.CloudMappen().Where(m => Opslag.ZoekMap(m.Value) == null).ToList();
            List<string> namen = mappen.Select(m => m.Key + " (" + m.Value + ")").ToList();
            // This fixed last entry keeps the list from being empty, and its index equals
            // mappen.Count, e.g. 3 when three cloud folders are found.
            namen.Add(Teksten.T("ItemOtherFolder"));
            int i = Kies(this, Teksten.T("BtnAddFolder"), namen);
            if (i < 0) return;
            // Indexes below mappen.Count are the detected cloud folders, stored under their
            // display name.
            if (i < mappen.Count)
            {
                Voeg(new Plek { Soort = "map", Naam = mappen[i].Key, Map = mappen[i].Value });
                return;
            }
            string map = MapKiezer.Kies(this, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            // Cancelling the folder picker gives null, and a folder that is already a place is
            // ignored; a newly chosen folder uses its path as its name.
            if (map == null || Opslag.ZoekMap(map) != null) return;
            Voeg(new Plek { Soort = "map", Naam = map, Map = map });
        }

        // Een nieuwe plek wordt meteen gelijkgemaakt.
        private void Voeg(Plek p)
        {
            Opslag.Plekken.Add(p);
            Opslag.Bewaar();
            Vul();
            // The new place is the last row, so selecting it here makes Gekozen inside Gelijk sync
            // exactly this place.
            lijst.SelectedIndex = lijst.Items.Count - 1;
            Gelijk(false);
        }

        private void Gelijk(bool terugZetten)
        {
            Plek p = Gekozen();
            if (p == null) return;
            // Only restoring asks for confirmation; answering no leaves everything unchanged.
            if (terugZetten && !Melding.JaNee(this, string.Format(Teksten.T("AskRestorePlace"), p.Naam))) return;
            string uit;
            // The wait cursor is reset in finally, so it also comes back after a failure that
            // leaves through the catch.
            Cursor = Cursors.WaitCursor;
            try { uit = MaakGelijk(p, terugZetten); }
            catch (Exception e)
            {
                // A failed sync is logged and shown, and the method returns before Vul and the
                // outcome message.
                Logboek.Fout("Opslag", e);
                Melding.Fout(this, string.Format(Teksten.T("ErrSync"), p.Naam, e.Message));
                return;
            }
            finally { Cursor = Cursors.Default; }
            // Refreshing after success shows the updated last-sync time before the outcome message
            // appears.
            Vul();
            Melding.Info(this, uit);
        }

        private void Verwijder()
        {
            Plek p = Gekozen();
            if (p == null) return;
            // Removed by reference from the shared list, then saved.
            Opslag.Plekken.Remove(p);
            Opslag.Bewaar();
            Vul();
            Spraak.Zeg(string.Format(Teksten.T("SayPlaceRemoved"), p.Naam));
        }

        // Gelijkmaken en zeggen welke kant het op ging. Kwamen de gegevens van
        // de plek, dan wordt het woordenboek opnieuw gelezen.
        internal static string MaakGelijk(Plek p, bool terugZetten)
        {
            // Shared by the dialog and the drive watcher. Exceptions from Opslag.MaakGelijk pass
            // through to the caller, which logs and reports them.
            Opslag.Uitkomst uit = Opslag.MaakGelijk(p, terugZetten);
            if (uit == Opslag.Uitkomst.VanPlek) Woordenboek.Laden();
            // Any outcome other than Gelijk or NaarPlek falls through to the from-place message
            // key.
            string sleutel = uit == Opslag.Uitkomst.Gelijk ? "MsgSyncSame"
                           : uit == Opslag.Uitkomst.NaarPlek ? "MsgSyncToPlace"
                           : "MsgSyncFromPlace";
            return string.Format(Teksten.T(sleutel), p.Naam);
        }

        // Een keuze uit een lijst; -1 bij annuleren.
        private static int Kies(IWin32Window eigenaar, string titel, List<string> namen)
        {
            // Builds a throwaway modal picker; using disposes it after the chosen index has been
            // read.
            using (var venster = new Form())
            {
                venster.Text = Teksten.Kaal(titel);
                venster.Font = new Font("Segoe UI", 12);
                venster.StartPosition = FormStartPosition.CenterParent;
                venster.FormBorderStyle = FormBorderStyle.FixedDialog;
                venster.MinimizeBox = venster.MaximizeBox = venster.ShowInTaskbar = false;
                venster.AutoSize = true;
                venster.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                var kader = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.TopDown, AutoSize = true,
                    Padding = new Padding(16), WrapContents = false
                };
                var keuzes = new ListBox { Width = 620, Height = 160, IntegralHeight = false, AccessibleName = Teksten.Kaal(titel) };
                foreach (string naam in namen) keuzes.Items.Add(naam);
                // Index 0 needs at least one name. Both callers guarantee that: SchijfToevoegen
                // returns on an empty list, and MapToevoegen always adds the other-folder entry.
                keuzes.SelectedIndex = 0;
                kader.Controls.Add(keuzes);
                var knoppen = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 16, 0, 0) };
                var ok = new Button { Text = "OK", AutoSize = true, MinimumSize = new Size(110, 44), DialogResult = DialogResult.OK };
                var nee = new Button { Text = Teksten.T("BtnCancel"), AutoSize = true, MinimumSize = new Size(110, 44), DialogResult = DialogResult.Cancel };
                knoppen.Controls.AddRange(new Control[] { ok, nee });
                kader.Controls.Add(knoppen);
                venster.Controls.Add(kader);
                venster.AcceptButton = ok;
                venster.CancelButton = nee;
                // Setting DialogResult on double-click closes the modal dialog with OK, the same
                // as pressing the OK button.
                keuzes.DoubleClick += delegate { venster.DialogResult = DialogResult.OK; };
                venster.Shown += delegate { keuzes.Focus(); };
                if (venster.ShowDialog(eigenaar) != DialogResult.OK) return -1;
                // Read after ShowDialog returns but before the using block disposes the form.
                return keuzes.SelectedIndex;
            }
        }

        // ---- schijven volgen ----

        private static System.Windows.Forms.Timer klok;
        /// <summary>
        /// Serial numbers present at the previous tick. The set starts empty, so drives already
        /// attached when watching begins count as newly appeared on the first tick.
        /// </summary>
        private static HashSet<uint> aanwezig = new HashSet<uint>();

        // Bij de start: schijven die verschijnen volgen. Elke paar seconden
        // wordt gekeken welke schijven er zijn.
        public static void Volg(Form venster)
        {
            // A Windows Forms timer ticks on the UI thread, so Kijk runs there and can show modal
            // questions over the given window.
            klok = new System.Windows.Forms.Timer { Interval = 3000 };
            klok.Tick += delegate
            {
                // Stil tijdens het werk: een vraag op het scherm laat de klok
                // anders opnieuw afgaan.
                klok.Stop();
                try { Kijk(venster); }
                catch (Exception e) { Logboek.Fout("Schijven volgen", e); }
                // Restarted after Kijk even when it threw, because the exception is caught and
                // logged above.
                klok.Start();
            };
            klok.Start();
        }

        // Een bekende schijf die verschijnt wordt gelijkgemaakt en krijgt het
        // programma met het model; een nieuwe schijf wordt één keer
        // aangeboden.
        private static void Kijk(Form venster)
        {
            // Collects every serial seen this tick; only serials missing from the previous tick
            // are handled, so a drive that stays attached is processed once.
            var nu = new HashSet<uint>();
            foreach (DriveInfo d in Opslag.Schijven())
            {
                uint serie = Opslag.Serienummer(d);
                nu.Add(serie);
                if (aanwezig.Contains(serie)) continue;

                string naam = Opslag.SchijfNaam(d);
                Plek p = Opslag.ZoekSchijf(serie);
                if (p == null)
                {
                    // Drives the user refused earlier are in Opslag.NietGebruiken and are not
                    // asked about again.
                    if (Opslag.NietGebruiken.Contains(serie)) continue;
                    if (!Melding.JaNee(venster, string.Format(Teksten.T("AskUseDrive"), naam)))
                    {
                        // A no answer is remembered and saved, so the question is not repeated on
                        // later ticks.
                        Opslag.NietGebruiken.Add(serie);
                        Opslag.Bewaar();
                        continue;
                    }
                    // A yes makes the drive a place, saves it immediately, and then gives it the
                    // same sync as a known drive.
                    p = new Plek { Soort = "schijf", Naam = naam, Serie = serie };
                    Opslag.Plekken.Add(p);
                    Opslag.Bewaar();
                }
                // Here a sync failure is spoken rather than shown in a dialog, and continue skips
                // copying the program to that drive.
                try { Spraak.Zeg(MaakGelijk(p, false)); }
                catch (Exception e)
                {
                    Logboek.Fout("Opslag", e);
                    Spraak.Zeg(string.Format(Teksten.T("ErrSync"), p.Naam, e.Message));
                    continue;
                }
                // BeginInvoke queues the spoken result on the window's UI thread whatever thread
                // the callback runs on. Any exception from it, for example when the window no
                // longer exists, is ignored.
                Opslag.KopieerProgrammaLater(p, delegate (string fout)
                {
                    try
                    {
                        venster.BeginInvoke((Action)delegate
                        {
                            Spraak.Zeg(fout == null ? string.Format(Teksten.T("SayProgramOnDrive"), naam)
                                                    : string.Format(Teksten.T("ErrProgramOnDrive"), naam, fout));
                        });
                    }
                    catch (Exception) { }
                });
            }
            // Replacing the set makes a drive that was removed count as new when it is inserted
            // again.
            aanwezig = nu;
        }

        // Bij het sluiten: plekken met wijzigingen gelijk maken. Een schijf
        // die er niet is, wordt overgeslagen.
        public static void BijAfsluiten()
        {
            // Stopping the timer first keeps a tick from running Kijk during the closing sync.
            if (klok != null) klok.Stop();
            // Iterates over a copy of the place list.
            foreach (Plek p in Opslag.Plekken.ToList())
            {
                // Places whose root cannot be found, such as an absent drive, are skipped, and so
                // are places without changes.
                if (Opslag.WortelVan(p) == null || !Opslag.HeeftWijzigingen(p)) continue;
                // Calls Opslag.MaakGelijk directly, so there is no dictionary reload and no
                // message. Each failure is logged and the loop moves on to the next place.
                try { Opslag.MaakGelijk(p, false); }
                catch (Exception e) { Logboek.Fout("Opslag bij afsluiten", e); }
            }
        }
    }
}

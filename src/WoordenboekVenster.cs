/*
 * Shows a modal dialog over the personal dictionary in Woordenboek.Woorden, whose list rows are
 * kept in the same order as that list so a selected row maps straight to a Woord. Every change
 * (add, edit, delete, replace as text, import) first changes Woordenboek.Woorden, then calls
 * Woordenboek.Bewaar, writes to Logboek and rebuilds the list with Vul. Each change then reports
 * its outcome through Spraak or Melding. Both imports end in Overgenomen, which saves once and
 * reports how many entries were new or extended and how many snippets were skipped, while export
 * writes Woordenboek.NaarCsv to a chosen file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    // Het venster met het persoonlijke woordenboek: de woorden met wat het model ervan maakt,
    // toevoegen, wijzigen en verwijderen, en overnemen uit of bewaren naar een CSV-bestand of Wispr Flow.
    internal class WoordenboekVenster : Form
    {
        private readonly ListBox lijst;

        /// <summary>
        /// The constructor is private, so this is the way in; the using block disposes the window
        /// once the modal ShowDialog returns.
        /// </summary>
        public static void Toon(Form eigenaar)
        {
            using (WoordenboekVenster venster = new WoordenboekVenster())
                venster.ShowDialog(eigenaar);
        }

        private WoordenboekVenster()
        {
            Text = Teksten.Kaal(Teksten.T("TitleDictionary"));
            Font = new Font("Segoe UI", 12f);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            FlowLayoutPanel paneel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(16), WrapContents = false };
            Label uitleg = new Label { Text = Teksten.T("LblDictionary"), AutoSize = true, MaximumSize = new Size(760, 0) };
            // The width of 760 matches the label's MaximumSize, so the explanation wraps at the
            // list's width; IntegralHeight false keeps the height at exactly 260 instead of
            // rounding it to whole rows.
            lijst = new ListBox
            {
                Size = new Size(760, 260),
                IntegralHeight = false,
                AccessibleName = Teksten.Kaal(Teksten.T("TitleDictionary"))
            };

            Button toevoegen = Knop("BtnAddWord");
            Button wijzigen = Knop("BtnEditWord");
            Button verwijderen = Knop("BtnDeleteWord");
            Button alsTekst = Knop("BtnEditAsText");
            FlowLayoutPanel woorden = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 12, 0, 0) };
            woorden.Controls.AddRange(new Control[] { toevoegen, wijzigen, verwijderen, alsTekst });

            Button csv = Knop("BtnImportCsv");
            Button wispr = Knop("BtnImportWispr");
            Button export = Knop("BtnExportCsv");
            FlowLayoutPanel bestanden = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            bestanden.Controls.AddRange(new Control[] { csv, wispr, export });

            Button sluiten = Knop("BtnClose");
            // Together with CancelButton below, this lets both Esc and the button close the dialog
            // without a Click handler.
            sluiten.DialogResult = DialogResult.Cancel;
            sluiten.Margin = new Padding(3, 12, 3, 3);

            paneel.Controls.AddRange(new Control[] { uitleg, lijst, woorden, bestanden, sluiten });
            Controls.Add(paneel);
            CancelButton = sluiten;

            toevoegen.Click += (s, e) => Bewerk(null);
            wijzigen.Click += (s, e) => Wijzig();
            verwijderen.Click += (s, e) => Verwijder();
            alsTekst.Click += (s, e) => AlsTekst();
            csv.Click += (s, e) => ImporteerCsv();
            wispr.Click += (s, e) => ImporteerWispr();
            export.Click += (s, e) => Exporteer();
            lijst.DoubleClick += (s, e) => Wijzig();
            lijst.KeyDown += (s, e) =>
            {
                // SuppressKeyPress stops the key from being passed on after Wijzig or Verwijder
                // has handled it.
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Wijzig(); }
                else if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; Verwijder(); }
            };
            // With null nothing is found, so the first row is selected when the dictionary is not
            // empty.
            Vul(null);
            Shown += (s, e) => lijst.Focus();
        }

        private static Button Knop(string sleutel)
        {
            return new Button { Text = Teksten.T(sleutel), AutoSize = true, MinimumSize = new Size(110, 44) };
        }

        /// <summary>
        /// Relies on Vul adding one row per Woord in list order; the bounds check gives null for no
        /// selection (index -1) or an index past the end of the dictionary.
        /// </summary>
        private Woord Gekozen
        {
            get
            {
                int i = lijst.SelectedIndex;
                return i < 0 || i >= Woordenboek.Woorden.Count ? null : Woordenboek.Woorden[i];
            }
        }

        private void Vul(Woord kies)
        {
            lijst.BeginUpdate();
            lijst.Items.Clear();
            foreach (Woord w in Woordenboek.Woorden)
                lijst.Items.Add(w.InPlaatsVan.Count == 0 ? w.Tekst
                    : string.Format(Teksten.T("DictionaryItem"), w.Tekst, string.Join(", ", w.InPlaatsVan)));
            lijst.EndUpdate();
            // IndexOf gives -1 for null or a word not in the list, and Math.Max turns that into
            // row 0; a word at position 3 selects row 3.
            if (lijst.Items.Count > 0) lijst.SelectedIndex = Math.Max(0, Woordenboek.Woorden.IndexOf(kies));
        }

        private void Wijzig()
        {
            // Does nothing when no row is selected, so Enter or a double-click on an empty list is
            // harmless.
            if (Gekozen != null) Bewerk(Gekozen);
        }

        // Toevoegen (oud null) of wijzigen. Staat het woord er al, dan krijgt dat de verhaspelingen erbij.
        private void Bewerk(Woord oud)
        {
            using (WoordVenster venster = new WoordVenster(oud, null))
            {
                if (venster.ShowDialog(this) != DialogResult.OK) return;
                // Removing the old entry before the lookup means Zoek cannot find the entry being
                // edited: a new spelling becomes a fresh entry, while a spelling that matches
                // another entry merges into that one.
                Woordenboek.Woorden.Remove(oud);
                Woord w = Woordenboek.Zoek(venster.WoordTekst);
                if (w == null)
                {
                    w = new Woord { Tekst = venster.WoordTekst };
                    Woordenboek.Woorden.Add(w);
                }
                foreach (string fout in venster.InPlaatsVan)
                    if (!w.InPlaatsVan.Contains(fout, StringComparer.CurrentCultureIgnoreCase)) w.InPlaatsVan.Add(fout);
                Woordenboek.Bewaar();
                Logboek.Info("Woordenboek", (oud == null ? "Toegevoegd: " : "Gewijzigd: ") + w.Tekst);
                // Reselects the saved entry, also when it was merged into an existing one.
                Vul(w);
                Spraak.Zeg(string.Format(Teksten.T("SayWordSaved"), w.Tekst));
            }
        }

        private void Verwijder()
        {
            Woord w = Gekozen;
            if (w == null || !Melding.JaNee(this, string.Format(Teksten.T("AskDeleteWord"), w.Tekst))) return;
            // Kept because Vul(null) below moves the selection to row 0.
            int plek = lijst.SelectedIndex;
            Woordenboek.Woorden.Remove(w);
            Woordenboek.Bewaar();
            Logboek.Info("Woordenboek", "Verwijderd: " + w.Tekst);
            Vul(null);
            // Returns to the same position, or to the last row when the deleted one was last:
            // deleting row 4 of 5 leaves 4 rows and selects Min(4, 3) = 3.
            if (lijst.Items.Count > 0) lijst.SelectedIndex = Math.Min(plek, lijst.Items.Count - 1);
            // w is no longer in the dictionary but its text is still readable for the
            // announcement.
            Spraak.Zeg(string.Format(Teksten.T("SayWordDeleted"), w.Tekst));
        }

        // Het hele woordenboek als tekst: wat er na OK staat, is het woordenboek.
        private void AlsTekst()
        {
            // The text from Woordenboek.NaarTekst is edited freely; only OK applies it, and Cancel
            // or closing leaves the dictionary untouched.
            using (Form venster = new Form())
            {
                venster.Text = Teksten.Kaal(Teksten.T("BtnEditAsText"));
                venster.Font = Font;
                venster.StartPosition = FormStartPosition.CenterParent;
                venster.MinimizeBox = false;
                venster.ShowInTaskbar = false;
                // The window keeps the default sizable border, so the anchors below let the text
                // box grow with it while the buttons stay at the bottom left.
                venster.ClientSize = new Size(720, 480);

                Label uitleg = new Label { Text = Teksten.T("LblEditAsText"), Location = new Point(16, 12), Size = new Size(688, 56) };
                TextBox vak = new TextBox
                {
                    Multiline = true,
                    AcceptsReturn = true,
                    ScrollBars = ScrollBars.Both,
                    WordWrap = false,
                    Location = new Point(16, 76),
                    Size = new Size(688, 320),
                    Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                    AccessibleName = Teksten.Kaal(Teksten.T("BtnEditAsText")),
                    Text = Woordenboek.NaarTekst()
                };
                Button ok = new Button { Text = "OK", Location = new Point(16, 412), AutoSize = true, MinimumSize = new Size(110, 44), Anchor = AnchorStyles.Bottom | AnchorStyles.Left, DialogResult = DialogResult.OK };
                Button annuleer = new Button { Text = Teksten.T("BtnCancel"), Location = new Point(140, 412), AutoSize = true, MinimumSize = new Size(110, 44), Anchor = AnchorStyles.Bottom | AnchorStyles.Left, DialogResult = DialogResult.Cancel };
                venster.Controls.AddRange(new Control[] { uitleg, vak, ok, annuleer });
                venster.CancelButton = annuleer;
                // Select(0, 0) puts the caret at the start instead of leaving the whole text
                // selected after focusing.
                venster.Shown += (s, e) => { vak.Focus(); vak.Select(0, 0); };

                if (venster.ShowDialog(this) != DialogResult.OK) return;
                // Clearing first makes the text the whole dictionary: a line removed from the text
                // is a word removed.
                Woordenboek.Woorden.Clear();
                Woordenboek.VanTekst(vak.Text);
                Woordenboek.Bewaar();
                Logboek.Info("Woordenboek", "Als tekst bewerkt: " + Woordenboek.Woorden.Count + " woorden.");
                Vul(null);
                Spraak.Zeg(string.Format(Teksten.T("SayDictionarySaved"), Woordenboek.Woorden.Count));
            }
        }

        private void ImporteerCsv()
        {
            using (OpenFileDialog kies = new OpenFileDialog { Filter = Teksten.T("FilterCsv"), Title = Teksten.Kaal(Teksten.T("BtnImportCsv")) })
            {
                if (kies.ShowDialog(this) != DialogResult.OK) return;
                // Reading the file and parsing it share one try, so any failure is logged and
                // shown with its message, and Overgenomen runs only when both succeed.
                try
                {
                    int snippets;
                    // The return value is what Overgenomen reports as new or extended entries; the
                    // out value counts skipped snippets.
                    int nieuw = Woordenboek.VanCsv(File.ReadAllText(kies.FileName), out snippets);
                    Overgenomen(Path.GetFileName(kies.FileName), nieuw, snippets);
                }
                catch (Exception x)
                {
                    Logboek.Fout("Woordenboek", x);
                    Melding.Fout(this, string.Format(Teksten.T("ErrImportCsv"), x.Message));
                }
            }
        }

        private void ImporteerWispr()
        {
            // Null means no file was found; Geinstalleerd then chooses between the message for no
            // file and the one for no installation.
            string bestand = WisprFlow.Zoek();
            if (bestand == null)
            {
                Melding.Info(this, Teksten.T(WisprFlow.Geinstalleerd() ? "MsgWisprNoFile" : "MsgWisprNotInstalled"));
                return;
            }
            try
            {
                int snippets;
                int nieuw = WisprFlow.NaarWoordenboek(WisprFlow.Lees(bestand), out snippets);
                // Here the full path is passed as source, whereas the CSV import passes only the
                // file name.
                Overgenomen(bestand, nieuw, snippets);
            }
            catch (Exception x)
            {
                Logboek.Fout("Woordenboek", x);
                Melding.Fout(this, string.Format(Teksten.T("ErrImportWispr"), x.Message));
            }
        }

        private void Overgenomen(string bron, int nieuw, int snippets)
        {
            // Saved once after the whole import, not per entry.
            Woordenboek.Bewaar();
            Logboek.Info("Woordenboek", "Overgenomen uit " + bron + ": " + nieuw + " nieuw of aangevuld, " + snippets + " snippets overgeslagen.");
            Vul(null);
            string tekst = string.Format(Teksten.T("MsgImported"), nieuw);
            // The snippet note is added only when at least one snippet was skipped, separated by a
            // blank line.
            if (snippets > 0) tekst += "\n\n" + string.Format(Teksten.T("MsgSnippetsSkipped"), snippets);
            Melding.Info(this, tekst);
        }

        private void Exporteer()
        {
            // Suggests the file name woordenboek.csv in the save dialog.
            using (SaveFileDialog kies = new SaveFileDialog { Filter = Teksten.T("FilterCsv"), FileName = "woordenboek.csv", Title = Teksten.Kaal(Teksten.T("BtnExportCsv")) })
            {
                if (kies.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Met BOM, zodat Excel de letters met accenten goed leest.
                    File.WriteAllText(kies.FileName, Woordenboek.NaarCsv(), new UTF8Encoding(true));
                    Logboek.Info("Woordenboek", "Bewaard als " + kies.FileName);
                    // The count reported is the number of entries in the dictionary at the moment
                    // of export.
                    Melding.Info(this, string.Format(Teksten.T("MsgExported"), Woordenboek.Woorden.Count, kies.FileName));
                }
                catch (Exception x)
                {
                    Logboek.Fout("Woordenboek", x);
                    Melding.Fout(this, string.Format(Teksten.T("ErrExportCsv"), x.Message));
                }
            }
        }
    }
}

/*
 * A modal dialog that edits one word and the ways it may be misheard, prefilled from an existing
 * Woord or, for a new word, from a suggested text. Cancel closes through its DialogResult, while
 * OK closes only after its click handler accepts the input. After DialogResult.OK, the caller
 * reads WoordTekst and InPlaatsVan, which are computed fresh from the text boxes on every read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    // Het venster om één woord toe te voegen of te wijzigen: het woord zelf en hoe het soms verkeerd wordt gehoord.
    internal class WoordVenster : Form
    {
        private readonly TextBox woord;
        private readonly TextBox fout;

        public WoordVenster(Woord bestaand, string voorstel)
        {
            Text = Teksten.Kaal(Teksten.T(bestaand == null ? "TitleAddWord" : "TitleEditWord"));
            Font = new Font("Segoe UI", 12f);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            FlowLayoutPanel paneel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(16), WrapContents = false };
            Label woordLabel = new Label { Text = Teksten.T("LblWord"), AutoSize = true, MaximumSize = new Size(600, 0) };
            // An existing word takes priority over the suggestion, and a null suggestion leaves
            // the box empty.
            woord = new TextBox
            {
                Width = 600,
                AccessibleName = Teksten.Kaal(Teksten.T("LblWord")),
                Text = bestaand == null ? (voorstel ?? "") : bestaand.Tekst
            };
            Label foutLabel = new Label { Text = Teksten.T("LblInsteadOf"), AutoSize = true, MaximumSize = new Size(600, 0), Margin = new Padding(0, 12, 0, 0) };
            // The stored misspellings are shown on one line, joined with ", ", and InPlaatsVan
            // splits that line back into a list through Woordenboek.SplitsLijst.
            fout = new TextBox
            {
                Width = 600,
                AccessibleName = Teksten.Kaal(Teksten.T("LblInsteadOf")),
                Text = bestaand != null ? string.Join(", ", bestaand.InPlaatsVan) : ""
            };

            FlowLayoutPanel knoppen = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 16, 0, 0) };
            // OK has no DialogResult of its own, so pressing it or Enter does not close the form;
            // the click handler decides whether to close.
            Button ok = new Button { Text = "OK", AutoSize = true, MinimumSize = new Size(110, 44) };
            Button annuleer = new Button { Text = Teksten.T("BtnCancel"), AutoSize = true, MinimumSize = new Size(110, 44), DialogResult = DialogResult.Cancel };
            knoppen.Controls.AddRange(new Control[] { ok, annuleer });
            paneel.Controls.AddRange(new Control[] { woordLabel, woord, foutLabel, fout, knoppen });
            Controls.Add(paneel);
            AcceptButton = ok;
            CancelButton = annuleer;

            // WoordTekst is trimmed, so input of only spaces, such as "   ", counts as empty and
            // keeps the dialog open.
            ok.Click += delegate(object s, EventArgs e)
            {
                if (WoordTekst.Length == 0)
                {
                    Melding.Info(this, Teksten.T("MsgWordEmpty"));
                    woord.Focus();
                    return;
                }
                DialogResult = DialogResult.OK;
            };
            // Focus is set in Shown because controls can only take focus once the form is visible.
            Shown += delegate(object s, EventArgs e)
            {
                woord.Focus();
                woord.SelectAll();
            };
        }

        public string WoordTekst { get { return woord.Text.Trim(); } }

        public List<string> InPlaatsVan { get { return Woordenboek.SplitsLijst(fout.Text); } }
    }
}

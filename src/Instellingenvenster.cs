/*
 * Builds a small modal settings dialog from a top-down list of controls, each loaded from
 * Instellingen when it is added. Every Vakje or Getal call also queues an action that writes that
 * control's value back. Toon appends OK and Cancel after whatever was added, shows the dialog, and
 * only on OK runs the queued actions, saves once and speaks a confirmation. The static helpers
 * each build one such dialog with fixed setting keys and defaults, adding their controls before
 * calling Toon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    /// <summary>Een klein instellingenvenster voor het Instellingen-menu: een paar vakjes
    /// of getallen die blijven onthouden, met OK en Annuleren. Bewaren gaat pas bij OK.</summary>
    internal class InstellingenVenster : Form
    {
        private readonly FlowLayoutPanel rij;
        /// <summary>
        /// The first control added gets focus when the dialog appears; if nothing was added it
        /// stays null and the Shown handler does nothing.
        /// </summary>
        private Control eerste;
        /// <summary>
        /// Write-back actions in the order the controls were added; they run only after OK, so
        /// cancelling leaves every setting as it was.
        /// </summary>
        private readonly List<Action> bewaren = new List<Action>();

        public InstellingenVenster(string titel, string uitleg)
        {
            Text = Teksten.Kaal(titel);
            Font = new Font("Segoe UI", 12F);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            // The dialog takes its size from the content, so it fits however many controls are
            // added.
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            rij = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown,
                AutoSize = true, Padding = new Padding(16), WrapContents = false };
            // A maximum width of 600 with height 0 wraps long explanations at 600 pixels while
            // letting the height grow freely.
            rij.Controls.Add(new Label { Text = uitleg, AutoSize = true,
                MaximumSize = new Size(600, 0), Margin = new Padding(0, 0, 0, 12) });
            Controls.Add(rij);
            Shown += (s, e) => { if (eerste != null) eerste.Focus(); };
        }

        public void Vakje(string tekstSleutel, string instelling, bool standaard)
        {
            var vakje = new CheckBox { Text = Teksten.T(tekstSleutel), AutoSize = true,
                MaximumSize = new Size(600, 0), Checked = Instellingen.JaNee(instelling, standaard) };
            rij.Controls.Add(vakje);
            if (eerste == null) eerste = vakje;
            // The closure captures the checkbox and reads Checked only when OK is pressed, not
            // when the control is created.
            bewaren.Add(() => Instellingen.Zet(instelling, vakje.Checked));
        }

        public void Getal(string tekstSleutel, string instelling, double standaard, int min, int max)
        {
            var label = new Label { Text = Teksten.T(tekstSleutel), AutoSize = true,
                MaximumSize = new Size(600, 0), Margin = new Padding(0, 8, 0, 0) };
            // The stored value is clamped into min..max because NumericUpDown rejects a Value
            // outside its range; a stored 900 with max 600 shows 600, and a stored -5 with min 0
            // shows 0.
            var getal = new NumericUpDown { Minimum = min, Maximum = max, Width = 120,
                Value = (decimal)Math.Max(min, Math.Min(max, Instellingen.Getal(instelling, standaard))),
                AccessibleName = Teksten.Kaal(Teksten.T(tekstSleutel)) };
            rij.Controls.Add(label);
            rij.Controls.Add(getal);
            if (eerste == null) eerste = getal;
            bewaren.Add(() => Instellingen.Zet(instelling, (double)getal.Value));
        }

        /// <summary>Geeft terug of er is opgeslagen (OK) in plaats van afgebroken.</summary>
        public bool Toon(IWin32Window eigenaar)
        {
            var knoppen = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 16, 0, 0) };
            var ok = new Button { Text = "OK", AutoSize = true, MinimumSize = new Size(110, 44),
                DialogResult = DialogResult.OK };
            var afbreken = new Button { Text = Teksten.T("BtnCancel"), AutoSize = true,
                MinimumSize = new Size(110, 44), DialogResult = DialogResult.Cancel };
            knoppen.Controls.AddRange(new Control[] { ok, afbreken });
            rij.Controls.Add(knoppen);
            // Enter triggers OK and Escape triggers Cancel; each button's DialogResult closes the
            // modal dialog.
            AcceptButton = ok;
            CancelButton = afbreken;
            // Cancel, Escape or the close box all return something other than OK, so nothing is
            // written.
            if (ShowDialog(eigenaar) != DialogResult.OK)
                return false;
            foreach (Action a in bewaren)
                a();
            // Settings are persisted once, after all actions have run.
            Instellingen.Bewaar();
            Spraak.Zeg(Teksten.T("MsgSettingsSaved"));
            return true;
        }

        // ---------- elke keer een venster met uitleg erbij ----------

        public static void Geluidjes(IWin32Window eigenaar)
        {
            // ShowDialog does not dispose the form when it closes, so the using block disposes it
            // afterwards.
            using (var v = new InstellingenVenster(Teksten.T("MiSounds"), Teksten.T("LblSounds")))
            {
                v.Vakje("ChkSoundStartStop", "GeluidStartStop", true);
                v.Vakje("ChkSoundLock", "GeluidVast", true);
                v.Vakje("ChkSoundDone", "GeluidKlaar", true);
                v.Vakje("ChkSoundDelete", "GeluidWeg", true);
                v.Vakje("ChkSoundError", "GeluidFout", true);
                v.Vakje("ChkReadAloud", "Voorlezen", true);
                v.Vakje("ChkSoundTips", "GeluidTips", true);
                v.Vakje("ChkMicBar", "MicBalk", true);
                v.Toon(eigenaar);
            }
        }

        public static void Snelheid(IWin32Window eigenaar)
        {
            using (var v = new InstellingenVenster(Teksten.T("MiSpeed"), Teksten.T("LblSpeed")))
            {
                v.Vakje("ChkFastShort", "SnelUitschrijven", true);
                v.Vakje("ChkGpu", "Videokaart", true);
                v.Vakje("ChkNoiseFilter", "RuisFilter", true);
                v.Vakje("ChkRecorder", "RecorderHerkennen", true);
                v.Toon(eigenaar);
            }
        }

        public static void TekstInvullen(IWin32Window eigenaar)
        {
            using (var v = new InstellingenVenster(Teksten.T("MiInsertText"), Teksten.T("LblInsertText")))
            {
                v.Vakje("ChkSpaceBetween", "SpatieErtussen", true);
                v.Vakje("ChkTypeText", "Typen", false);
                v.Vakje("ChkReadBack", "VoorleesOpdracht", true);
                v.Vakje("ChkSearchBox", "Zoekvak", true);
                v.Toon(eigenaar);
            }
        }

        public static void AutomatischStoppen(IWin32Window eigenaar)
        {
            using (var v = new InstellingenVenster(Teksten.T("MiAutoStop"), Teksten.T("LblAutoStop")))
            {
                // Default 30, allowed range 0 to 600.
                v.Getal("NumStopSilence", "StopStilte", 30, 0, 600);
                v.Getal("NumStopMinutes", "StopMinuten", 10, 0, 60);
                v.Toon(eigenaar);
            }
        }
    }
}

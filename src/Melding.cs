/*
 * Wraps message boxes under the program title for information, errors and yes/no questions. It
 * also offers a scrollable read-only window for long texts.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    // Meldingen aan de gebruiker; eigenaar mag null zijn.
    internal static class Melding
    {
        private const string Titel = "Spraak naar tekst";

        public static void Info(IWin32Window eigenaar, string tekst)
        {
            MessageBox.Show(eigenaar, tekst, Titel, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void Fout(IWin32Window eigenaar, string tekst)
        {
            MessageBox.Show(eigenaar, tekst, Titel, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static bool JaNee(IWin32Window eigenaar, string tekst)
        {
            // Only Yes returns true; any other result gives false.
            return MessageBox.Show(eigenaar, tekst, Titel, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        // Een lange tekst (de rondleiding, wat er nieuw is) in een venster
        // met een tekstvak dat alleen te lezen is.
        public static void Tekst(IWin32Window eigenaar, string titel, string tekst)
        {
            using (Form venster = new Form())
            {
                venster.Text = titel;
                venster.Font = new Font("Segoe UI", 12F);
                venster.StartPosition = FormStartPosition.CenterParent;
                venster.MinimizeBox = false;
                venster.ShowInTaskbar = false;
                venster.ClientSize = new Size(640, 420);

                TextBox vak = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    Location = new Point(16, 16),
                    Size = new Size(608, 320),
                    Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                    AccessibleName = titel,
                    Text = tekst.Replace("\r\n", "\n").Replace("\n", "\r\n")
                };
                Button ok = new Button
                {
                    Text = "OK",
                    Location = new Point(16, 352),
                    AutoSize = true,
                    MinimumSize = new Size(110, 44),
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                    DialogResult = DialogResult.OK
                };
                venster.Controls.AddRange(new Control[] { vak, ok });
                venster.AcceptButton = ok;
                // Enter and Escape both close the window through the single OK button.
                venster.CancelButton = ok;
                // Focus goes to the text with the caret at the start and nothing selected, so
                // reading begins at the top.
                venster.Shown += delegate { vak.Focus(); vak.Select(0, 0); };
                venster.ShowDialog(eigenaar);
            }
        }
    }
}

/*
 * Shows a small modal window for picking one audio or video file to transcribe, and returns its
 * full path. The user can browse straight away or first choose a place. Both buttons lead to the
 * same file dialog, filtered on the extensions in Soorten, and the place button only sets the
 * folder it starts in. A file picked there is stored in a captured variable and closes the outer
 * window by setting its DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    // Een geluids- of videobestand kiezen: gewoon bladeren, of eerst een plek
    // kiezen (bureaublad, Documenten, een stick, een cloudmap).
    internal static class Bestandskiezer
    {
        // De soorten die het programma uitschrijft (hoofdletters of niet).
        public static readonly HashSet<string> Soorten = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".wav", ".mp3", ".m4a", ".aac", ".wma", ".ogg", ".oga", ".opus", ".flac", ".amr", ".aif", ".aiff", ".caf", ".3gp",
            ".mp4", ".m4v", ".mov", ".avi", ".mkv", ".webm", ".wmv", ".mpg", ".mpeg"
        };

        // Het gekozen bestand, of null.
        public static string Kies(IWin32Window eigenaar)
        {
            using (Form venster = new Form())
            {
                venster.Text = Teksten.Kaal(Teksten.T("MiTranscribeFile"));
                venster.Font = new Font("Segoe UI", 12);
                venster.StartPosition = FormStartPosition.CenterParent;
                venster.FormBorderStyle = FormBorderStyle.FixedDialog;
                venster.MinimizeBox = false;
                venster.MaximizeBox = false;
                venster.ShowInTaskbar = false;
                venster.ClientSize = new Size(600, 164);

                Label uitleg = new Label { Text = Teksten.T("LblChooseFile"), Location = new Point(16, 16), Size = new Size(568, 76) };
                Button bladeren = new Button { Text = Teksten.T("BtnBrowse"), Location = new Point(16, 104), AutoSize = true, MinimumSize = new Size(176, 44) };
                Button plekken = new Button { Text = Teksten.T("BtnPlaces"), Location = new Point(200, 104), AutoSize = true, MinimumSize = new Size(176, 44) };
                Button annuleren = new Button { Text = Teksten.T("BtnCancel"), Location = new Point(384, 104), AutoSize = true, MinimumSize = new Size(176, 44), DialogResult = DialogResult.Cancel };
                venster.Controls.AddRange(new Control[] { uitleg, bladeren, plekken, annuleren });
                venster.CancelButton = annuleren;

                string gekozen = null;
                // Shared by both buttons; when map is null the dialog picks its own starting
                // folder. Cancelling the file dialog returns early and leaves the outer window
                // open, so the user can try the other way.
                Action<string> Open = delegate(string map)
                {
                    using (OpenFileDialog kies = new OpenFileDialog())
                    {
                        kies.Title = venster.Text;
                        // The filter is one description followed by one pattern list, e.g.
                        // description|*.wav;*.mp3;... with one pattern for each entry in Soorten.
                        kies.Filter = Teksten.T("FilterAudio") + "|" + string.Join(";", Soorten.Select(s => "*" + s));
                        if (map != null) kies.InitialDirectory = map;
                        if (kies.ShowDialog(venster) != DialogResult.OK) return;
                        gekozen = kies.FileName;
                        venster.DialogResult = DialogResult.OK;
                    }
                };
                bladeren.Click += delegate { Open(null); };
                plekken.Click += delegate
                {
                    string plek = PlekVenster.Kies(venster);
                    // A null place means the place window was cancelled, and then no file dialog
                    // opens.
                    if (plek != null) Open(plek);
                };
                venster.Shown += delegate { bladeren.Focus(); };
                // Closing with Cancel, Escape or the title bar leaves gekozen null, and that null
                // is returned.
                venster.ShowDialog(eigenaar);
                return gekozen;
            }
        }
    }
}

/*
 * Shows a modal list of places and returns the chosen folder, or null. The places are standard
 * user folders, a recordings folder under Music, cloud folders from Opslag and every ready drive.
 * Names and paths live in two parallel lists, so the chosen list index also indexes the path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using static SpraakNaarTekst.Teksten;

namespace SpraakNaarTekst
{
    internal static class PlekVenster
    {
        public static string Kies(IWin32Window eigenaar)
        {
            List<string> namen = new List<string>();
            List<string> paden = new List<string>();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string muziek = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            // Adds a place only when the path is non-empty, exists and is not listed yet; the
            // ordinal comparison is case-sensitive. Errors skip that place, and both lists always
            // grow together.
            Action<string, string> voeg = delegate(string naam, string pad)
            {
                try
                {
                    if (!string.IsNullOrEmpty(pad) && Directory.Exists(pad) && !paden.Contains(pad)) { namen.Add(naam); paden.Add(pad); }
                }
                catch (Exception) { }
            };
            voeg(T("PlaceDesktop"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            voeg(T("PlaceDocuments"), Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            voeg(T("PlaceMusic"), muziek);
            voeg(T("PlaceDownloads"), Path.Combine(home, "Downloads"));
            // A fixed subfolder of Music, added only if it exists.
            voeg(T("PlaceEditorRecordings"), Path.Combine(muziek, "Jaaps Audio Editor opnames"));
            foreach (KeyValuePair<string, string> cloud in Opslag.CloudMappen()) { voeg(cloud.Key, cloud.Value); }
            foreach (DriveInfo schijf in DriveInfo.GetDrives())
            {
                // Drives that are not ready are skipped; an error on one drive does not stop the
                // others.
                try { if (schijf.IsReady) { voeg(Opslag.SchijfNaam(schijf), schijf.RootDirectory.FullName); } }
                catch (Exception) { }
            }

            using (Form venster = new Form())
            {
                venster.Text = Kaal(T("BtnPlaces"));
                venster.Font = new Font("Segoe UI", 12);
                // The form does not dispose a font assigned to it, so this disposes it with the
                // form.
                venster.Disposed += delegate { venster.Font.Dispose(); };
                venster.StartPosition = FormStartPosition.CenterScreen;
                venster.FormBorderStyle = FormBorderStyle.FixedDialog;
                venster.MinimizeBox = false;
                venster.MaximizeBox = false;
                venster.ShowInTaskbar = false;
                venster.ClientSize = new Size(560, 400);

                ListBox lijst = new ListBox();
                lijst.Location = new Point(16, 16);
                lijst.Size = new Size(528, 300);
                lijst.IntegralHeight = false;
                lijst.AccessibleName = Kaal(T("BtnPlaces"));
                foreach (string naam in namen) { lijst.Items.Add(naam); }
                // The first place is preselected, so Enter accepts it at once.
                if (lijst.Items.Count > 0) { lijst.SelectedIndex = 0; }

                Button ok = new Button();
                ok.Text = "OK";
                ok.Location = new Point(16, 332);
                ok.AutoSize = true; ok.MinimumSize = new Size(110, 44);
                ok.DialogResult = DialogResult.OK;

                Button nee = new Button();
                nee.Text = T("BtnCancel");
                nee.Location = new Point(140, 332);
                nee.AutoSize = true; nee.MinimumSize = new Size(110, 44);
                nee.DialogResult = DialogResult.Cancel;

                venster.Controls.AddRange(new Control[] { lijst, ok, nee });
                venster.AcceptButton = ok;
                venster.CancelButton = nee;
                // Setting DialogResult closes the modal dialog as OK.
                lijst.DoubleClick += delegate { venster.DialogResult = DialogResult.OK; };
                venster.Shown += delegate { lijst.Focus(); };
                // Null on cancel, on closing the window, or when the list is empty.
                if (venster.ShowDialog(eigenaar) != DialogResult.OK || lijst.SelectedIndex < 0)
                {
                    return null;
                }
                // Valid because namen and paden were filled in step, in the same order as the list
                // items.
                return paden[lijst.SelectedIndex];
            }
        }
    }
}

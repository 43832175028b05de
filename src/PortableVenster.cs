using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    // Maakt of werkt een portable versie bij: het programma (en desgewenst
    // de gegevens) en het gekozen model worden naar een schijf gekopieerd,
    // met "Spraak naar tekst" als hoofdmap. Tot slot komt er portable.txt
    // in die map.
    internal class PortableVenster : Form
    {
        // Mappen uit de programmamap die niet mee gaan: de gegevens gaan
        // apart mee (als men dat wil), en van de modellen alleen het gekozen
        // model en het vertaalmodel.
        private static readonly string[] NietMee =
        {
            "Gegevens", "Reservekopieen", "Logs", "Modellen"
        };

        // Bestanden in de programmamap die niet mee gaan; portable.txt
        // wordt aan het eind zelf geschreven.
        private static readonly string[] NietMeeBestanden =
        {
            "opslag.json", "programmabestanden.txt", "portable.txt"
        };

        private readonly string doel;
        private readonly bool gegevensMee;
        private readonly Label stand;
        private readonly ProgressBar balk;
        private Thread draad;
        /// <summary>
        /// Set on the UI thread and polled by the copy thread between buffers.
        /// </summary>
        private volatile bool stoppen;
        /// <summary>
        /// Written by the copy thread, read by Volg on the UI thread.
        /// </summary>
        private long totaal, gedaan;
        /// <summary>
        /// Read by Maak after the dialog has closed. Fout takes precedence over Gestopt.
        /// </summary>
        public string Fout;
        public bool Gestopt;
        // Werkt elke halve seconde de balk bij; elke 10% wordt ook
        // uitgesproken.
        private readonly System.Windows.Forms.Timer klok = new System.Windows.Forms.Timer
        {
            Interval = 500
        };
        private int gemeld = -1;

        private PortableVenster(string doel, bool gegevensMee)
        {
            this.doel = doel;
            this.gegevensMee = gegevensMee;
            Text = Teksten.Kaal(Teksten.T("MiMakePortable"));
            Font = new System.Drawing.Font("Segoe UI", 12);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            ClientSize = new Size(640, 190);

            stand = new Label { Location = new Point(16, 16), Size = new Size(608, 56), Text = Teksten.T("StatusPortableBusy") };
            // De balk krijgt een eigen naam voor schermlezers.
            balk = new ProgressBar { Location = new Point(16, 80), Size = new Size(608, 26), AccessibleName = Teksten.T("LblPortableProgress") };
            var stop = new Button { Text = Teksten.T("BtnStopTranscribe"), Location = new Point(16, 124), AutoSize = true, MinimumSize = new Size(160, 44) };
            // Only asks for a stop. The copy thread finishes its current buffer and removes its
            // .part, and Volg closes the dialog once the thread has ended.
            stop.Click += (s, e) => { stoppen = true; stand.Text = Teksten.T("StatusPortableStopping"); Spraak.Zeg(stand.Text); };
            Controls.AddRange(new Control[] { stand, balk, stop });
            CancelButton = stop;

            klok.Tick += (s, e) => Volg();
            FormClosing += (s, e) =>
            {
                // Closing while copying becomes a stop request. The dialog closes later, through
                // Volg.
                if (draad != null && draad.IsAlive) { e.Cancel = true; stoppen = true; }
            };
            Shown += (s, e) =>
            {
                stop.Focus();
                Spraak.Zeg(Teksten.T("StatusPortableBusy"));
                // Started on Shown, so the window is visible before any work or error.
                draad = new Thread(Werk) { IsBackground = true };
                draad.Start();
                klok.Start();
            };
        }

        private void Volg()
        {
            // totaal is still 0 until Werk has measured the list. Example: 300 MB done of 1200 MB
            // gives 25%.
            int pct = totaal > 0 ? (int)Math.Min(100, gedaan * 100 / totaal) : 0;
            balk.Value = pct;
            if (pct / 10 > gemeld && pct < 100)
            {
                gemeld = pct / 10;
                if (pct >= 10) Spraak.Zeg(string.Format(Teksten.T("SayPercent"), gemeld * 10));
            }
            if (draad != null && !draad.IsAlive)
            {
                klok.Stop();
                // Also reached after an error or a stop. Maak tells these apart through Fout and
                // Gestopt.
                DialogResult = DialogResult.OK;
            }
        }

        // Alle bestanden die naar de bestemming moeten, met hun plaats daar.
        private List<KeyValuePair<string, string>> Lijst()
        {
            var lijst = new List<KeyValuePair<string, string>>();
            // Without a trailing backslash, Substring(bron.Length + 1) cuts off exactly the
            // separator.
            string bron = Mappen.Programma.TrimEnd('\\');
            foreach (string bestand in Directory.GetFiles(bron, "*", SearchOption.AllDirectories))
            {
                string rel = bestand.Substring(bron.Length + 1);
                string eerste = rel.Split(Path.DirectorySeparatorChar)[0];
                // NietMee applies only to subfolders. A file in the root with such a name still
                // goes along.
                if (rel.Contains(Path.DirectorySeparatorChar.ToString())
                    && NietMee.Any(n => string.Equals(n, eerste, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // Compared with the whole relative path, so only files in the program folder root
                // are skipped.
                if (NietMeeBestanden.Any(n => string.Equals(n, rel, StringComparison.OrdinalIgnoreCase))) continue;
                // De uninstaller en een onderbroken kopie horen niet op een
                // portable versie.
                if (rel.StartsWith("unins", StringComparison.OrdinalIgnoreCase)
                    || rel.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) continue;
                lijst.Add(new KeyValuePair<string, string>(bestand, Path.Combine(doel, rel)));
            }
            // Van de modellen gaat alleen het gekozen model mee.
            string model = Modellen.Pad(Modellen.Gekozen);
            if (model != null)
                lijst.Add(new KeyValuePair<string, string>(model, Path.Combine(Path.Combine(doel, "Modellen"), Path.GetFileName(model))));
            // Het vertaalmodel ook, als dat een ander is.
            string vertaalModel = Modellen.Pad(Modellen.VertaalModel);
            // The comparison of paths skips a second copy when the chosen model is the translation
            // model.
            if (vertaalModel != null && vertaalModel != model)
                lijst.Add(new KeyValuePair<string, string>(vertaalModel, Path.Combine(Path.Combine(doel, "Modellen"), Path.GetFileName(vertaalModel))));
            // ffmpeg gaat mee als het gevonden is en nog niet in de lijst
            // staat.
            if (FFmpeg.Ffmpeg != null || FFmpeg.Zoek())
            {
                string ff = Path.Combine(doel, "ffmpeg.exe");
                // Skipped when ffmpeg.exe is already in the program folder and so already in the
                // list.
                if (!lijst.Any(x => string.Equals(x.Value, ff, StringComparison.OrdinalIgnoreCase)))
                    lijst.Add(new KeyValuePair<string, string>(FFmpeg.Ffmpeg, ff));
            }
            if (gegevensMee && Directory.Exists(Mappen.Gegevens))
            {
                string b = Mappen.Gegevens.TrimEnd('\\');
                foreach (string g in Directory.GetFiles(b, "*", SearchOption.AllDirectories))
                    if (!g.EndsWith(".nieuw", StringComparison.OrdinalIgnoreCase))
                        lijst.Add(new KeyValuePair<string, string>(g, Path.Combine(Path.Combine(doel, "Gegevens"), g.Substring(b.Length + 1))));
            }
            return lijst;
        }

        private void Werk()
        {
            try
            {
                var lijst = Lijst();
                // Wat op de schijf al klopt (even groot en net zo oud) blijft:
                // bijwerken kopieert dan alleen wat anders is.
                lijst = lijst.Where(x => !Gelijk(x.Key, x.Value)).ToList();
                // Only the bytes that are actually copied count. The minimum of 1 keeps Volg from
                // dividing by zero when everything is already up to date.
                totaal = Math.Max(1, lijst.Sum(x => new FileInfo(x.Key).Length));

                // 20,000,000 bytes of margin: 600 MB to copy needs at least 620 MB free.
                if (new DriveInfo(Path.GetPathRoot(doel)).AvailableFreeSpace < totaal + 20000000)
                    throw new IOException(string.Format(Teksten.T("ErrPortableNoRoom"), Modellen.Grootte(totaal)));

                // Eerst een reservekopie van de gegevens die al op de schijf
                // staan, voordat ze worden overschreven.
                if (gegevensMee && Directory.Exists(Path.Combine(doel, "Gegevens")))
                {
                    // The time uses hyphens because a colon is not allowed in a folder name.
                    string map = Path.Combine(Path.Combine(doel, "Reservekopieen"), DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
                    Kopieer(Path.Combine(doel, "Gegevens"), map);
                }

                byte[] buffer = new byte[1048576];
                foreach (var p in lijst)
                {
                    // A stop between files leaves the files already copied in place.
                    if (stoppen) { Gestopt = true; return; }
                    Directory.CreateDirectory(Path.GetDirectoryName(p.Value));
                    // Via een .part, zodat een onderbroken kopie niet voor een
                    // geldig bestand wordt aangezien; de echte naam komt pas
                    // als het bestand helemaal is geschreven.
                    string deel = p.Value + ".part";
                    using (var bron = File.OpenRead(p.Key))
                    using (var bestemming = new FileStream(deel, FileMode.Create, FileAccess.Write))
                    {
                        int n;
                        while ((n = bron.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (stoppen) break;
                            bestemming.Write(buffer, 0, n);
                            gedaan += n;
                        }
                        // Flush(true) writes through to the disk before the rename, so the real
                        // name only appears on data that has been written.
                        bestemming.Flush(true);
                    }
                    if (stoppen) { File.Delete(deel); Gestopt = true; return; }
                    // File.Move does not overwrite an existing file, so the old one is removed
                    // first.
                    if (File.Exists(p.Value)) File.Delete(p.Value);
                    File.Move(deel, p.Value);
                    // The source's time is copied over, so Gelijk recognises this file as up to
                    // date on the next run.
                    File.SetLastWriteTimeUtc(p.Value, File.GetLastWriteTimeUtc(p.Key));
                }

                // Het markeringsbestand tot slot: daaraan herkent het programma
                // een portable versie.
                File.WriteAllText(Path.Combine(doel, "portable.txt"), Teksten.T("PortableFile").Replace("\n", "\r\n"), new UTF8Encoding(true));
                Logboek.Info("Portable", "Klaar: " + doel + ", " + lijst.Count + " bestanden.");
            }
            catch (Exception x)
            {
                // Any failure ends the work, and Maak shows this message after the dialog closes.
                Fout = x.Message;
                Logboek.Fout("Portable maken", x);
            }
        }

        private static bool Gelijk(string a, string b)
        {
            if (!File.Exists(b)) return false;
            var fa = new FileInfo(a);
            var fb = new FileInfo(b);
            return fa.Length == fb.Length
                && Math.Abs((fa.LastWriteTimeUtc - fb.LastWriteTimeUtc).TotalSeconds) <= 2;
        }

        private static void Kopieer(string bron, string doel)
        {
            foreach (string bestand in Directory.GetFiles(bron, "*", SearchOption.AllDirectories))
            {
                string naar = Path.Combine(doel, bestand.Substring(bron.TrimEnd('\\').Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(naar));
                File.Copy(bestand, naar, true);
            }
        }

        // Vraagt om de schijf, maakt de kopie terwijl het voortgangsvenster
        // open is en vertelt of het is gelukt.
        public static void Maak(Form eigenaar)
        {
            // Draait het programma zelf al portable, dan valt zijn eigen
            // schijf af: dat zou geen kopie zijn maar het programma zelf.
            List<DriveInfo> schijven = Opslag.Schijven();
            // The program's own drive is left out when it already runs portable.
            if (Mappen.Portable)
            {
                string hier = Path.GetPathRoot(Mappen.Programma);
                schijven = schijven.Where(d => !string.Equals(d.RootDirectory.FullName, hier, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            if (schijven.Count == 0)
            {
                Melding.Info(eigenaar, Teksten.T("MsgPortableNoDrive"));
                return;
            }

            DriveInfo gekozen;
            using (var venster = new Form())
            {
                venster.Text = Teksten.Kaal(Teksten.T("MiMakePortable"));
                venster.Font = new System.Drawing.Font("Segoe UI", 12);
                venster.StartPosition = FormStartPosition.CenterParent;
                venster.FormBorderStyle = FormBorderStyle.FixedDialog;
                venster.MinimizeBox = venster.MaximizeBox = venster.ShowInTaskbar = false;
                // Het venster past zich aan de inhoud aan.
                venster.AutoSize = true;
                venster.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                var kader = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.TopDown, AutoSize = true,
                    Padding = new Padding(16), WrapContents = false
                };
                kader.Controls.Add(new Label { Text = Teksten.T("LblMakePortable"), AutoSize = true, MaximumSize = new Size(620, 0), Margin = new Padding(0, 0, 0, 12) });
                var lijst = new ListBox { Width = 620, Height = 160, IntegralHeight = false, AccessibleName = Teksten.T("LblStoragePlaces") };
                foreach (DriveInfo d in schijven)
                {
                    // A drive that is not ready throws here and is then listed with 0 free.
                    long vrij = 0; try { vrij = d.AvailableFreeSpace; } catch (Exception) { }
                    lijst.Items.Add(Opslag.SchijfNaam(d) + ", " + string.Format(Teksten.T("ItemFreeSpace"), Modellen.Grootte(vrij)));
                }
                // The list is never empty here, because of the check above.
                lijst.SelectedIndex = 0;
                kader.Controls.Add(lijst);
                var knoppen = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 16, 0, 0) };
                var ok = new Button { Text = "OK", AutoSize = true, MinimumSize = new Size(110, 44), DialogResult = DialogResult.OK };
                var nee = new Button { Text = Teksten.T("BtnCancel"), AutoSize = true, MinimumSize = new Size(110, 44), DialogResult = DialogResult.Cancel };
                knoppen.Controls.AddRange(new Control[] { ok, nee });
                kader.Controls.Add(knoppen);
                venster.Controls.Add(kader);
                venster.AcceptButton = ok;
                venster.CancelButton = nee;
                venster.Shown += (s, e) => lijst.Focus();
                if (venster.ShowDialog(eigenaar) != DialogResult.OK) return;
                // Items were added in the order of schijven, so the index selects the matching
                // drive.
                gekozen = schijven[lijst.SelectedIndex];
            }

            string doel = Path.Combine(gekozen.RootDirectory.FullName, "Spraak naar tekst");
            string naam = Opslag.SchijfNaam(gekozen);
            bool gegevensMee = true;
            // Asked only when the existing Gegevens folder holds files at its top level. Otherwise
            // the data goes along without asking.
            if (Directory.Exists(Path.Combine(doel, "Gegevens")) && Directory.GetFiles(Path.Combine(doel, "Gegevens")).Length > 0)
                gegevensMee = Melding.JaNee(eigenaar, string.Format(Teksten.T("AskPortableReplaceData"), naam));

            using (var venster = new PortableVenster(doel, gegevensMee))
            {
                venster.ShowDialog(eigenaar);
                if (venster.Fout != null) Melding.Fout(eigenaar, string.Format(Teksten.T("ErrPortable"), venster.Fout));
                else if (venster.Gestopt) Melding.Info(eigenaar, Teksten.T("MsgPortableStopped"));
                else
                {
                    Geluidjes.Speel(Geluid.Klaar, false);
                    Melding.Info(eigenaar, string.Format(Teksten.T("MsgPortableDone"), naam));
                }
            }
        }
    }

}

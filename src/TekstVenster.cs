/*
 * Shows a transcript in a read-only, resizable dialog with buttons to copy or save it. The text
 * field keeps the text unchanged for the clipboard and for saving, while the text box gets a copy
 * with Windows line endings. Saving writes plain text or a minimal .docx, depending on the chosen
 * file's extension. Word builds the zip package, and Deel writes each XML part into it.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    // Laat een uitgeschreven tekst zien, om te kopiëren of op te slaan als
    // tekstbestand of als Word-document.
    internal class TekstVenster : Form
    {
        /// <summary>
        /// The text as received; copying and saving use this value, not the text box contents.
        /// </summary>
        private readonly string tekst;
        /// <summary>
        /// Path of the source recording, used for the title, the suggested file name and the
        /// starting folder.
        /// </summary>
        private readonly string bron;

        public static void Toon(IWin32Window eigenaar, string tekst, string bron)
        {
            using (TekstVenster venster = new TekstVenster(tekst, bron))
                venster.ShowDialog(eigenaar);
        }

        private TekstVenster(string tekst, string bron)
        {
            this.tekst = tekst;
            this.bron = bron;
            Text = string.Format(Teksten.T("TitleText"), Path.GetFileName(bron));
            Font = new Font("Segoe UI", 12);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(760, 480);

            // Turning CRLF into LF first and then every LF into CRLF converts lone LF breaks for
            // the text box without doubling existing CRLF breaks.
            TextBox vak = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(16, 16),
                Size = new Size(728, 380),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AccessibleName = Text,
                Text = tekst.Replace("\r\n", "\n").Replace("\n", "\r\n")
            };
            // The buttons sit at fixed x positions 184 pixels apart and are anchored bottom-left,
            // so they stay below the text box when the window is resized.
            Button kopieer = Knop("BtnCopy", 16);
            Button opslaan = Knop("BtnSaveAs", 200);
            Button sluiten = Knop("BtnClose", 384);
            sluiten.DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { vak, kopieer, opslaan, sluiten });
            CancelButton = sluiten;

            kopieer.Click += (s, e) =>
            {
                Clipboard.SetText(tekst);
                Spraak.Zeg(Teksten.T("SayCopied"));
            };
            opslaan.Click += (s, e) => Opslaan();
            // Select(0, 0) puts the caret at the start with nothing selected once the dialog
            // appears.
            Shown += (s, e) => { vak.Focus(); vak.Select(0, 0); };
        }

        private static Button Knop(string sleutel, int x)
        {
            return new Button
            {
                Text = Teksten.T(sleutel),
                Location = new Point(x, 412),
                AutoSize = true,
                MinimumSize = new Size(176, 44),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
        }

        private void Opslaan()
        {
            using (SaveFileDialog kies = new SaveFileDialog())
            {
                kies.Filter = Teksten.T("FilterSave");
                kies.FileName = Path.GetFileNameWithoutExtension(bron);
                // Naast het geluidsbestand, maar een opname van computergeluid staat tijdelijk: die tekst naar Documenten.
                string map = Path.GetDirectoryName(Path.GetFullPath(bron));
                // A recording whose folder starts with Mappen.Tijdelijk (case-insensitive) opens
                // the dialog in Documents; any other recording opens it in the recording's own
                // folder.
                kies.InitialDirectory = map.StartsWith(Mappen.Tijdelijk, StringComparison.OrdinalIgnoreCase)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) : map;
                if (kies.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Only a .docx extension, in any letter case, goes through Word; every other
                    // choice is written as UTF-8 with a byte order mark.
                    if (string.Equals(Path.GetExtension(kies.FileName), ".docx", StringComparison.OrdinalIgnoreCase))
                        Word(kies.FileName, tekst);
                    else
                        File.WriteAllText(kies.FileName, tekst, new UTF8Encoding(true));
                    Logboek.Info("Tekst opslaan", kies.FileName);
                    Spraak.Zeg(string.Format(Teksten.T("SaySaved"), Path.GetFileName(kies.FileName)));
                }
                catch (Exception f)
                {
                    // Any save failure, including one inside Word, is logged and shown with its
                    // message, and the text dialog stays open.
                    Logboek.Fout("Tekst opslaan", f);
                    Melding.Fout(this, Teksten.T("ErrSave") + "\n\n" + f.Message);
                }
            }
        }

        // Een Word-document (.docx) met per regel van de tekst een alinea: alleen de
        // delen die Word en LibreOffice nodig hebben.
        public static void Word(string pad, string tekst)
        {
            // Each line becomes one paragraph, and an empty text still gives one empty paragraph.
            // CRLF is reduced to LF first so the split leaves no stray carriage returns.
            // SecurityElement.Escape escapes XML special characters, and xml:space="preserve"
            // keeps leading and trailing spaces.
            StringBuilder alineas = new StringBuilder();
            foreach (string regel in tekst.Replace("\r\n", "\n").Split('\n'))
                alineas.Append("<w:p><w:r><w:t xml:space=\"preserve\">").Append(SecurityElement.Escape(regel)).Append("</w:t></w:r></w:p>");

            // FileMode.Create overwrites an existing file. Disposing the archive before the stream
            // writes the zip's central directory into the file.
            using (FileStream stroom = new FileStream(pad, FileMode.Create))
            using (ZipArchive zip = new ZipArchive(stroom, ZipArchiveMode.Create))
            {
                // Three parts are written: the content types, the package relationship pointing at
                // word/document.xml, and the document body.
                Deel(zip, "[Content_Types].xml",
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
                    + "</Types>");
                Deel(zip, "_rels/.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>"
                    + "</Relationships>");
                Deel(zip, "word/document.xml",
                    "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                    + alineas + "</w:body></w:document>");
            }
        }

        private static void Deel(ZipArchive zip, string naam, string xml)
        {
            // Disposing the writer flushes and closes the entry stream. UTF-8 without a BOM
            // matches the encoding stated in the XML declaration.
            using (StreamWriter schrijver = new StreamWriter(zip.CreateEntry(naam).Open(), new UTF8Encoding(false)))
                schrijver.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        }
    }
}

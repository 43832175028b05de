using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    // Eén woord in het woordenboek: iemands naam, een voetbalclub, een vakterm.
    internal class Woord
    {
        public string Tekst = "";
        public List<string> InPlaatsVan = new List<string>(); // hoe het model het soms hoort
    }

    // Het persoonlijke woordenboek: namen die het model telkens anders hoort, en lees-hulp.
    // Bewaard als JSON: per woord de verhaspelingen erbij.
    internal static class Woordenboek
    {
        // Hoeveel tekens de hint voor Whisper hoogstens telt.
        private const int MaxHint = 600;

        static string Bestand { get { return Path.Combine(Mappen.Gegevens, "woordenboek.json"); } }

        public static readonly List<Woord> Woorden = new List<Woord>();

        public static void Laden()
        {
            // The list is cleared first. A file that does not parse to an array leaves the
            // dictionary empty.
            Woorden.Clear();
            object[] lijst = VeiligBestand.LeesJson(Bestand) as object[];
            if (lijst == null) return;
            foreach (object item in lijst)
            {
                Dictionary<string, object> rij = item as Dictionary<string, object>;
                if (rij == null) continue;
                Woord w = new Woord();
                object v;
                // A row without a string "Woord" keeps an empty text and is dropped at the check
                // below.
                if (rij.TryGetValue("Woord", out v) && v is string) w.Tekst = ((string)v).Trim();
                // Non-string and blank misspellings are skipped. The others are stored trimmed.
                if (rij.TryGetValue("InPlaatsVan", out v) && v is object[])
                    foreach (object x in (object[])v) if (x is string && ((string)x).Trim().Length > 0) w.InPlaatsVan.Add(((string)x).Trim());
                if (w.Tekst.Length > 0) Woorden.Add(w);
            }
            // Hint takes words in list order, so the list must be sorted after loading and before
            // saving.
            Sorteer();
        }

        public static void Bewaar()
        {
            Sorteer();
            List<Dictionary<string, object>> lijst = new List<Dictionary<string, object>>();
            foreach (Woord w in Woorden)
                lijst.Add(new Dictionary<string, object> { { "Woord", w.Tekst }, { "InPlaatsVan", w.InPlaatsVan.ToArray() } });
            VeiligBestand.SchrijfJson(Bestand, lijst);
        }

        static void Sorteer() { Woorden.Sort(delegate(Woord a, Woord b) { return string.Compare(a.Tekst, b.Tekst, StringComparison.CurrentCultureIgnoreCase); }); }

        /// <summary>
        /// Returns the first match, ignoring case under the current culture, or null if none
        /// matches.
        /// </summary>
        public static Woord Zoek(string tekst)
        {
            foreach (Woord w in Woorden)
                if (string.Equals(w.Tekst, tekst, StringComparison.CurrentCultureIgnoreCase)) return w;
            return null;
        }

        // Een lees-hulp voor het model, maar niet onderdeel van het antwoord: de woorden achter elkaar, zolang ze passen.
        public static string Hint()
        {
            // Returns null when there are no words, which makes Toepassen skip the hint
            // comparison.
            if (Woorden.Count == 0) return null;
            StringBuilder hint = new StringBuilder();
            foreach (Woord w in Woorden)
            {
                // The 2 reserves room for ", ". With 590 characters taken, a 9-letter word gives
                // 601 > 600 and stops the loop. Later, shorter words are then skipped as well.
                if (hint.Length + w.Tekst.Length + 2 > MaxHint) break;
                if (hint.Length > 0) hint.Append(", ");
                hint.Append(w.Tekst);
            }
            return hint.Append('.').ToString();
        }

        public static string Toepassen(string tekst, string hint)
        {
            // Null or empty text is returned unchanged. Otherwise a result that only repeats the
            // hint becomes "".
            if (string.IsNullOrEmpty(tekst)) return tekst;
            // Geeft Whisper alleen de hint terug, dan is er niets gezegd.
            if (hint != null && Schoon(tekst) == Schoon(hint)) return "";
            // Eerst de plaatsnamen, daarna de eigen verhaspelingen uit de kolom "in plaats van", de langste eerst.
            tekst = Plaatsnamen.Verbeter(tekst);
            List<KeyValuePair<string, string>> alle = new List<KeyValuePair<string, string>>();
            foreach (Woord w in Woorden)
                foreach (string fout in w.InPlaatsVan) alle.Add(new KeyValuePair<string, string>(fout, w.Tekst));
            foreach (KeyValuePair<string, string> paar in alle.OrderByDescending(delegate(KeyValuePair<string, string> x) { return x.Key.Length; }))
            {
                // Woordgrens op beide kanten, niet pas vooraan: anders maakt Holo er ook Howler van,
                // en klopt de "woordgrens" zelf niet met een naam die met een niet-Latijnse letter eindigt.
                string patroon = @"(?<![\p{L}\p{N}])" + Regex.Escape(paar.Key).Replace(@"\ ", @"\s+") + @"(?![\p{L}\p{N}])";
                // Regex.Escape turns a space into "\ ", which becomes \s+, so "jan piet" also
                // matches across extra spaces or a line break. "$" is doubled so the replacement
                // is never read as a group reference. Longest first: a short misspelling replaced
                // early could split up a longer one.
                tekst = Regex.Replace(tekst, patroon, paar.Value.Replace("$", "$$"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            return tekst;
        }

        /// <summary>
        /// "Jan, Piet." and "jan piet" both become "jan piet", so punctuation and case do not stop
        /// the match.
        /// </summary>
        static string Schoon(string s) { return Regex.Replace(s.ToLowerInvariant(), @"[^\p{L}\p{N}]+", " ").Trim(); }

        // Schrijft een opname uit, met het woordenboek erbij.
        public static string Uitschrijven(string modelPad, float[] samples, Action<int> voortgang,
            bool vertalen = false, string taal = null)
        {
            // De taal bepalen als die nog niet bekend is.
            taal = taal ?? Modellen.TaalVoor(modelPad, samples);
            // Vertalen heeft alleen zin als de gesproken taal geen Engels is.
            vertalen = vertalen && taal != "en";
            // The second argument is true whenever the output will be English: either translated
            // or spoken in English.
            string prompt = Nabewerking.Prompt(false, vertalen || taal == "en");
            // Ook hier hoort het persoonlijke woordenboek bij.
            return Nabewerking.Schoon(Toepassen(Herkenner.Uitschrijven(modelPad, samples, taal, prompt, voortgang, null, vertalen), Hint()), prompt);
        }

        // ---- het bestand dat de gebruiker ziet ----

        // Het woordenboek als tekst: per regel een woord, na "=" de verhaspelingen.
        public static string NaarTekst()
        {
            // Produces the format VanTekst reads back: one word per line, "=" before a
            // comma-separated list.
            StringBuilder uit = new StringBuilder();
            foreach (Woord w in Woorden)
            {
                uit.Append(w.Tekst);
                if (w.InPlaatsVan.Count > 0) uit.Append(" = ").Append(string.Join(", ", w.InPlaatsVan));
                uit.Append("\r\n");
            }
            return uit.ToString();
        }

        public static int VanTekst(string tekst)
        {
            int gewijzigd = 0;
            // Removing \r lets both CRLF and LF input split into the same lines.
            foreach (string ruwe in tekst.Replace("\r", "").Split('\n'))
            {
                string regel = ruwe.Trim();
                if (regel.Length == 0 || regel.StartsWith("#")) continue;
                // The line is split at the first "=" only. Any later "=" stays inside the
                // misspelling list.
                string[] delen = regel.Split(new[] { '=' }, 2);
                string naam = delen[0].Trim();
                if (naam.Length == 0) continue;
                List<string> verhaspelingen = delen.Length > 1 ? SplitsLijst(delen[1]) : new List<string>();
                Woord bestaand = Zoek(naam);
                if (bestaand == null)
                {
                    // New words are appended unsorted. Sorting happens on save.
                    Woorden.Add(new Woord { Tekst = naam, InPlaatsVan = verhaspelingen });
                    gewijzigd++;
                    continue;
                }
                bool nieuw = false;
                foreach (string verhaspeling in verhaspelingen)
                {
                    // alleen verhaspelingen die er nog niet staan
                    if (bestaand.InPlaatsVan.Any(delegate(String x) { return string.Equals(x, verhaspeling, StringComparison.CurrentCultureIgnoreCase); })) continue;
                    // The count rises once per word that was added or gained a misspelling. Lines
                    // that change nothing add 0.
                    bestaand.InPlaatsVan.Add(verhaspeling);
                    nieuw = true;
                }
                if (nieuw) gewijzigd++;
            }
            return gewijzigd;
        }

        public static string NaarCsv()
        {
            StringBuilder s = new StringBuilder();
            s.Append(CsvVeld(Teksten.Kaal(Teksten.T("LblWord")))).Append(';').Append(CsvVeld(Teksten.Kaal(Teksten.T("LblInsteadOf")))).Append("\r\n");
            foreach (Woord w in Woorden) s.Append(CsvVeld(w.Tekst)).Append(';').Append(CsvVeld(string.Join(", ", w.InPlaatsVan))).Append("\r\n");
            return s.ToString();
        }

        /// <summary>
        /// Every field is quoted and inner quotes are doubled, so ";" and "," inside a word
        /// survive.
        /// </summary>
        static string CsvVeld(string s) { return "\"" + s.Replace("\"", "\"\"") + "\""; }

        // Leest een CSV-bestand: een export van Wispr Flow of een eigen lijst (woord; in plaats van).
        public static int VanCsv(string tekst, out int snippets)
        {
            // A Wispr Flow export is recognised by a "phrase" column in the header, after trimming
            // and lowercasing.
            snippets = 0;
            List<List<string>> rijen = LeesCsv(tekst);
            if (rijen.Count == 0) return 0;
            List<string> kop = rijen[0].Select(delegate(string x) { return x.Trim().ToLowerInvariant(); }).ToList();
            int zinKol = kop.IndexOf("phrase");
            if (zinKol >= 0)
            {
                // Een Wispr Flow-woordenboek: de kolommen op naam, niet op vaste positie, en de snippets apart.
                int vervKol = kop.IndexOf("replacement");
                // Either "snippet" or "issnippet" is accepted as the snippet column. Without
                // either, nothing counts as a snippet.
                int snippetKol = kop.IndexOf("snippet");
                if (snippetKol < 0) snippetKol = kop.IndexOf("issnippet");
                List<WisprFlow.Regel> regels = new List<WisprFlow.Regel>();
                foreach (List<string> r in rijen.Skip(1))
                {
                    if (zinKol >= r.Count) continue;
                    // Only "ja", "yes", "1" and "true" mark a snippet. Rows too short for the
                    // phrase column were skipped above.
                    string sn = snippetKol >= 0 && snippetKol < r.Count ? r[snippetKol].Trim().ToLowerInvariant() : "";
                    regels.Add(new WisprFlow.Regel
                    {
                        Zin = r[zinKol].Trim(),
                        Vervanging = vervKol >= 0 && vervKol < r.Count ? r[vervKol].Trim() : "",
                        Snippet = sn == "ja" || sn == "yes" || sn == "1" || sn == "true"
                    });
                }
                return WisprFlow.NaarWoordenboek(regels.Where(delegate(WisprFlow.Regel x) { return x.Zin.Length > 0; }).ToList(), out snippets);
            }
            StringBuilder alsTekst = new StringBuilder();
            bool eerste = true;
            foreach (List<string> r in rijen)
            {
                // de oude kopregel (Woord;Oorspronkelijk) overslaan – maar alleen de allereerste rij
                bool kopRij = eerste && r.Count > 0 && (r[0].Trim().Equals("Woord", StringComparison.OrdinalIgnoreCase) || r[0].Trim().Equals("Word", StringComparison.OrdinalIgnoreCase));
                eerste = false;
                if (kopRij || r.Count == 0) continue;
                // "=" is removed because VanTekst would read it as the separator between word and
                // misspellings.
                string zin = r[0].Trim().Replace("=", "");
                if (zin.Length == 0) continue;
                alsTekst.Append(zin);
                if (r.Count > 1 && r[1].Trim().Length > 0) alsTekst.Append(" = ").Append(r[1].Trim().Replace("=", ""));
                alsTekst.Append('\n');
            }
            return VanTekst(alsTekst.ToString());
        }

        // Puntkomma of komma: het scheidingsteken staat in de kopregel.
        static List<List<string>> LeesCsv(string tekst)
        {
            // Strips a BOM, which would otherwise stick to the first header cell so "phrase" would
            // not match.
            tekst = tekst.TrimStart('\uFEFF');
            int eind = tekst.IndexOf('\n');
            string kop = Regex.Replace(eind < 0 ? tekst : tekst.Substring(0, eind), "\"[^\"]*\"", ""); // tussen aanhalingstekens telt niet
            // Only the first line decides the separator, with quoted parts removed. "Woord;In
            // plaats van" gives ';'. A tie, including no separators at all, gives ','.
            char scheiding = kop.Count(delegate(char c) { return c == ';'; }) > kop.Count(delegate(char c) { return c == ','; }) ? ';' : ',';
            List<List<string>> uit = new List<List<string>>();
            List<string> rij = new List<string>();
            StringBuilder veld = new StringBuilder();
            bool tussenAanhalingsteken = false;
            for (int i = 0; i < tekst.Length; i++)
            {
                char c = tekst[i];
                if (tussenAanhalingsteken)
                {
                    // Inside quotes, "" is a literal quote and a single quote ends quoted mode.
                    // Separators and newlines stay in the field.
                    if (c == '"' && i + 1 < tekst.Length && tekst[i + 1] == '"') { veld.Append('"'); i++; }
                    else if (c == '"') tussenAanhalingsteken = false;
                    else veld.Append(c);
                    continue;
                }
                if (c == '"') { tussenAanhalingsteken = true; continue; }
                if (c == scheiding) { rij.Add(veld.ToString()); veld.Clear(); continue; }
                // Rows whose fields are all blank are dropped, so empty lines never become rows.
                if (c == '\n') { rij.Add(veld.ToString()); veld.Clear(); if (rij.Any(delegate(string x) { return x.Trim().Length > 0; })) uit.Add(rij); rij = new List<string>(); continue; }
                if (c == '\r') continue;
                veld.Append(c);
            }
            // The last row has no closing newline, so it is added here.
            rij.Add(veld.ToString());
            if (rij.Any(delegate(string x) { return x.Trim().Length > 0; })) uit.Add(rij);
            return uit;
        }

        public static List<string> SplitsLijst(string s)
        {
            // Both ',' and ';' separate entries, matching what the dialog and CSV import put in.
            return s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(delegate(String x) { return x.Trim(); })
                .Where(delegate(String x) { return x.Length > 0; })
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SpraakNaarTekst
{
    // Opruimen van wat het spraakmodel teruggeeft: een herhaalde prompt,
    // verzonnen ondertitelzinnen en herhalingen. Gedicteerde e-mailadressen
    // en postcodes worden netjes geschreven.
    static class Nabewerking
    {
        const string StijlGewoon  = "Goedemorgen, ik wil graag iets vertellen. Het was een mooie dag, maar het regende wel. Kom je morgen ook?";
        const string StijlDialoog = "\"Kom je ook?\" vroeg ze. \"Ja,\" zei hij, \"ik kom zo.\" Ze glimlachte. \"Fijn.\"";

        const string StijlEngels = "Good morning, I would like to tell you something. It was a nice day, but it did rain. Are you coming tomorrow?";
        const string StijlEngelsDialoog = "\"Are you coming?\" she asked. \"Yes,\" he said, \"I'll be right there.\" She smiled. \"Good.\"";

        /// <summary>
        /// English styles are used when requested or when Modellen.Taal is "en"; the word hint is
        /// appended after a space only when Hint() is not null.
        /// </summary>
        public static string Prompt(bool dialoog, bool engels = false)
        {
            string woorden = Woordenboek.Hint();
            engels = engels || Modellen.Taal == "en";
            string stijl = engels
                ? (dialoog ? StijlEngelsDialoog : StijlEngels)
                : (dialoog ? StijlDialoog : StijlGewoon);
            return woorden == null ? stijl : stijl + " " + woorden;
        }

        // Whisper geeft soms de prompt terug als tekst. Die hoort niet in
        // het resultaat.
        static string ZonderPrompt(string tekst, string prompt)
        {
            if (string.IsNullOrEmpty(prompt)) return tekst;

            // Is de hele tekst gelijk aan de prompt, dan is er niets gedicteerd.
            if (Kaal(tekst) == Kaal(prompt)) return "";

            // Elke zin uit de prompt van twaalf tekens of langer die in de
            // tekst terugkomt, gaat eruit.
            foreach (string deel in Regex.Split(prompt, @"(?<=[.!?])\s+"))
            {
                string zin = deel.Trim();
                // Shorter pieces, such as "Fijn." (5 characters), are kept, because removing them
                // could also remove the same words when they were actually dictated. Replace is
                // ordinal, so only exact, case-matching occurrences go.
                if (zin.Length < 12) continue;
                tekst = tekst.Replace(zin, "");
            }

            return tekst;
        }

        static string Kaal(string s)
        {
            // Lowercases and turns every run of non-letters and non-digits into one space, so
            // comparisons ignore case and punctuation: "Kom je ook?" gives "kom je ook".
            return Regex.Replace(s.ToLowerInvariant(), @"[^\p{L}\p{N}]+", " ").Trim();
        }

        // Zinnen die het model bij stilte verzint, zoals de afsluiting van
        // een ondertitelde video.
        static readonly string[] Verzonnen =
        {
            @"bedankt voor (het )?(kijken|luisteren)",
            @"dank( je| u)? (wel )?voor (het )?(kijken|luisteren)",
            @"(ondertiteld|ondertiteling|ondertitels).*",
            @"abonneer.*",
            @"like en abonneer.*",
            @"tot de volgende (keer|video)",
            @"www\.[^\s]+",
            @".*amara\.org.*",
            @"(muziek|applaus|gelach)",
            // Dezelfde in het Engels.
            @"thanks? (you )?for (watching|listening)",
            @"(please )?(like and )?subscribe.*",
            @"see you (next time|in the next video)",
            @"(music|applause|laughter)",
        };

        public static string Schoon(string tekst, string prompt)
        {
            if (string.IsNullOrWhiteSpace(tekst)) return "";
            // The prompt goes first, so its sentences are not treated as dictated text by the
            // later steps.
            tekst = ZonderPrompt(tekst, prompt);
            tekst = ZonderVerzonnen(tekst);
            tekst = ZonderHerhaling(tekst);
            tekst = EmailAdressen(tekst);
            tekst = Postcodes(tekst);
            // Removed sentences and words leave gaps such as "woord ." and double spaces. These
            // two passes close them.
            tekst = Regex.Replace(tekst, @"\s+([,.!?;:])", "$1");
            tekst = Regex.Replace(tekst, @"\s+", " ").Trim();
            return tekst;
        }

        // Voegwoorden waarvoor bij het samenvoegen een komma komt in plaats
        // van de punt.
        static readonly HashSet<string> MetKomma = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "maar", "want", "dus", "omdat", "als", "terwijl", "hoewel",
            "zodat", "toen", "en", "of", "behalve", "tenzij", "zodra",
            "nadat", "voordat",
        };

        static string ZonderVerzonnen(string tekst)
        {
            // Per zin: een zin die helemaal uit zo'n vorm bestaat, valt weg.
            string[] onderdelen = Regex.Split(tekst, @"(?<=[.!?])\s+");
            var over = new List<string>();
            foreach (string deel in onderdelen)
            {
                // Trailing . ! ? are stripped only for matching, so "Bedankt voor het kijken!"
                // matches. The kept part keeps its punctuation.
                string zin = deel.Trim().TrimEnd('.', '!', '?').Trim();
                bool verzonnen = false;
                foreach (string vorm in Verzonnen)
                {
                    // The anchors make a pattern count only when it fills the whole sentence.
                    // "Muziek" inside a longer sentence stays.
                    if (Regex.IsMatch(zin, "^(" + vorm + ")$", RegexOptions.IgnoreCase))
                    {
                        verzonnen = true;
                        break;
                    }
                }
                if (!verzonnen) over.Add(deel);
            }
            return string.Join(" ", over);
        }

        // Bij stilte herhaalt het model soms dezelfde zin of hetzelfde
        // groepje woorden een paar keer achter elkaar.
        static string ZonderHerhaling(string tekst)
        {
            string[] zinnen = Regex.Split(tekst.Trim(), @"(?<=[.!?])\s+");
            var over = new List<string>();
            foreach (string zin in zinnen)
            {
                string kaal = Kaal(zin);
                // Only directly consecutive duplicates go, compared through Kaal. A sentence that
                // is only punctuation (empty Kaal) is never dropped.
                if (over.Count > 0 && Kaal(over[over.Count - 1]) == kaal && kaal.Length > 0) continue;
                over.Add(zin);
            }
            tekst = string.Join(" ", over);

            // Daarna herhaalde groepjes van drie of meer woorden.
            for (int ronde = 0; ronde < 3; ronde++)
            {
                // Three or more words followed by one or more repeats of them, each repeat after
                // an optional comma or period. "ik weet niet, ik weet niet ik weet niet" becomes
                // "ik weet niet". A pass can expose a new repeat, so at most three passes run,
                // stopping once nothing changes.
                string nieuw = Regex.Replace(tekst,
                    @"\b((?:[\p{L}\p{N}'’-]+[,]?\s+){2,}[\p{L}\p{N}'’-]+)([,.]?\s+\1\b)+",
                    "$1", RegexOptions.IgnoreCase);
                if (nieuw == tekst) break;
                tekst = nieuw;
            }
            return tekst;
        }

        // Woorden en afkortingen van twee letters die na een getal geen
        // postcode zijn.
        static readonly HashSet<string> GeenPostcode = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "en", "op", "in", "de", "is", "ik", "je", "we", "ze", "te",
            "om", "al", "er", "of", "nu", "na", "zo", "ja", "uw",
            "af", "an", "to", "et", "of", "hè", "jr", "km", "kg", "cm", "mm", "ml", "uur",
        };

        // Postcodes als "1234ab" worden "1234 AB".
        static string Postcodes(string tekst)
        {
            // Four digits not starting with 0, an optional single space and two letters. "2024 en"
            // and "1500 km" stay as they are.
            return Regex.Replace(tekst, @"\b([1-9]\d{3})\s?([A-Za-z]{2})\b", delegate (Match m)
            {
                string letters = m.Groups[2].Value;
                if (GeenPostcode.Contains(letters)) return m.Value;

                // SA, SD en SS komen als postcode niet voor.
                string hoofd = letters.ToUpperInvariant();
                if (hoofd == "SA" || hoofd == "SD" || hoofd == "SS") return m.Value;
                return m.Groups[1].Value + " " + hoofd;
            });
        }

        // Gedicteerde e-mailadressen ("punt", "apenstaartje" of "at")
        // worden aan elkaar en in kleine letters geschreven.
        static string EmailAdressen(string tekst)
        {
            const string deel = @"[\p{L}\p{N}_%+-]+";
            // Een punt in het adres staat tegen de woorden aan: een punt met een spatie erna sluit een zin af.
            string adres = @"(" + deel + @"(?:(?:\.|\s*\bpunt\b\s*)" + deel + @")*)"
                         + @"\s*(?:@|\bapenstaartje\b|\bat\b)\s*"
                         + @"(" + deel + @"(?:(?:\.|\s*\bpunt\b\s*)" + deel + @")+)";
            return Regex.Replace(tekst, adres, delegate (Match m)
            {
                Func<string, string> f = delegate (string x)
                {
                    // Every "." or "punt" becomes one "." with the surrounding spaces removed,
                    // then the remaining spaces go.
                    string schoon = Regex.Replace(x, @"\s*(?:\.|\bpunt\b)\s*", ".");
                    return Regex.Replace(schoon, @"\s+", "").ToLowerInvariant();
                };
                return f(m.Groups[1].Value) + "@" + f(m.Groups[2].Value);
            }, RegexOptions.IgnoreCase);
        }

        // Plakt de stukken tekst aan elkaar; lege stukken vallen weg.
        public static string Samenvoegen(IList<string> stukken)
        {
            StringBuilder uit = new StringBuilder();
            foreach (string stuk in stukken)
            {
                string s = stuk.Trim();
                if (s.Length == 0) continue;

                if (uit.Length > 0)
                {
                    // Eindigt het vorige stuk op een punt en begint dit stuk
                    // met een kleine letter, dan loopt de zin door: de punt
                    // wordt een komma voor een voegwoord, en valt anders weg.
                    if (char.IsLower(s[0]) && uit[uit.Length - 1] == '.')
                    {
                        // Only the leading letters count. "Het regende." plus "maar we gingen"
                        // gives "Het regende, maar we gingen". With "heel hard" it gives "Het
                        // regende heel hard".
                        string eerste = Regex.Match(s, @"^[\p{L}]+").Value;
                        if (MetKomma.Contains(eerste)) uit[uit.Length - 1] = ',';
                        else uit.Length--;
                    }
                    uit.Append(' ');
                }
                uit.Append(s);
            }
            return uit.ToString();
        }
    }
}

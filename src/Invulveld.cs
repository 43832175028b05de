using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Automation;

namespace SpraakNaarTekst
{
    /// <summary>Onderzoekt het veld waar de focus in staat en past de herkende tekst daarop
    /// aan: e-mailadressen in een adresveld, uren in een tijdveld, geen punt achter een kort
    /// veld. Ook stelt het vast wat er vlak voor de cursor staat, zodat bepaald kan worden of
    /// er een spatie tussen moet.
    ///
    /// Wat niet lukt, gaat gewoon zoals het altijd ging.</summary>
    internal static class Invulveld
    {
        /// <summary>Wat er met de herkende tekst moet gebeuren.</summary>
        public enum Soort { Gewoon, Zoek, Adres, Kort, Datum, Tijd, GeenTekst }

        public sealed class Info
        {
            public Soort Soort = Soort.Gewoon;
            public string Naam = "";
            public bool Zoek;
            /// <summary>Alles van de tekst vlak ervoor (tot 20 tekens); null als het niet gelukt is.</summary>
            public string Ervoor;
        }

        /// <summary>Woorden die in de naam van een adresveld voorkomen, in het Nederlands en
        /// in het Engels.</summary>
        private static readonly Regex AdresNaam = new Regex(
            @"^(aan|cc|bcc|to|van|from)$|e-?mail|genodigde|deelnemer|ontvanger|invitee|attendee|recipient",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex TijdNaam = new Regex(
            @"tijd\b|\btime\b|uu:mm|hh:mm",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex DatumNaam = new Regex(
            @"datum|\bdate\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Korte velden zoals onderwerp, titel of naam: daar hoort geen punt achteraan.</summary>
        private static readonly Regex KortNaam = new Regex(
            @"^(onderwerp|subject|titel|title|locatie|location|plaats|naam|name|voornaam|achternaam" +
            @"|first name|last name|bedrijf|company|functie|job title)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex ZoekNaam = new Regex(
            @"zoek|search|adres|address|url|omnibox|find|vind",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly ControlType[] GeenTekstSoorten =
        {
            ControlType.List, ControlType.ListItem, ControlType.Tree, ControlType.TreeItem,
            ControlType.Button, ControlType.CheckBox, ControlType.RadioButton,
            ControlType.MenuItem, ControlType.TabItem
        };

        private static readonly Regex MailAdres = new Regex(
            @"[\p{L}\p{N}._%+-]+@[\p{L}\p{N}.-]+\.[\p{L}]{2,}",
            RegexOptions.CultureInvariant);

        private static readonly string[] Getallen =
        {
            "nul", "een", "twee", "drie", "vier", "vijf", "zes", "zeven", "acht", "negen", "tien",
            "elf", "twaalf", "dertien", "veertien", "vijftien", "zestien", "zeventien", "achttien",
            "negentien", "twintig", "eenentwintig", "tweeëntwintig", "drieëntwintig"
        };

        private static readonly string[] Numbers =
        {
            "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
            "eleven", "twelve"
        };

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr h, int index);

        /// <summary>Bekijkt het veld met de focus op een eigen thread en wacht daar hoogstens
        /// een halve seconde op.</summary>
        public static Info Bekijk()
        {
            var info = new Info();
            // UI Automation runs on its own MTA thread, so a target application that does not
            // respond cannot hold up the caller for longer than the Join wait.
            var t = new Thread(() =>
            {
                try
                {
                    AutomationElement e = AutomationElement.FocusedElement;
                    if (e == null) return;
                    ControlType soort = e.Current.ControlType;
                    // The trailing colon is removed so that a label such as "Aan:" matches ^aan$.
                    string naam = (e.Current.Name ?? "").Trim().TrimEnd(':').Trim();
                    info.Naam = naam;

                    // Wat geen tekstvakje is (een lijst, een knop, een menupunt) laten we met rust.
                    if (GeenTekstSoorten.Contains(soort))
                    {
                        info.Soort = Soort.GeenTekst;
                        return;
                    }

                    if (soort == ControlType.Edit || soort == ControlType.ComboBox)
                    {
                        info.Zoek = ZoekNaam.IsMatch(e.Current.Name + " " + e.Current.AutomationId + " " + e.Current.HelpText + " " + e.Current.ClassName);
                        info.Soort = SoortVan(naam, e.Current.AutomationId + " " + e.Current.HelpText + " " + e.Current.ClassName, Meerregelig(e));
                    }
                    info.Ervoor = TekstErvoor(e);
                }
                catch (Exception) { }
            })
            { IsBackground = true };
            t.SetApartmentState(ApartmentState.MTA);
            t.Start();
            // On a timeout a fresh Info is returned, because the thread may still be writing into
            // the old one. IsBackground keeps that thread from keeping the process alive.
            if (!t.Join(500)) return new Info();
            // Alleen een herkende soort komt in het logboek.
            if (info.Soort != Soort.Gewoon)
                Logboek.Info("Invulveld", info.Soort + ": " + info.Naam);
            return info;
        }

        /// <summary>De soort van een veld naar naam, class en meerregeligheid. De meerregelige
        /// velden blijven gewoon.</summary>
        public static Soort SoortVan(string naam, string rest, bool meerregelig)
        {
            // The first match wins, so the order matters. "E-mailadres" becomes Adres even though
            // "adres" also matches ZoekNaam, and "Starttijd" becomes Tijd. A multi-line field
            // always stays Gewoon.
            if (meerregelig) return Soort.Gewoon;
            if (AdresNaam.IsMatch(naam)) return Soort.Adres;
            if (TijdNaam.IsMatch(naam)) return Soort.Tijd;
            if (DatumNaam.IsMatch(naam)) return Soort.Datum;
            if (ZoekNaam.IsMatch(naam + " " + rest)) return Soort.Zoek;
            if (KortNaam.IsMatch(naam)) return Soort.Kort;
            return Soort.Gewoon;
        }

        private static bool Meerregelig(AutomationElement e)
        {
            try
            {
                int h = e.Current.NativeWindowHandle;
                // An element without a native window handle counts as single-line.
                if (h != 0) return (GetWindowLong(new IntPtr(h), -16) & 4 /*ES_MULTILINE*/) != 0;
            }
            catch (Exception) { }
            return false;
        }

        private static string TekstErvoor(AutomationElement e)
        {
            object p;
            if (!e.TryGetCurrentPattern(TextPattern.Pattern, out p)) return null;
            var sel = ((TextPattern)p).GetSelection();
            if (sel == null || sel.Length == 0) return null;
            var r = sel[0].Clone();
            // The range is collapsed to its start, the caret or the start of the selection, and
            // then reaches 20 characters back. Near the start of the field it moves less, so
            // Ervoor can be shorter or empty.
            r.MoveEndpointByRange(System.Windows.Automation.Text.TextPatternRangeEndpoint.End,
                r, System.Windows.Automation.Text.TextPatternRangeEndpoint.Start);
            r.MoveEndpointByUnit(System.Windows.Automation.Text.TextPatternRangeEndpoint.Start,
                System.Windows.Automation.Text.TextUnit.Character, -20);
            return r.GetText(20) ?? "";
        }

        /// <summary>Herschrijft de herkende tekst naar wat het veld nodig heeft.</summary>
        public static string Aanpassen(Info info, string tekst)
        {
            switch (info.Soort)
            {
                case Soort.Adres:
                    return Adres(tekst, info.Ervoor);
                case Soort.Kort:
                    return tekst.Trim().TrimEnd('.', ' ');
                case Soort.Datum:
                    return Zoekvak.Aanpassen(tekst).ToLower();
                case Soort.Tijd:
                    return Tijd(tekst);
                case Soort.Zoek:
                    return Zoekvak.Aanpassen(tekst);
                default:
                    return tekst;
            }
        }

        /// <summary>Alle e-mailadressen in de tekst, los van de zinnen eromheen en gescheiden door
        /// komma's. Heeft de tekst geen adres, dan blijft hij staan zonder slotteken. Staat er al
        /// iets in het veld, dan komt er een komma of een spatie voor.</summary>
        public static string Adres(string tekst, string ervoor)
        {
            var delen = MailAdres.Matches(tekst).Cast<Match>()
                .Select(m => m.Value.TrimEnd('.').ToLowerInvariant()).ToList();
            string t = delen.Count > 0
                ? string.Join(", ", delen)
                : tekst.Trim().TrimEnd('.', '!', '?', ' ');
            string links = (ervoor ?? "").TrimEnd();
            if (t.Length > 0 && links.Length > 0 && !links.EndsWith(",") && !links.EndsWith(";"))
                t = ", " + t;
            else if (t.Length > 0 && links.Length > 0 && ervoor.Length == links.Length)
                // Na een komma of puntkomma zonder spatie erachter komt er nog een spatie.
                t = " " + t;
            return t;
        }

        /// <summary>Een getal uit de opsommingen hierboven ("negenentwintig" hoort er niet bij).</summary>
        private static int Getal(string woord)
        {
            // Digits come first. In the Dutch table the index is the number (0..23), in the
            // English one 0..12. An unknown word gives -1, which Maak rejects.
            if (int.TryParse(woord, out int n)) return n;
            woord = woord.ToLowerInvariant().Replace("één", "een");
            int i = Array.IndexOf(Getallen, woord);
            return i >= 0 ? i : Array.IndexOf(Numbers, woord);
        }

        /// <summary>Zet een uitgesproken tijd om naar uu:mm; een tijdveld verdraagt geen punt achteraan.</summary>
        public static string Tijd(string tekst)
        {
            // The curly apostrophe is replaced so that "o’clock" matches the pattern below.
            string t = tekst.Trim().TrimEnd('.', '!', '?', ' ').ToLowerInvariant().Replace("’", "'");
            Match m;
            // Example: "9.30 uur" gives "09:30", "14:05" stays "14:05".
            if ((m = Regex.Match(t, @"^(\d{1,2})[.:,](\d{2})(\s*uur)?$")).Success)
                return Maak(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), t);
            // "negen uur" and "twelve o'clock" give "09:00" and "12:00". A single word also
            // matches, so an unknown word comes back through Maak lowercased, without its final
            // punctuation.
            if ((m = Regex.Match(t, @"^(\d{1,2}|[a-zëé]+)(\s*uur|\s*o'clock)?$")).Success)
                return Maak(Getal(m.Groups[1].Value), 0, t);
            if ((m = Regex.Match(t, @"^(\d{1,2})([.:](\d{2}))?\s*([ap])\.?\s*m\.?$")).Success)
            {
                // Modulo 12, then +12 for p: "12 am" gives 00, "12 pm" gives 12, "3.15 p.m." gives
                // 15:15.
                int u = int.Parse(m.Groups[1].Value) % 12;
                if (m.Groups[4].Value == "p") u += 12;
                return Maak(u, m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0, t);
            }
            return t.Length > 0 && char.IsDigit(t[0]) ? t : tekst.Trim().TrimEnd('.', ' ');
        }

        private static string Maak(int uur, int minuut, string anders)
        {
            // An hour or minute out of range, such as "25.70", returns the input unchanged.
            return uur < 0 || uur > 23 || minuut < 0 || minuut > 59
                ? anders : uur.ToString("00") + ":" + minuut.ToString("00");
        }

        /// <summary>Wel of niet een spatie ertussen: null als dat ongezien niet uit te maken is.</summary>
        public static bool? SpatieNodig(Info info, string tekst)
        {
            // Ervoor null means the text could not be read, so it is undecided. Empty means the
            // caret is at the start of the field, so no space.
            if (info.Ervoor == null || tekst.Length == 0) return null;
            if (info.Ervoor.Length == 0) return false;
            char v = info.Ervoor[info.Ervoor.Length - 1];
            // No space after whitespace, an opening bracket or quote, a slash or a hyphen, and
            // none before punctuation.
            if (char.IsWhiteSpace(v) || "([{\"'‘“/-".IndexOf(v) >= 0) return false;
            if (",.;:!?)]}".IndexOf(tekst[0]) >= 0) return false;
            return true;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SpraakNaarTekst
{
    internal static class Teksten
    {
        private static readonly Dictionary<string, string> Vertalingen = new Dictionary<string, string>();
        public static System.Globalization.CultureInfo Cultuur = CultureInfo.GetCultureInfo("nl-NL");

        public static string Taal
        {
            get
            {
                string gekozen = Instellingen.Tekst("Taal", "");
                if (gekozen == "nl" || gekozen == "en")
                {
                    return gekozen;
                }
                try
                {
                    string bestand = Path.Combine(Mappen.Programma, "taal.txt");
                    if (File.Exists(bestand))
                    {
                        string uitBestand = File.ReadAllText(bestand).Trim();
                        if (uitBestand == "nl" || uitBestand == "en")
                        {
                            return uitBestand;
                        }
                    }
                }
                catch (Exception)
                {
                }
                string tweeLetters = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                return (tweeLetters == "nl" || tweeLetters == "fy") ? "nl" : "en";
            }
        }

        public static void Laden()
        {
            Vertalingen.Clear();
            Lees("teksten-nl.txt");
            if (Taal == "en")
            {
                Lees("teksten-en.txt");
            }
            Cultuur = CultureInfo.GetCultureInfo(Taal == "en" ? "en-GB" : "nl-NL");
        }

        private static void Lees(string resource)
        {
            Regex regel = new Regex("^\\s*([A-Za-z0-9_]+)\\s*=\\s*(.*?)\\s*$");
            Stream stroom = typeof(Teksten).Assembly.GetManifestResourceStream(resource);
            if (stroom == null)
            {
                return;
            }
            using (StreamReader lezer = new StreamReader(stroom, Encoding.UTF8))
            {
                string tekstregel;
                while ((tekstregel = lezer.ReadLine()) != null)
                {
                    Match treffer = regel.Match(tekstregel);
                    if (treffer.Success)
                    {
                        Vertalingen[treffer.Groups[1].Value] = treffer.Groups[2].Value.Replace("\\n", "\n");
                    }
                }
            }
        }

        public static string InTaal(string naam)
        {
            string engels = Taal == "en" ? Resource(naam + "-en.txt") : "";
            return engels.Length > 0 ? engels : Resource(naam + "-nl.txt");
        }

        public static string T(string sleutel)
        {
            string vertaling;
            return Vertalingen.TryGetValue(sleutel, out vertaling) ? vertaling : sleutel;
        }

        public static string Kaal(string tekst)
        {
            return Regex.Replace(tekst.Replace("&", ""), "[:\\s\\.]+$", "");
        }

        public static string Resource(string naam)
        {
            Stream stroom = typeof(Teksten).Assembly.GetManifestResourceStream(naam);
            if (stroom == null)
            {
                return "";
            }
            using (StreamReader lezer = new StreamReader(stroom, Encoding.UTF8))
            {
                return lezer.ReadToEnd();
            }
        }
    }
}

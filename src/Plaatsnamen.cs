using System.Text.RegularExpressions;

namespace SpraakNaarTekst
{
    // Nederlandse plaatsnamen die het model anders schrijft dan het hoort: "aan de" waar de
    // naam "aan den" heeft, Alfen voor Alphen, ei voor ij, koppeltekens die er wel of niet
    // horen, 's- en IJ. Alleen hele woorden; hoofdletters tellen niet bij het zoeken.
    internal static class Plaatsnamen
    {
        private static readonly string[,] Namen =
        {
            { @"['‘’]?s[\s-]*hertogenbosch", "'s-Hertogenbosch" },
            { @"['‘’]?s[\s-]*gravenhage", "'s-Gravenhage" },
            { @"['‘’]?s[\s-]*gravenzande", "'s-Gravenzande" },
            { @"den[\s-]*haag", "Den Haag" },
            { @"den[\s-]*bosch", "Den Bosch" },
            { @"den[\s-]*helder", "Den Helder" },
            { @"al(ph|f)en\s+aan\s+den?\s+rijn", "Alphen aan den Rijn" },
            { @"cap?pelle\s+aan\s+den?\s+ijssel", "Capelle aan den IJssel" },
            { @"krimpen\s+aan\s+den?\s+ijssel", "Krimpen aan den IJssel" },
            { @"bergen[\s-]+op[\s-]+zoom", "Bergen op Zoom" },
            { @"etten[\s-]+leur", "Etten-Leur" },
            { @"sittard[\s-]+geleen", "Sittard-Geleen" },
            { @"r(ij|ei)swijk", "Rijswijk" },
            { @"n(ij|ei)megen", "Nijmegen" },
            { @"ijsselstein", "IJsselstein" },
            { @"ijmuiden", "IJmuiden" },
            { @"ijssel", "IJssel" },
        };

        private static readonly Regex[] Patronen = Maak();

        private static Regex[] Maak()
        {
            var uit = new Regex[Namen.GetLength(0)];
            for (int i = 0; i < uit.Length; i++)
                uit[i] = new Regex(@"(?<![\p{L}\p{N}])" + Namen[i, 0] + @"(?![\p{L}\p{N}])",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return uit;
        }

        public static string Verbeter(string tekst)
        {
            if (string.IsNullOrEmpty(tekst)) return tekst;
            for (int i = 0; i < Patronen.Length; i++)
                tekst = Patronen[i].Replace(tekst, Namen[i, 1]);
            return tekst;
        }
    }
}

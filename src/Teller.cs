using System;
using System.Linq;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    /// <summary>Houdt bij hoeveel er is gedicteerd en hoeveel tekst er via een bestand is
    /// verwerkt, alleen op dit apparaat, en toont hoeveel tijd dat ongeveer heeft bespaard.</summary>
    internal static class Teller
    {
        /// <summary>Hoe snel een mens gemiddeld typt, in woorden per minuut. Daarmee wordt
        /// geschat hoeveel minuten er met dicteren bespaard zijn.</summary>
        private const double TypWoordenPerMinuut = 40;

        /// <summary>Het aantal woorden in een tekst, op gewoon een spatie, een enter of een tab.</summary>
        public static int Woorden(string tekst)
        {
            // Only space, CR, LF and tab split words, so a non-breaking space does not. "twee
            // woorden\n" counts 2.
            return string.IsNullOrWhiteSpace(tekst)
                ? 0
                : tekst.Split(new[] { ' ', '\r', '\n', '\t' },
                    StringSplitOptions.RemoveEmptyEntries).Length;
        }

        /// <summary>Een dictaatje geteld.</summary>
        public static void Dictaat(string tekst, double seconden)
        {
            Tel("TellerDictaten", 1);
            Tel("TellerWoorden", Woorden(tekst));
            // A negative duration counts as 0, so the total never drops.
            Tel("TellerSeconden", Math.Max(0, seconden));
            Instellingen.Bewaar();
        }

        /// <summary>Een via een bestand verwerkte tekst, geteld.</summary>
        public static void Bestand(string tekst)
        {
            Tel("TellerBestanden", 1);
            Tel("TellerBestandWoorden", Woorden(tekst));
            Instellingen.Bewaar();
        }

        private static void Tel(string sleutel, double erbij)
        {
            Instellingen.Zet(sleutel, Instellingen.Getal(sleutel, 0) + erbij);
        }

        /// <summary>Een kort overzicht, met de bespaarde tijd erbij.</summary>
        public static void Toon(IWin32Window eigenaar)
        {
            double dictaten = Instellingen.Getal("TellerDictaten", 0);
            double woorden = Instellingen.Getal("TellerWoorden", 0);
            double seconden = Instellingen.Getal("TellerSeconden", 0);
            double bestanden = Instellingen.Getal("TellerBestanden", 0);
            double bestandWoorden = Instellingen.Getal("TellerBestandWoorden", 0);

            // Bij een dictaat gaat de spreektijd af van de tijd die typen gekost zou hebben.
            TimeSpan bespaard = TimeSpan.FromMinutes(
                Math.Max(0, woorden / TypWoordenPerMinuut - seconden / 60)
                + bestandWoorden / TypWoordenPerMinuut);

            // From one hour on, this shows whole hours plus the leftover minutes: 95 minutes gives
            // 1 and 35.
            string uur = bespaard.TotalHours >= 1
                ? string.Format(Teksten.T("CounterHours"), (int)bespaard.TotalHours, bespaard.Minutes)
                : string.Format(Teksten.T("CounterMinutes"), Math.Max(0, (int)Math.Round(bespaard.TotalMinutes)));

            // The counts are stored as doubles; the cast to long drops any fraction.
            Melding.Info(eigenaar, string.Format(Teksten.T("MsgCounter"),
                (long)dictaten, (long)woorden, (long)bestanden, (long)bestandWoorden, uur));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    internal class UitschrijfVenster : Form
    {
        public static bool Open;

        // Vanuit het menu: een bestand kiezen en uitschrijven.
        public static void Kies(Form eigenaar) { throw new NotImplementedException(); }

        // Een bestand uitschrijven (ook de opname van computergeluid); modaal.
        public static void Uitschrijven(Form eigenaar, string pad) { throw new NotImplementedException(); }

        public static string Tijd(double seconden) { throw new NotImplementedException(); }
        public static int KnipPunt(float[] samples, int begin, int seconden) { throw new NotImplementedException(); }
        public static void VoegToe(List<Stuk> stukken, List<Stuk> nieuw, string hint, string prompt) { throw new NotImplementedException(); }
        public static string AlsTekst(List<Stuk> stukken) { throw new NotImplementedException(); }
    }
}

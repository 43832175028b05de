using System;

namespace SpraakNaarTekst
{
    internal static class Geschiedenis
    {
        public static void Toevoegen(string tekst, string bron) { throw new NotImplementedException(); }
    }
}

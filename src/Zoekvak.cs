using System;

namespace SpraakNaarTekst
{
    internal static class Zoekvak
    {
        public static string Aanpassen(string tekst) { throw new NotImplementedException(); }
    }
}

using System;

namespace SpraakNaarTekst
{
    internal static class Plaatsnamen
    {
        public static string Verbeter(string tekst) { throw new NotImplementedException(); }
    }
}

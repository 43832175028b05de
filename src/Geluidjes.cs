using System;

namespace SpraakNaarTekst
{
    internal enum Geluid { Start, Stop, Fout, Klaar, Vast, Weg }

    internal static class Geluidjes
    {
        public static void Speel(Geluid geluid, bool altijd) { throw new NotImplementedException(); }
        public static void SpeelWav(byte[] wav) { throw new NotImplementedException(); }
    }
}

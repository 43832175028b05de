using System;
using System.Collections.Generic;

namespace SpraakNaarTekst
{
    // Eén stuk tekst met zijn tijden.
    internal class Stuk
    {
        public TimeSpan Begin;
        public TimeSpan Eind;
        public string Tekst = "";
    }

    // Spraakherkenning met Whisper (Whisper.net).
    internal static class Herkenner
    {
        public static string Uitschrijven(string modelPad, float[] samples, string taal, string prompt,
            Action<int> voortgang, bool? snel, bool vertalen)
        { throw new NotImplementedException(); }

        public static List<Stuk> UitschrijvenMetTijden(string modelPad, float[] samples, string taal, string prompt,
            Action<int> voortgang, TimeSpan begin, bool vertalen)
        { throw new NotImplementedException(); }

        public static string HerkenTaal(string modelPad, float[] samples) { throw new NotImplementedException(); }

        public static bool IsGeladen(string pad) { throw new NotImplementedException(); }

        public static void Vrijgeven() { throw new NotImplementedException(); }

        public static float[] NaarFloat(byte[] pcm16) { throw new NotImplementedException(); }
    }
}

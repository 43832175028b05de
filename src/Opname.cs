using System;
using System.Collections.Generic;

namespace SpraakNaarTekst
{
    internal class Apparaat
    {
        public string Id = "";
        public string Naam = "";
    }

    internal static class Microfoons
    {
        public static List<Apparaat> Lijst() { throw new NotImplementedException(); }
        public static Apparaat Standaard() { throw new NotImplementedException(); }
        // De gekozen microfoon (instelling "Microfoon", het Id), anders de standaard.
        public static Apparaat InGebruik() { throw new NotImplementedException(); }
    }

    // Opnemen van de microfoon: 16 bits, 16 kHz, mono.
    internal class Opname
    {
        public bool Gestart;
        public string Fout = "";
        public int FoutCode;
        public double MaxPiek;

        public void Start(string apparaatId) { throw new NotImplementedException(); }
        public byte[] Stop() { throw new NotImplementedException(); }
        public static byte[] Wav(byte[] pcm, int rate) { throw new NotImplementedException(); }
    }
}

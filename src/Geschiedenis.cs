using System;
using System.Collections.Generic;
using System.IO;

namespace SpraakNaarTekst
{
    // De laatste uitslagen (dictaten en bestanden), bij de Gegevens zodat
    // Opslag ze meeneemt naar de stick of cloudmap.
    internal static class Geschiedenis
    {
        // Zoveel uitslagen blijven bewaard; de oudste gaan eruit.
        private const int Max = 100;

        private static readonly object slot = new object();

        private static string Bestand { get { return Path.Combine(Mappen.Gegevens, "geschiedenis.json"); } }

        public static void Toevoegen(string tekst, string bron)
        {
            lock (slot)
            {
                List<object> lijst = new List<object>(VeiligBestand.LeesJson(Bestand) as object[] ?? new object[0]);
                lijst.Add(new Dictionary<string, object>
                {
                    { "Tijd", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }, { "Bron", bron }, { "Tekst", tekst }
                });
                if (lijst.Count > Max) lijst.RemoveRange(0, lijst.Count - Max);
                VeiligBestand.SchrijfJson(Bestand, lijst);
            }
        }
    }
}

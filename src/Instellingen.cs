/*
 * Keeps per-device settings in memory as a dictionary from string keys to string, bool or number
 * values. They are loaded from and saved to a JSON file in the local folder, with one lock around
 * all access. Zet only changes memory; nothing reaches disk until Bewaar.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SpraakNaarTekst
{
    // De instellingen, alleen voor dit apparaat: ze staan in de lokale map en
    // niet in de Gegevens die met een stick of cloudmap worden gedeeld.
    internal static class Instellingen
    {
        private static readonly object slot = new object();
        private static Dictionary<string, object> waarden = new Dictionary<string, object>();

        private static string Bestand { get { return Path.Combine(Mappen.Lokaal, "instellingen.json"); } }

        public static void Laden()
        {
            // The file is read outside the lock and the dictionary is swapped in as a whole.
            // Anything that is not a JSON object gives empty settings.
            var gelezen = VeiligBestand.LeesJson(Bestand) as Dictionary<string, object>;
            lock (slot) waarden = gelezen ?? new Dictionary<string, object>();
        }

        public static void Bewaar()
        {
            lock (slot)
            {
                // A failed write is logged, not thrown, so callers keep working with the values in
                // memory.
                try { VeiligBestand.SchrijfJson(Bestand, waarden); }
                catch (Exception x) { Logboek.Fout("Instellingen bewaren", x); }
            }
        }

        private static object Waarde(string k)
        {
            lock (slot)
            {
                object v;
                return waarden.TryGetValue(k, out v) ? v : null;
            }
        }

        public static string Tekst(string k, string std)
        {
            return Waarde(k) as string ?? std;
        }

        public static bool JaNee(string k, bool std)
        {
            object v = Waarde(k);
            // Only a real bool counts; a stored string such as "true" returns std.
            return v is bool ? (bool)v : std;
        }

        public static double Getal(string k, double std)
        {
            object v = Waarde(k);
            if (v == null || v is string || v is bool) return std;
            try { return Convert.ToDouble(v); }
            catch (Exception) { return std; }
        }

        public static void Zet(string k, string v) { ZetWaarde(k, v); }
        public static void Zet(string k, bool v) { ZetWaarde(k, v); }
        public static void Zet(string k, double v) { ZetWaarde(k, v); }

        private static void ZetWaarde(string k, object v)
        {
            lock (slot) waarden[k] = v;
        }
    }
}

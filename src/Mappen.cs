using System;
using System.IO;

namespace SpraakNaarTekst
{
    // De mappen van het programma. Staat er een portable.txt naast het
    // programma, dan blijven alle gegevens naast het programma; anders staan
    // ze onder de lokale programmagegevens van de gebruiker.
    internal static class Mappen
    {
        public static string Programma
        {
            get { return Path.GetDirectoryName(Path.GetFullPath(typeof(Mappen).Assembly.Location)); }
        }

        public static bool Portable
        {
            get { return File.Exists(Path.Combine(Programma, "portable.txt")); }
        }

        // Alles wat alleen op dit apparaat hoort: instellingen, logboek, modellen.
        public static string Lokaal
        {
            get
            {
                return Portable ? Programma
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spraak naar tekst");
            }
        }

        // De gegevens die Opslag gelijk houdt met een stick of cloudmap.
        public static string Gegevens { get { return Path.Combine(Lokaal, "Gegevens"); } }

        public static string Reserve { get { return Path.Combine(Lokaal, "Reservekopieen"); } }

        public static string Logs { get { return Path.Combine(Lokaal, "Logs"); } }

        public static string Tijdelijk { get { return Path.Combine(Path.GetTempPath(), "Spraak naar tekst"); } }
    }
}

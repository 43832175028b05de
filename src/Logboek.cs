/*
 * Appends timestamped lines of the form time, kind, source: text to a UTF-8 log file, with one
 * lock so writers take turns.
 */
using System;
using System.IO;
using System.Text;

namespace SpraakNaarTekst
{
    // Het logboek: een tekstbestand in de map Logs, een regel per melding.
    internal static class Logboek
    {
        private static readonly object slot = new object();

        public static string Bestand { get { return Path.Combine(Mappen.Logs, "logboek.txt"); } }

        public static void Info(string bron, string tekst) { Schrijf("Info", bron, tekst); }

        public static void Waarschuwing(string bron, string tekst) { Schrijf("Waarschuwing", bron, tekst); }

        public static void Fout(string bron, Exception fout) { Schrijf("Fout", bron, fout.ToString()); }

        private static void Schrijf(string soort, string bron, string tekst)
        {
            // The line is built outside the lock. Fout writes the whole exception text, stack
            // trace included, so one entry can span several lines.
            string regel = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + soort + " " + bron + ": " + tekst + Environment.NewLine;
            lock (slot)
            {
                try
                {
                    // The Logs folder is recreated on every write, so a deleted folder comes back
                    // with the next message.
                    Directory.CreateDirectory(Mappen.Logs);
                    File.AppendAllText(Bestand, regel, Encoding.UTF8);
                }
                catch (Exception) { } // zonder logboek werkt het programma gewoon door
            }
        }
    }
}

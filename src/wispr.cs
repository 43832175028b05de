using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SpraakNaarTekst
{
    // Het persoonlijke woordenboek van Wispr Flow: de woorden die hij kent en de spel-correcties die hij toepast.
    // Wispr Flow heeft geen koppeling met andere programma's, dus dit programma leest dat bestand rechtstreeks.
    // Het bestand is een SQLite-database; winsqlite3.dll zit op elke Windows-pc.
    internal static class WisprFlow
    {
        // Reserve voor een nieuwe app-versie: namen en locaties kunnen bij een volgende versie veranderen.
        public static string Zoek()
        {
            // Known folder names are tried first. After that, any folder with "wispr" in its name
            // is searched recursively, and the first flow.sqlite found wins. Returns null if none
            // is found.
            string[] mappen = { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
            foreach (string map in mappen)
            {
                if (string.IsNullOrEmpty(map)) continue;
                foreach (string submap in new[] { "Wispr Flow", "WisprFlow", "wispr-flow", "Wispr" })
                {
                    string kandidaat = Path.Combine(map, submap, "flow.sqlite");
                    if (File.Exists(kandidaat)) return kandidaat;
                }
            }
            // onbekende submap onder een bekende app-map
            foreach (string map in mappen)
            {
                if (string.IsNullOrEmpty(map) || !Directory.Exists(map)) continue;
                try
                {
                    foreach (string submap in Directory.GetDirectories(map))
                    {
                        if (Path.GetFileName(submap).IndexOf("wispr", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // An unreadable folder is skipped silently and the search goes on.
                        try
                        {
                            string[] treffers = Directory.GetFiles(submap, "flow.sqlite", SearchOption.AllDirectories);
                            if (treffers.Length > 0) return treffers[0];
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
            }
            return null;
        }

        // Onafhankelijk van het bestand: is er ergens een map of snelkoppeling met "wispr" in de naam.
        public static bool Geinstalleerd()
        {
            // Matches any file, folder or shortcut name containing "wispr", so it can be true when
            // no database is found.
            string[] mappen = { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
                                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) };
            foreach (string map in mappen)
            {
                if (string.IsNullOrEmpty(map) || !Directory.Exists(map)) continue;
                try
                {
                    foreach (string submap in Directory.GetFileSystemEntries(map))
                        if (Path.GetFileName(submap).IndexOf("wispr", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
                catch (Exception) { }
            }
            return false;
        }

        public class Regel
        {
            public string Zin = "";       // de term die hij herkent
            public string Vervanging = ""; // wat daar dan van gemaakt moet worden (leeg bij een gewone woord-correctie)
            public bool Snippet;          // zo'n lange term waar hij meer van maakt dan een vervanging
        }

        // Het bestand ontgrendelen. Wispr Flow houdt het open, met een WAL-logboek ernaast: wie een precieze kopie
        // neemt (bestand + WAL + SHM), kan lezen terwijl de app het gebruikt, en ziet óók recent ingevoerde woorden
        // die nog niet uit het logboek zijn gedraaid.
        public static List<Regel> Lees(string bestand)
        {
            // Checked up front so a missing DLL gives a short message instead of failing on the
            // first native call.
            if (!File.Exists(Path.Combine(Environment.SystemDirectory, "winsqlite3.dll")))
                throw new Exception("winsqlite3.dll");
            Directory.CreateDirectory(Mappen.Tijdelijk);
            string kopie = Path.Combine(Mappen.Tijdelijk, "flow-kopie.sqlite");
            try
            {
                // Old copies are deleted first. Otherwise a stale -wal or -shm from an earlier run
                // could sit next to a new copy when the source has none.
                foreach (string uitbreiding in new[] { "", "-wal", "-shm" })
                {
                    if (File.Exists(kopie + uitbreiding)) File.Delete(kopie + uitbreiding);
                    if (File.Exists(bestand + uitbreiding)) KopieerGedeeld(bestand + uitbreiding, kopie + uitbreiding);
                }
                List<string[]> rijen = Sqlite.Vraag(kopie, "SELECT * FROM Dictionary");
                // Vraag always puts the header in row 0, so this index exists even when the table
                // has no rows.
                string[] kop = rijen[0];
                // Columns are looked up by name, ignoring case. Missing optional columns give -1
                // and fall back to defaults.
                int zin = Kolom(kop, "phrase"), vervanging = Kolom(kop, "replacement"), snippet = Kolom(kop, "isSnippet"), weg = Kolom(kop, "isDeleted");
                if (zin < 0) throw new Exception("Dictionary: phrase?");
                List<Regel> regels = new List<Regel>();
                for (int i = 1; i < rijen.Count; i++)
                {
                    string[] r = rijen[i];
                    // Values arrive as text, so flags are compared with "1".
                    if (weg >= 0 && r[weg] == "1") continue; // door de gebruiker verwijderd
                    Regel regel = new Regel
                    {
                        Zin = r[zin].Trim(),
                        Vervanging = vervanging >= 0 ? r[vervanging].Trim() : "",
                        Snippet = snippet >= 0 && r[snippet] == "1"
                    };
                    if (regel.Zin.Length > 0) regels.Add(regel);
                }
                return regels;
            }
            finally
            {
                // The copies are deleted even when reading failed. Delete errors are ignored.
                foreach (string uitbreiding in new[] { "", "-wal", "-shm" })
                    try { File.Delete(kopie + uitbreiding); } catch (Exception) { }
            }
        }

        private static int Kolom(string[] kop, string naam)
        {
            for (int i = 0; i < kop.Length; i++)
                if (string.Equals(kop[i], naam, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        // Wispr Flow houdt het bestand kort open en schrijft eraan: een gewone lees-poging wordt dan geweigerd.
        // FileShare.ReadWrite laat het gelijktijdige lezen toe; het logboek ernaast telt óók mee (zie Lees).
        private static void KopieerGedeeld(string van, string naar)
        {
            // Sharing ReadWrite and Delete lets the copy open a file the app still holds open.
            using (FileStream invoer = new FileStream(van, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (FileStream uitvoer = new FileStream(naar, FileMode.Create, FileAccess.Write))
                invoer.CopyTo(uitvoer);
        }

        // Overnemen in het woordenboek. De snippets vallen af: dat zijn lange teksten (een e-mailhandtekening)
        // waar Wispr Flow meer van maakt dan een spel-correctie.
        public static int NaarWoordenboek(List<Regel> regels, out int snippets)
        {
            // Each snippet is counted and left out.
            snippets = 0;
            StringBuilder tekst = new StringBuilder();
            foreach (Regel regel in regels)
            {
                if (regel.Snippet) { snippets++; continue; }
                // Without a replacement, the phrase itself becomes the dictionary word.
                string doel = regel.Vervanging.Length > 0 ? regel.Vervanging : regel.Zin;
                // VanTekst reads one line per word with "=" as separator, so such targets would
                // break the line.
                if (doel.Contains("\n") || doel.Contains("=")) continue; // geen bruikbare losse term
                tekst.Append(doel);
                // The phrase is only added as a misspelling if it differs and has no ',', ';' or
                // '='. "wisper flow" with replacement "Wispr Flow" gives "Wispr Flow = wisper
                // flow".
                if (regel.Vervanging.Length > 0 && !string.Equals(regel.Zin, regel.Vervanging, StringComparison.CurrentCultureIgnoreCase)
                    && regel.Zin.IndexOfAny(new[] { ',', ';', '=' }) < 0)
                    tekst.Append(" = ").Append(regel.Zin); // de herkende term wordt een verhaspeling van de vervanging
                tekst.Append('\n');
            }
            return Woordenboek.VanTekst(tekst.ToString());
        }

        // Het minimum dat hier nodig is, niet een algemene database-toegang: de bestanden zijn klein en kunnen ondertussen
        // open zijn bij Wispr Flow zelf, dus alles wordt eerst als kopie ontgrendeld en daarna alleen gelezen.
        private static class Sqlite
        {
            private const string Dll = "winsqlite3.dll";
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_open_v2(byte[] bestand, out IntPtr db, int vlaggen, IntPtr vfs);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_close(IntPtr db);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int n, out IntPtr stmt, IntPtr rest);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_step(IntPtr stmt);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_finalize(IntPtr stmt);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_column_count(IntPtr stmt);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sqlite3_column_name(IntPtr stmt, int i);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sqlite3_column_text(IntPtr stmt, int i);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_column_bytes(IntPtr stmt, int i);
            [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sqlite3_errmsg(IntPtr db);

            /// <summary>
            /// A zero byte is appended because the C API reads these as NUL-terminated strings.
            /// </summary>
            private static byte[] Utf8(string s) { byte[] b = Encoding.UTF8.GetBytes(s); Array.Resize(ref b, b.Length + 1); return b; }
            private static string Lees(IntPtr p, int n)
            {
                if (p == IntPtr.Zero) return "";
                // A negative n means the length is unknown, so bytes are counted up to the
                // terminating zero.
                if (n < 0) { n = 0; while (Marshal.ReadByte(p, n) != 0) n++; }
                if (n == 0) return "";
                byte[] b = new byte[n];
                Marshal.Copy(p, b, 0, n);
                return Encoding.UTF8.GetString(b);
            }

            // De kolomnamen zitten in rij 0, zoals sqlite3_column_name ze teruggeeft.
            public static List<string[]> Vraag(string bestand, string sql)
            {
                // Column names come back as row 0, then one string array per result row.
                IntPtr db;
                // 0x2 is read-write without the create flag, so a missing file fails here instead
                // of being created. The handle is closed even on failure.
                if (sqlite3_open_v2(Utf8(bestand), out db, 0x00000002 /*readwrite*/, IntPtr.Zero) != 0)
                {
                    string melding = Lees(sqlite3_errmsg(db), -1);
                    sqlite3_close(db);
                    throw new Exception(melding);
                }
                try
                {
                    IntPtr stmt;
                    if (sqlite3_prepare_v2(db, Utf8(sql), -1, out stmt, IntPtr.Zero) != 0)
                        throw new Exception(Lees(sqlite3_errmsg(db), -1));
                    try
                    {
                        int kolommen = sqlite3_column_count(stmt);
                        List<string[]> rijen = new List<string[]>();
                        string[] kop = new string[kolommen];
                        // Column names are available after prepare, before the first step.
                        for (int i = 0; i < kolommen; i++) kop[i] = Lees(sqlite3_column_name(stmt, i), -1);
                        rijen.Add(kop);
                        while (true)
                        {
                            int v = sqlite3_step(stmt);
                            // 101 means no more rows and 100 means a row is ready. Anything else
                            // is an error.
                            if (v == 101) break; // klaar
                            if (v != 100) throw new Exception(Lees(sqlite3_errmsg(db), -1));
                            string[] waarden = new string[kolommen];
                            // The text is fetched before its byte count so the count refers to the
                            // UTF-8 text. A NULL value gives a null pointer and becomes "".
                            for (int i = 0; i < kolommen; i++)
                            {
                                // eerst de tekst, daarna de lengte (sqlite-regel)
                                waarden[i] = Lees(sqlite3_column_text(stmt, i), sqlite3_column_bytes(stmt, i));
                            }
                            rijen.Add(waarden);
                        }
                        return rijen;
                    }
                    finally { sqlite3_finalize(stmt); }
                }
                finally { sqlite3_close(db); }
            }
        }
    }
}

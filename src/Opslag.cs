/*
 * Keeps the local data folder in step with one outside place: a drive, recognised by its volume
 * serial number, or a cloud folder. The places and the excluded drive serials live in static
 * collections that Laden fills from opslag.json and Bewaar writes back. Bewaar writes whatever the
 * collections hold, so calling it before Laden would replace the file with empty lists. MaakGelijk
 * compares the newest write times on both sides, mirrors the newer side over the older one with
 * backups, then records LaatsteSync and saves. KopieerProgrammaLater copies the program and the
 * chosen speech model onto a drive on a background thread, guarded by a volatile flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace SpraakNaarTekst
{
    // De gegevens gelijk houden met een plek buiten deze computer: een
    // usb-stick of andere schijf, of een cloudmap (OneDrive, Dropbox, pCloud).
    // Op een schijf kan ook het programma met het spraakmodel worden gezet.

    static class Opslag
    {
        /// <summary>
        /// Result of MaakGelijk: Gelijk means nothing was copied, NaarPlek means the local data
        /// went to the place, and VanPlek means the place's data came back to this computer.
        /// </summary>
        public enum Uitkomst
        {
            Gelijk,
            NaarPlek,
            VanPlek
        }

        /// <summary>
        /// Folder created at the root of a drive or inside a cloud folder. It holds Gegevens and
        /// Reservekopieen, and on a drive also the program files and Modellen.
        /// </summary>
        public const string MapNaam = "Spraak naar tekst";

        /// <summary>
        /// Plek objects are changed in place, for example LaatsteSync in MaakGelijk, and then the
        /// whole list is written again by Bewaar.
        /// </summary>
        public static readonly List<Plek> Plekken = new List<Plek>();

        // Serienummers van schijven die niet gebruikt moeten worden.
        public static readonly HashSet<uint> NietGebruiken = new HashSet<uint>();

        /// <summary>
        /// Computed on every use from Mappen.Lokaal.
        /// </summary>
        static string Bestand
        {
            get { return Path.Combine(Mappen.Lokaal, "opslag.json"); }
        }

        // ---- lezen en bewaren ----

        public static void Laden()
        {
            // Both collections are cleared first, so a second Laden replaces the entries instead
            // of adding to them. A missing or unreadable file leaves them empty.
            Plekken.Clear();
            NietGebruiken.Clear();

            // Any JSON that is not an object at the top level gives null here and loads nothing.
            var opgeslagen = VeiligBestand.LeesJson(Bestand) as Dictionary<string, object>;
            if (opgeslagen == null) return;

            object lijst;
            if (opgeslagen.TryGetValue("Plekken", out lijst) && lijst is object[])
            {
                foreach (object o in (object[])lijst)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    // Missing keys fall back to Soort "schijf", empty strings and 0 for the
                    // numbers, so an entry always loads even when it is incomplete.
                    var p = new Plek
                    {
                        Soort    = Tekst(d, "Soort", "schijf"),
                        Naam     = Tekst(d, "Naam", ""),
                        Map      = Tekst(d, "Map", ""),
                        Serie    = (uint)Getal(d, "Serie"),
                        LaatsteSync = Getal(d, "LaatsteSync"),
                    };
                    Plekken.Add(p);
                }
            }
            if (opgeslagen.TryGetValue("NietGebruiken", out lijst) && lijst is object[])
            {
                foreach (object o in (object[])lijst)
                {
                    // Each value is converted on its own. One that cannot become a uint, such as a
                    // negative number or text, is skipped without dropping the others.
                    try { NietGebruiken.Add(Convert.ToUInt32(o)); }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Returns the fallback s when the key is missing or its value is not a string.
        /// </summary>
        static string Tekst(Dictionary<string, object> d, string k, string s)
        {
            object v;
            return d.TryGetValue(k, out v) && v is string ? (string)v : s;
        }

        /// <summary>
        /// A missing, null or unconvertible value gives 0. A number stored as text, such as "12",
        /// still converts through Convert.ToInt64.
        /// </summary>
        static long Getal(Dictionary<string, object> d, string k)
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return 0;
            try { return Convert.ToInt64(v); }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Mirror image of Laden, using the same keys. Serie is widened to long so that it is
        /// written as a plain number. Write errors are logged and not thrown, so the caller carries
        /// on with the settings it holds in memory.
        /// </summary>
        public static void Bewaar()
        {
            var d = new Dictionary<string, object>
            {
                { "Plekken", Plekken.Select(delegate (Plek p)
                    {
                        return (object)new Dictionary<string, object>
                        {
                            { "Soort", p.Soort },
                            { "Naam", p.Naam },
                            { "Map", p.Map },
                            { "Serie", (long)p.Serie },
                            { "LaatsteSync", p.LaatsteSync },
                        };
                    }).ToArray() },
                { "NietGebruiken", NietGebruiken.Select(delegate (uint x) { return (long)x; }).ToArray() },
            };
            try { VeiligBestand.SchrijfJson(Bestand, d); }
            catch (Exception e) { Logboek.Fout("Opslag bewaren", e); }
        }

        /// <summary>
        /// Returns the first drive place with this serial, or null when there is none.
        /// </summary>
        public static Plek ZoekSchijf(uint serie)
        {
            return Plekken.FirstOrDefault(delegate (Plek p)
            {
                return p.Soort == "schijf" && p.Serie == serie;
            });
        }

        /// <summary>
        /// The paths are compared as whole strings, ignoring case only. "D:\Map" and "D:\Map\"
        /// therefore count as different places.
        /// </summary>
        public static Plek ZoekMap(string map)
        {
            return Plekken.FirstOrDefault(delegate (Plek p)
            {
                return p.Soort == "map" && string.Equals(p.Map, map, StringComparison.OrdinalIgnoreCase);
            });
        }

        public static bool SchijvenInGebruik
        {
            get { return Plekken.Any(delegate (Plek p) { return p.Soort == "schijf"; }); }
        }

        // ---- schijven ----

        // Het serienummer van het volume blijft hetzelfde als de stick een
        // andere letter krijgt of een andere naam.
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetVolumeInformation(string root, StringBuilder naam, int naamLengte,
            out uint serie, out uint maxLengte, out uint vlaggen, StringBuilder systeem, int systeemLengte);

        /// <summary>
        /// Returns 0 when the Windows call fails, for example on a drive that is not readable.
        /// </summary>
        public static uint Serienummer(DriveInfo d)
        {
            uint serie, maxLengte, vlaggen;
            if (!GetVolumeInformation(d.RootDirectory.FullName, new StringBuilder(261), 261,
                out serie, out maxLengte, out vlaggen, new StringBuilder(261), 261))
                return 0;
            return serie;
        }

        /// <summary>
        /// Example: a removable drive labelled DATA at E:\ gives the stick text, then " DATA (E:)".
        /// When the label cannot be read it stays empty and the Trim removes the extra space.
        /// </summary>
        public static string SchijfNaam(DriveInfo d)
        {
            string naam = "";
            try { naam = d.VolumeLabel; } catch (Exception) { }
            string soort = d.DriveType == DriveType.Removable ? Teksten.T("DriveStick")
                         : d.DriveType == DriveType.Network   ? Teksten.T("DriveNetwork")
                         : d.DriveType == DriveType.CDRom     ? Teksten.T("DriveCd")
                         :                                      Teksten.T("DriveDisk");
            string letter = d.Name.TrimEnd('\\');
            return (soort + " " + naam).Trim() + " (" + letter + ")";
        }

        // pCloud verschijnt als een schijf met pCloud in de naam.
        static bool IsPCloud(DriveInfo d)
        {
            // Reading the label can throw on a drive that is not ready. Such a drive counts as not
            // pCloud.
            try { return d.VolumeLabel.IndexOf("pCloud", StringComparison.OrdinalIgnoreCase) >= 0; }
            catch (Exception) { return false; }
        }

        // Verwisselbare en vaste schijven, behalve de systeemschijf en pCloud.
        public static List<DriveInfo> Schijven()
        {
            // The system drive root comes from the Windows folder. C:\ is used when that folder
            // path is empty.
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string systeem = windows.Length > 0 ? Path.GetPathRoot(windows) : "C:\\";
            var uit = new List<DriveInfo>();
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                // The try is per drive, so one drive that throws only drops itself from the list.
                try
                {
                    if (!d.IsReady) continue;
                    if (d.DriveType != DriveType.Removable && d.DriveType != DriveType.Fixed) continue;
                    if (string.Equals(d.RootDirectory.FullName, systeem, StringComparison.OrdinalIgnoreCase)) continue;
                    if (IsPCloud(d)) continue; // staat apart in Cloudmappen
                    uit.Add(d);
                }
                catch (Exception) { }
            }
            return uit;
        }

        /// <summary>
        /// Reads the serial of every listed drive on each call. Returns null for a cloud place or
        /// for a drive that is not attached.
        /// </summary>
        public static DriveInfo SchijfVan(Plek p)
        {
            if (p.Soort != "schijf") return null;
            foreach (DriveInfo d in Schijven())
            {
                if (Serienummer(d) == p.Serie) return d;
            }
            return null;
        }

        // ---- cloud ----

        public static List<KeyValuePair<string, string>> CloudMappen()
        {
            // Pairs of display name and path, in the order they are found below.
            var uit = new List<KeyValuePair<string, string>>();

            // Adds only folders that exist. It skips a path already in the list, ignoring case and
            // a trailing backslash, so OneDriveConsumer and OneDrive pointing at the same folder
            // give one entry.
            Action<string, string> doe = delegate (string naam, string pad)
            {
                try
                {
                    if (string.IsNullOrEmpty(pad) || !Directory.Exists(pad)) return;
                    if (uit.Any(delegate (KeyValuePair<string, string> x)
                    { return string.Equals(x.Value.TrimEnd('\\'), pad.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); })) return;
                    uit.Add(new KeyValuePair<string, string>(naam, pad));
                }
                catch (Exception) { }
            };

            // OneDrive zet zijn mappen in omgevingsvariabelen.
            doe("OneDrive", Environment.GetEnvironmentVariable("OneDriveConsumer"));
            // Same display name as above. The duplicate check keeps only the first entry for the
            // same path.
            doe("OneDrive", Environment.GetEnvironmentVariable("OneDrive"));
            doe("OneDrive (werk of school)", Environment.GetEnvironmentVariable("OneDriveCommercial"));

            // Dropbox schrijft zijn mappen in info.json.
            foreach (Environment.SpecialFolder sf in new Environment.SpecialFolder[]
                { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            {
                try
                {
                    // Dropbox's info.json is looked for under both the roaming and the local
                    // application data folder. A broken file is logged as a warning and the next
                    // one is tried.
                    string info = Path.Combine(Path.Combine(Environment.GetFolderPath(sf), "Dropbox"), "info.json");
                    if (!File.Exists(info)) continue;
                    var d = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(info)) as Dictionary<string, object>;
                    if (d == null) continue;
                    foreach (string soort in new string[] { "personal", "business" })
                    {
                        object o;
                        if (d.TryGetValue(soort, out o) && o is Dictionary<string, object>)
                        {
                            object pad;
                            if (((Dictionary<string, object>)o).TryGetValue("path", out pad) && pad is string)
                                doe(soort == "personal" ? "Dropbox" : "Dropbox (zakelijk)", (string)pad);
                        }
                    }
                }
                catch (Exception e) { Logboek.Waarschuwing("Dropbox zoeken", e.Message); }
            }
            // Fallback to the usual Dropbox folder in the user profile. It is ignored when the
            // same path was already found through info.json.
            doe("Dropbox", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Dropbox"));

            // pCloud als schijf, en anders de gewone map.
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    // Each pCloud drive is listed under its letter, for example "pCloud (P:)".
                    if (d.IsReady && IsPCloud(d))
                        doe("pCloud (" + d.Name.TrimEnd('\\') + ")", d.RootDirectory.FullName);
                }
                catch (Exception) { }
            }
            doe("pCloud", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "pCloud Drive"));

            return uit;
        }

        // ---- sync ----

        // De map op een schijf of in een cloudmap(Dropbox, pCloud, OneDrive).
        public static string WortelVan(Plek p)
        {
            // A drive place gives MapNaam at the root of the attached drive. A cloud place gives
            // MapNaam inside p.Map. The result is null when the drive is absent or the folder no
            // longer exists.
            if (p.Soort == "schijf")
            {
                DriveInfo d = SchijfVan(p);
                if (d == null) return null;
                return Path.Combine(d.RootDirectory.FullName, MapNaam);
            }
            if (!Directory.Exists(p.Map)) return null;
            return Path.Combine(p.Map, MapNaam);
        }

        /// <summary>
        /// Lists all files recursively, except names ending in ".nieuw" in any case. Those files
        /// take part in neither the time comparison nor the mirroring. A missing folder gives no
        /// files.
        /// </summary>
        static IEnumerable<FileInfo> Bestanden(string map)
        {
            if (!Directory.Exists(map)) return new FileInfo[0];
            return new DirectoryInfo(map).GetFiles("*", SearchOption.AllDirectories)
                .Where(delegate (FileInfo f) { return !f.Name.EndsWith(".nieuw", StringComparison.OrdinalIgnoreCase); });
        }

        /// <summary>
        /// Returns DateTime.MinValue when the folder is empty or absent. MaakGelijk reads that
        /// value as "nothing there".
        /// </summary>
        public static DateTime NieuwsteTijd(string map)
        {
            DateTime uit = DateTime.MinValue;
            foreach (FileInfo f in Bestanden(map))
            {
                if (f.LastWriteTimeUtc > uit) uit = f.LastWriteTimeUtc;
            }
            return uit;
        }

        public static Uitkomst MaakGelijk(Plek p, bool terugZetten)
        {
            // An unreachable place is reported by throwing an IOException with a translated
            // message that names the place.
            string wortel = WortelVan(p);
            if (wortel == null) throw new IOException(string.Format(Teksten.T("ErrPlaceMissing"), p.Naam));
            string plek = Path.Combine(wortel, "Gegevens");
            // Created up front so that a first sync from the place has a local folder to compare
            // against and copy into.
            Directory.CreateDirectory(Mappen.Gegevens);

            DateTime lokaal = NieuwsteTijd(Mappen.Gegevens);
            DateTime op = NieuwsteTijd(plek);
            // Differences within two seconds either way count as equal. Example: local newest at
            // 10:00:05 and place at 10:00:02 gives 3, so NaarPlek; with the place at 10:00:03 the
            // result is 2, so Gelijk.
            double verschil = (lokaal - op).TotalSeconds;
            // Forces the VanPlek branch. When the place holds nothing, the MinValue check below
            // still wins and the local data is sent to the place instead.
            if (terugZetten) verschil = -999;

            Uitkomst uit;
            if (op == DateTime.MinValue || verschil > 2)
            {
                // Op de plek is niets, of het is achter. Dan gaat het naar de plek...
                string reservekopieen = Path.Combine(wortel, "Reservekopieen");
                // Timestamped with local time in a format whose names sort chronologically, which
                // RuimOp depends on. It is empty when the place was empty, so Spiegel makes no
                // backup then.
                string vorige = op == DateTime.MinValue ? "" : Path.Combine(reservekopieen, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
                Spiegel(Mappen.Gegevens, plek, vorige);
                RuimOp(reservekopieen);
                uit = Uitkomst.NaarPlek;
            }
            else if (verschil < -2)
            {
                // ...is de plek nieuwer, dan eerst een reservekopie en dan
                // terug naar deze computer.
                MaakReservekopie();
                // No backup folder is passed here, because MaakReservekopie has just saved the
                // whole local set.
                Spiegel(plek, Mappen.Gegevens, "");
                uit = Uitkomst.VanPlek;
            }
            else
            {
                uit = Uitkomst.Gelijk;
            }

            // Onthouden tot wanneer de gegevens gelijk zijn.
            p.LaatsteSync = NieuwsteTijd(Mappen.Gegevens).Ticks;
            // Persists the new LaatsteSync right away, so HeeftWijzigingen works after a restart.
            Bewaar();
            Logboek.Info("Opslag", p.Naam + ": " + uit);
            return uit;
        }

        public static bool HeeftWijzigingen(Plek p)
        {
            // Math.Max keeps a negative stored value out of the DateTime constructor. With no
            // local files the result is MinValue minus tick 0, which is 0, so the method returns
            // false.
            return (NieuwsteTijd(Mappen.Gegevens) - new DateTime(Math.Max(0L, p.LaatsteSync), DateTimeKind.Utc)).TotalSeconds > 2;
        }

        // Het doel wordt gelijkgetrokken aan de bron.
        // Wat in het doel wordt overschreven of weggehaald, gaat eerst naar de
        // reserve. Een bestand waarvan grootte en datum overeenkomen, wordt
        // overgeslagen.
        static void Spiegel(string bron, string doel, string reserve)
        {
            Directory.CreateDirectory(doel);
            // Length of the source root plus one separator, used to cut relative paths. Example:
            // "D:\Data\" trims to "D:\Data" (7 characters), giving 8, so "D:\Data\a\b.txt" becomes
            // "a\b.txt".
            int n = bron.TrimEnd('\\').Length + 1;
            int m = doel.TrimEnd('\\').Length + 1;
            // Relative paths found in the source, compared without case. The second loop deletes
            // every target file not in this set.
            var aanwezig = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (FileInfo f in Bestanden(bron))
            {
                string rel = f.FullName.Substring(n);
                aanwezig.Add(rel);
                string nieuw = Path.Combine(doel, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(nieuw));

                if (File.Exists(nieuw))
                {
                    FileInfo oud = new FileInfo(nieuw);
                    // A file with the same size and a write time within two seconds is treated as
                    // unchanged and is not copied.
                    if (oud.Length == f.Length && Math.Abs((oud.LastWriteTimeUtc - f.LastWriteTimeUtc).TotalSeconds) <= 2)
                        continue;
                    // The old version is saved under the same relative path in the backup before
                    // it is overwritten.
                    if (reserve.Length > 0) InReserve(nieuw, rel, reserve);
                }
                f.CopyTo(nieuw, true);
            }

            // The list is taken in full before any deletion starts. Only files are removed, so
            // empty subfolders stay in the target.
            foreach (FileInfo f in Bestanden(doel).ToList())
            {
                string rel = f.FullName.Substring(m);
                if (aanwezig.Contains(rel)) continue;
                if (reserve.Length > 0) InReserve(f.FullName, rel, reserve);
                f.Delete();
            }
        }

        static void InReserve(string pad, string rel, string reserve)
        {
            // Keeps the file's relative path inside the backup folder and overwrites an earlier
            // copy with the same path.
            string doel = Path.Combine(reserve, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(doel));
            File.Copy(pad, doel, true);
        }

        // ---- reservekopieen ----

        // Een kopie van de lokale gegevens in de reservemap, voordat ze worden
        // overschreven.
        public static void MaakReservekopie()
        {
            // Does nothing when there is no local data yet.
            if (!Directory.Exists(Mappen.Gegevens)) return;
            // Two backups within the same second share this folder name, so the second one mirrors
            // into the first.
            string doel = Path.Combine(Mappen.Reserve, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
            Spiegel(Mappen.Gegevens, doel, "");
            RuimOp(Mappen.Reserve);
        }

        /// <summary>
        /// Keeps the ten newest subfolders whose names start with a digit. Sorting the names in
        /// reverse works because the timestamp format sorts by time. Other folders are left alone,
        /// and a failed delete is ignored.
        /// </summary>
        static void RuimOp(string map)
        {
            if (!Directory.Exists(map)) return;
            foreach (DirectoryInfo oud in new DirectoryInfo(map).GetDirectories()
                .Where(delegate (DirectoryInfo d) { return d.Name.Length > 0 && char.IsDigit(d.Name[0]); })
                .OrderByDescending(delegate (DirectoryInfo d) { return d.Name; })
                .Skip(10))
            {
                try { oud.Delete(true); }
                catch (Exception) { }
            }
        }

        // ---- Programma op de stick ----

        static volatile bool programmaBezig;
        public static bool ProgrammaBezig { get { return programmaBezig; } }

        public static void KopieerProgrammaLater(Plek p, Action<string> klaar)
        {
            // Returns without ever calling klaar when the place is not a drive, a copy is already
            // running, or the drive is not attached.
            if (p.Soort != "schijf" || programmaBezig) return;
            string wortel = WortelVan(p);
            if (wortel == null) return;
            // The model path is resolved on the calling thread, before the copy thread starts.
            string model = Modellen.Pad(Modellen.Gekozen);
            programmaBezig = true;

            // klaar runs on this background thread after the flag is cleared. It receives null on
            // success or the error message on failure.
            var draad = new System.Threading.Thread(delegate ()
            {
                string fout = null;
                try { KopieerProgramma(wortel, model); }
                catch (Exception e) { fout = e.Message; Logboek.Waarschuwing("Programma kopiëren", e.Message); }
                finally { programmaBezig = false; }
                klaar(fout);
            });
            draad.IsBackground = true;
            draad.Priority = System.Threading.ThreadPriority.BelowNormal;
            draad.Start();
        }

        static void KopieerProgramma(string wortel, string model)
        {
            // Alleen kopieren als het programma niet al uit die map loopt.
            string bron = Mappen.Programma.TrimEnd('\\');
            // The program files are copied only when the program is not already running from that
            // folder. Both paths are made absolute before comparing.
            if (!string.Equals(Path.GetFullPath(bron), Path.GetFullPath(wortel).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                foreach (FileInfo f in new DirectoryInfo(bron).GetFiles("*", SearchOption.AllDirectories))
                {
                    string rel = f.FullName.Substring(bron.Length + 1);
                    // The Modellen folder is skipped here. Only the chosen model is copied,
                    // further down.
                    if (rel.StartsWith("Modellen" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        continue;
                    string doel = Path.Combine(wortel, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(doel));
                    if (File.Exists(doel))
                    {
                        FileInfo oud = new FileInfo(doel);
                        if (oud.Length == f.Length && Math.Abs((oud.LastWriteTimeUtc - f.LastWriteTimeUtc).TotalSeconds) <= 2)
                            continue;
                    }
                    f.CopyTo(doel, true);
                }
            }

            // Without a chosen model, only the program files are copied.
            if (model == null) return;
            string mapDoel = Path.Combine(Path.Combine(wortel, "Modellen"), Path.GetFileName(model));
            // Staat het model al op die plek, dan is er niets te kopiëren.
            if (string.Equals(Path.GetFullPath(model), Path.GetFullPath(mapDoel), StringComparison.OrdinalIgnoreCase))
                return;
            // A model file of the same size already at the target counts as present and is not
            // copied again.
            if (File.Exists(mapDoel) && new FileInfo(mapDoel).Length == new FileInfo(model).Length)
                return;

            var stick = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(wortel)));
            // Requires the model size plus 50,000,000 bytes of free space. Example: a
            // 1,500,000,000-byte model needs 1,550,000,000 bytes free.
            if (stick.AvailableFreeSpace < new FileInfo(model).Length + 50L * 1000 * 1000)
                throw new IOException(Teksten.T("ErrNoRoomForModel"));

            Directory.CreateDirectory(Path.GetDirectoryName(mapDoel));
            // The model is copied under a ".part" name and only then moved into place. An
            // interrupted copy leaves the ".part" file, not a cut-off model under the final name.
            string tijdelijk = mapDoel + ".part";
            File.Copy(model, tijdelijk, true);
            if (File.Exists(mapDoel)) File.Delete(mapDoel);
            File.Move(tijdelijk, mapDoel);
            Logboek.Info("Opslag", "Spraakmodel op de stick gezet: " + mapDoel);
        }
    }
}

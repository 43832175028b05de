/*
 * Checks for, downloads and stages program updates from a zip at a configured or built-in address.
 * The constructor records which files in the program folder belong to the program.
 * StartUpdateControle downloads in the background into a fresh temp folder, and
 * WerkUpdateControleBij picks up the finished task, unpacks it, compares the packaged exe's
 * version with the running assembly and asks the user. ControleerOpUpdates does the same on demand
 * and reports every outcome. Installeer writes a batch file that waits for this process to end,
 * deletes old program files, copies the new ones and restarts the program, then closes the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using static SpraakNaarTekst.Teksten;

namespace SpraakNaarTekst
{
    // --- ingebouwde updates, elke dag ---
    internal sealed class Bijwerken
    {
        /// <summary>
        /// Used only when the UpdateUrl setting is empty or whitespace; DirecteLink rewrites it
        /// before each download.
        /// </summary>
        const string IngebouwdUpdateAdres = "https://www.dropbox.com/scl/fo/PLACEHOLDER_FOLDER_ID/PLACEHOLDER_FILE_ID?rlkey=PLACEHOLDER_RLKEY&dl=0";
        /// <summary>
        /// Interval after which WerkUpdateControleBij starts a new background check while the
        /// program stays open.
        /// </summary>
        static readonly TimeSpan ElkeDag = TimeSpan.FromHours(24);

        /// <summary>
        /// Owner of every dialog here, the form that must be active before the background prompt
        /// appears, and the form closed once an install is staged.
        /// </summary>
        readonly Form venster;
        readonly Func<bool> bezigElders;
        /// <summary>
        /// Result of the background download: the zip path, or null when the download failed.
        /// Together with updateWerk it marks a pending background check, and both are cleared when
        /// it is picked up.
        /// </summary>
        Task<string> updateTaak;
        string updateWerk;
        /// <summary>
        /// True only while a manual check downloads and unpacks, so a second manual check and the
        /// background prompt are held back.
        /// </summary>
        bool bezig;
        /// <summary>
        /// MinValue makes a check due as soon as WerkUpdateControleBij runs without any earlier
        /// check.
        /// </summary>
        DateTime laatsteControle = DateTime.MinValue;

        public Bijwerken(Form venster, Func<bool> bezigElders)
        {
            this.venster = venster;
            this.bezigElders = bezigElders;
            // Writes the file list only when it does not exist yet.
            BewaarHuidigeLijst();
        }

        // de bestanden die bij het programma horen: bij het bijwerken blijft alles staan wat niet op de lijst staat
        static void BewaarHuidigeLijst()
        {
            try
            {
                // An existing list is kept; Installeer replaces it with the new version's files,
                // so it always describes the last installed version.
                if (File.Exists(ProgrammaLijst)) { return; }
                List<string> gevonden = new List<string>();
                foreach (string bestand in RelatieveBestanden(Mappen.Programma))
                {
                    string naam = Path.GetFileName(bestand).ToLowerInvariant();
                    string extensie = Path.GetExtension(bestand).ToLowerInvariant();
                    // de runtimes-map, dll's naast het programma en enkele vaste bestanden horen bij het programma
                    bool programma = bestand.StartsWith("runtimes" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        || (extensie == ".dll" && !bestand.Contains(Path.DirectorySeparatorChar.ToString()))
                        || naam == "spraak naar tekst.exe.config" || naam == "handleiding.txt" || naam == "wijzigingen.txt" || naam == "ffmpeg downloaden.bat";
                    // Examples with relative paths: "runtimes\win-x64\a.dll" matches by prefix,
                    // "Foo.dll" in the root matches as a dll, "sub\Foo.dll" does not because it
                    // contains a separator.
                    if (programma) { gevonden.Add(bestand); }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ProgrammaLijst));
                // One relative path per line, UTF-8 with BOM; OudeProgrammaBestanden reads it
                // back.
                File.WriteAllLines(ProgrammaLijst, gevonden, new UTF8Encoding(true));
            }
            catch (Exception ex) { Logboek.Waarschuwing("Updates", "Lijst met programmabestanden kon niet worden gemaakt: " + ex.Message); }
        }

        static string UpdateAdres()
        {
            string adres = Instellingen.Tekst("UpdateUrl", "").Trim();
            // The setting wins over the built-in address.
            return adres.Length > 0 ? adres : IngebouwdUpdateAdres;
        }

        /// <summary>
        /// Addresses whose host text lacks dropbox.com come back only trimmed. Otherwise a query
        /// ending "&amp;dl=0" becomes "&amp;dl=1", "dl=1" is left alone, "?rlkey=x" gains
        /// "&amp;dl=1", and an address without a query gains "?dl=1".
        /// </summary>
        static string DirecteLink(string url)
        {
            string adres = url.Trim();
            if (adres.IndexOf("dropbox.com", StringComparison.OrdinalIgnoreCase) < 0) { return adres; }
            // Case-insensitive; the captured "?" or "&" before dl is kept.
            if (Regex.IsMatch(adres, @"(?i)[?&]dl=0")) { return Regex.Replace(adres, @"(?i)([?&])dl=0", "${1}dl=1"); }
            if (Regex.IsMatch(adres, @"(?i)[?&]dl=1")) { return adres; }
            return adres + (adres.Contains("?") ? "&" : "?") + "dl=1";
        }

        static string NieuweUpdateMap()
        {
            // The snt-update- prefix is what both cleanup methods and Installeer look for.
            string map = Path.Combine(Path.GetTempPath(), "snt-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(map);
            return map;
        }

        static void RuimUpdateMapOp(string map)
        {
            if (String.IsNullOrEmpty(map)) { return; }
            try
            {
                string volledig = Path.GetFullPath(map);
                string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\', '/');
                // Deletes only a folder that sits directly in the temp folder and starts with the
                // prefix, so any other path passed in is ignored. The parent comparison is ordinal
                // and case-sensitive.
                if (String.Equals(Path.GetDirectoryName(volledig).TrimEnd('\\', '/'), temp)
                    && Path.GetFileName(volledig).StartsWith("snt-update-", StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(volledig))
                {
                    Directory.Delete(volledig, true);
                }
            }
            catch (Exception ex) { Logboek.Waarschuwing("Updates", "Tijdelijke updatemap kon niet worden opgeruimd: " + map + " (" + ex.Message + ")"); }
        }

        static void RuimOudeUpdateMappenOp()
        {
            try
            {
                // A folder is removed only when both its creation and last write are over ten
                // minutes old, so a folder still being filled by a running download is kept.
                DateTime grens = DateTime.Now.AddMinutes(-10);
                foreach (DirectoryInfo map in new DirectoryInfo(Path.GetTempPath()).GetDirectories("snt-update-*"))
                {
                    if (map.CreationTime < grens && map.LastWriteTime < grens) { RuimUpdateMapOp(map.FullName); }
                }
            }
            catch (Exception ex) { Logboek.Waarschuwing("Updates", "Oude updatemappen opruimen mislukt: " + ex.Message); }
        }

        /// <summary>
        /// Runs the synchronous HttpWebRequest on a thread-pool thread. seconden sets both the
        /// response and read/write timeouts, e.g. 300 gives 300000 ms. Exceptions reach the caller.
        /// </summary>
        static async Task<string> DownloadUpdateMap(string werk, int seconden)
        {
            string zip = Path.Combine(werk, "updatemap.zip");
            string url = DirecteLink(UpdateAdres());
            await Task.Run(delegate {
                // OR-ing adds TLS 1.2 to the process-wide protocol set without removing any
                // protocol already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest verzoek = (HttpWebRequest)WebRequest.Create(url);
                verzoek.UserAgent = "Spraak naar tekst/" + Versie.Tekst;
                verzoek.Timeout = seconden * 1000;
                verzoek.ReadWriteTimeout = seconden * 1000;
                using (WebResponse antwoord = verzoek.GetResponse())
                using (Stream bron = antwoord.GetResponseStream())
                using (FileStream bestand = File.Create(zip)) bron.CopyTo(bestand);
            });
            return zip;
        }

        /// <summary>
        /// Unpacks into "uitgepakt" next to the zip and returns the folder of the first "Spraak
        /// naar tekst.exe" found at any depth, or null without one. versie stays null when the
        /// version text does not parse.
        /// </summary>
        static string LeesUpdatePakket(string zip, out Version versie)
        {
            versie = null;
            string werk = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(zip), "uitgepakt"));
            string basis = Path.GetFullPath(werk).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(werk);
            using (ZipArchive pakket = ZipFile.OpenRead(zip))
            {
                foreach (ZipArchiveEntry onderdeel in pakket.Entries)
                {
                    string relatief = onderdeel.FullName.Replace('\\', '/');
                    List<string> delen = new List<string>();
                    // Empty and "." segments are skipped. A segment that is "..", holds a colon or
                    // an invalid file-name character, or ends in a dot or space throws and rejects
                    // the whole package.
                    foreach (string deel in relatief.TrimStart('/').Split('/'))
                    {
                        if (deel.Length == 0 || deel == ".") { continue; }
                        if (deel == ".." || deel.Contains(":") || deel.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || deel.EndsWith(".") || deel.EndsWith(" ")) { throw new InvalidDataException("Ongeldige naam in de updatemap: " + onderdeel.FullName); }
                        delen.Add(deel);
                    }
                    if (delen.Count == 0) { continue; }
                    string gewenst = Path.GetFullPath(Path.Combine(werk, string.Join(Path.DirectorySeparatorChar.ToString(), delen)));
                    // The rebuilt full path must still start with the unpack folder plus a
                    // separator.
                    if (!gewenst.StartsWith(basis, StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("Bestand valt buiten de updatemap: " + onderdeel.FullName); }
                    // Names ending in a slash are folder entries.
                    if (relatief.EndsWith("/")) { Directory.CreateDirectory(gewenst); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(gewenst));
                    // CreateNew throws when two entries resolve to the same file, which rejects
                    // the package.
                    using (Stream bron = onderdeel.Open())
                    using (FileStream bestand = new FileStream(gewenst, FileMode.CreateNew, FileAccess.Write)) bron.CopyTo(bestand);
                }
            }
            string[] gevonden = Directory.GetFiles(werk, "Spraak naar tekst.exe", SearchOption.AllDirectories);
            if (gevonden.Length == 0) { return null; }
            FileVersionInfo gegevens = FileVersionInfo.GetVersionInfo(gevonden[0]);
            // FileVersion is preferred, ProductVersion is the fallback. Everything but digits and
            // dots is stripped, then outer dots, e.g. "v2.1." gives "2.1" and "1.4.0 beta" gives
            // "1.4.0".
            Version.TryParse(Regex.Replace(gegevens.FileVersion ?? gegevens.ProductVersion ?? "", @"[^0-9.]", "").Trim('.'), out versie);
            return Path.GetDirectoryName(gevonden[0]);
        }

        static bool IsNieuwer(Version v)
        {
            return v != null && v > typeof(Program).Assembly.GetName().Version;
        }

        // controle en download beginnen op de achtergrond
        public void StartUpdateControle()
        {
            // Leftovers from earlier runs are removed first.
            RuimOudeUpdateMappenOp();
            // Set before the address test, so the day count restarts even when nothing is started.
            laatsteControle = DateTime.Now;
            if (UpdateAdres().Length == 0) { return; }
            try
            {
                // updateWerk is set before the task starts, so WerkUpdateControleBij already sees
                // a pending check. The local copy is what the task captures.
                updateWerk = NieuweUpdateMap();
                string werk = updateWerk;
                updateTaak = Task.Run(async delegate {
                    // 300-second timeouts; any failure becomes null, so the pickup only cleans up.
                    try { return await DownloadUpdateMap(werk, 300); }
                    catch (Exception) { return null; }
                });
            }
            catch (Exception ex) { Logboek.Waarschuwing("Updates", "Updatecontrole op de achtergrond kon niet starten: " + ex.Message); }
        }

        // na de controle op de achtergrond vragen of de nieuwe versie geïnstalleerd moet worden; na een dag opnieuw controleren
        public void WerkUpdateControleBij()
        {
            Task<string> taak = updateTaak;
            // Starts a new check only when nothing is pending, no manual check runs, and 24 hours
            // have passed since the last check of either kind. A check at 09:00 Monday is repeated
            // on the first call after 09:00 Tuesday.
            if (taak == null && updateWerk == null && !bezig && DateTime.Now - laatsteControle >= ElkeDag)
            {
                Logboek.Info("Updates", "Het programma staat al een dag open: opnieuw kijken of er een nieuwe versie is.");
                StartUpdateControle();
                return;
            }
            // The prompt waits until the task is done, no check or outside work is busy and this
            // window is active. Otherwise the state is left for a later call.
            if (taak == null || !taak.IsCompleted || bezig || bezigElders() || !ReferenceEquals(Form.ActiveForm, venster)) { return; }
            // Fields are cleared before anything can fail, so a finished task is handled once; the
            // folder is kept locally for the finally block.
            updateTaak = null;
            string tijdelijkeMap = updateWerk;
            updateWerk = null;
            // Does not block, because the task has completed; null means the download failed.
            string pad = taak.Result;
            bool geinstalleerd = false;
            try
            {
            // Returning here still runs the finally block, which deletes the folder.
            if (pad == null || !File.Exists(pad)) { return; }
            Version versie;
            string bron;
            try { bron = LeesUpdatePakket(pad, out versie); }
            catch (Exception ex) { Logboek.Waarschuwing("Updates", "Updatemap kon niet worden gelezen: " + ex.Message); return; }
            // Returning here also cleans up: no exe was found, the version is unreadable, or it is
            // not newer.
            if (bron == null || !IsNieuwer(versie)) { return; }
            Spraak.Zeg(String.Format(T("MsgUpdateAvailable"), versie));
            // The temp folder is deleted on every path except a staged install, because the batch
            // file lives in it and removes it itself.
            if (Melding.JaNee(venster, String.Format(T("AskInstallUpdateSimple"), versie, Versie.Tekst))) { geinstalleerd = Installeer(bron, versie.ToString()); }
            }
            finally { if (!geinstalleerd) { RuimUpdateMapOp(tijdelijkeMap); } }
        }

        // --- handmatig op updates controleren, met meegeleverde updatemap ---
        public async void ControleerOpUpdates()
        {
            // Ignored while a manual check is still running.
            if (bezig) { return; }
            if (UpdateAdres().Length == 0) { Melding.Info(venster, T("MsgNoUpdateAddress")); return; }
            // Blocks the background prompt and repeated requests across the awaits below.
            bezig = true;
            laatsteControle = DateTime.Now;
            Spraak.Zeg(T("StatusCheckingUpdates"));
            string werk = null;
            string bron = null;
            Version v = null;
            bool geinstalleerd = false;
            try
            {
                werk = NieuweUpdateMap();
                string zip = await DownloadUpdateMap(werk, 300);
                // v is assigned through the captured out parameter inside the delegate and read
                // after the await.
                bron = await Task.Run(delegate { return LeesUpdatePakket(zip, out v); });
            }
            catch (Exception ex)
            {
                // Download and unpack errors both land here; bezig is reset before the message
                // box.
                bezig = false;
                RuimUpdateMapOp(werk);
                Logboek.Waarschuwing("Updates", "Updatecontrole mislukt: " + ex.Message);
                Melding.Fout(venster, String.Format(T("ErrUpdateCheck"), ex.Message));
                return;
            }
            // Cleared before the dialogs below.
            bezig = false;
            try
            {
            // A null folder means the package held no program exe.
            if (bron == null) { Melding.Fout(venster, T("ErrUpdateZipContent")); return; }
            if (!IsNieuwer(v)) { Melding.Info(venster, String.Format(T("MsgUpToDate"), Versie.Tekst)); return; }
            Spraak.Zeg(String.Format(T("MsgUpdateAvailable"), v));
            if (Melding.JaNee(venster, String.Format(T("AskInstallUpdateSimple"), v, Versie.Tekst))) { geinstalleerd = Installeer(bron, v.ToString()); }
            }
            finally { if (!geinstalleerd) { RuimUpdateMapOp(werk); } }
        }

        /// <summary>
        /// Stored under Mappen.Lokaal.
        /// </summary>
        static string ProgrammaLijst { get { return Path.Combine(Mappen.Lokaal, "programmabestanden.txt"); } }

        /// <summary>
        /// Paths relative to map, subfolders included: a map of C:\P with the file
        /// C:\P\runtimes\a.dll gives "runtimes\a.dll".
        /// </summary>
        static List<string> RelatieveBestanden(string map)
        {
            string basis = Path.GetFullPath(map).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            List<string> resultaat = new List<string>();
            foreach (string bestand in Directory.GetFiles(map, "*", SearchOption.AllDirectories))
            {
                resultaat.Add(Path.GetFullPath(bestand).Substring(basis.Length));
            }
            return resultaat;
        }

        // bestanden die deze programmaversie nog heeft maar de nieuwe niet; wat niet op de lijst staat blijft altijd staan
        static List<string> OudeProgrammaBestanden(string bron)
        {
            List<string> resultaat = new List<string>();
            if (!File.Exists(ProgrammaLijst)) { return resultaat; }
            HashSet<string> nieuw = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string bestand in RelatieveBestanden(bron)) { nieuw.Add(bestand); }
            // These names are never deleted, in whatever folder the list places them.
            HashSet<string> lokaal = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "ffmpeg.exe", "ffprobe.exe", "ffplay.exe", "spraak naar tekst.exe" };
            string programma = Path.GetFullPath(Mappen.Programma).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            foreach (string regel in File.ReadAllLines(ProgrammaLijst))
            {
                string bestand = regel.Trim();
                // Skips blank lines, files the new version also ships, the names above and
                // anything starting with "Modellen".
                if (bestand.Length == 0 || nieuw.Contains(bestand) || lokaal.Contains(Path.GetFileName(bestand)) || bestand.StartsWith("Modellen", StringComparison.OrdinalIgnoreCase)) { continue; }
                // dll's, exe's, config-bestanden en de runtimes-map die in de updatemap ontbreken blijven staan
                string extensie = Path.GetExtension(bestand).ToLowerInvariant();
                if (extensie == ".dll" || extensie == ".exe" || extensie == ".config" || bestand.StartsWith("runtimes", StringComparison.OrdinalIgnoreCase))
                { Logboek.Waarschuwing("Updates", "Ontbreekt in de updatemap, blijft staan: " + bestand); continue; }
                // Each path is written quoted into a batch del command, where a quote would end
                // the quoted text and cmd would expand percent signs.
                if (bestand.Contains("..") || bestand.Contains(":") || bestand.Contains("%") || bestand.Contains("\"")) { continue; }
                string pad = Path.GetFullPath(Path.Combine(Mappen.Programma, bestand));
                // Only files that resolve inside the program folder and exist now are deleted.
                if (!pad.StartsWith(programma, StringComparison.OrdinalIgnoreCase) || !File.Exists(pad)) { continue; }
                resultaat.Add(pad);
            }
            return resultaat;
        }

        // klaarzetten: overschrijven zodra het programma gesloten is
        bool Installeer(string bron, string versie)
        {
            try
            {
                string werk = Path.GetFullPath(bron);
                while (werk != null && !Path.GetFileName(werk).StartsWith("snt-update-", StringComparison.OrdinalIgnoreCase))
                {
                    werk = Path.GetDirectoryName(werk);
                }
                if (werk == null) { werk = NieuweUpdateMap(); }
                string bat = Path.Combine(werk, "bijwerken.bat");
                string doel = Path.GetFullPath(Mappen.Programma).TrimEnd('\\', '/');
                string exe = Application.ExecutablePath;
                List<string> regels = new List<string>();
                regels.Add("@echo off");
                regels.Add("title Spraak naar tekst bijwerken");
                regels.Add("echo Spraak naar tekst wordt bijgewerkt naar versie " + versie + ". Even geduld...");
                regels.Add("set /a n=0");
                regels.Add(":wacht");
                // find sets errorlevel 1 when this process id no longer appears in the tasklist
                // output, which starts the copy.
                regels.Add("tasklist /FI \"PID eq " + Process.GetCurrentProcess().Id + "\" 2>nul | find \"" + Process.GetCurrentProcess().Id + "\" >nul");
                regels.Add("if errorlevel 1 goto kopieer");
                regels.Add("set /a n+=1");
                // After 120 one-second waits, about two minutes, the batch skips copying and
                // restarting and only cleans up.
                regels.Add("if %n% geq 120 goto einde");
                regels.Add("timeout /t 1 /nobreak >nul");
                regels.Add("goto wacht");
                regels.Add(":kopieer");
                foreach (string oud in OudeProgrammaBestanden(bron))
                {
                    // oude programmabestanden eerst verwijderen
                    regels.Add("if exist \"" + oud + "\" del /f /q \"" + oud + "\" >nul 2>nul");
                }
                // /E copies subfolders, empty ones included, /Y overwrites without asking, /I
                // treats the target as a folder, and /Q stays quiet.
                regels.Add("xcopy \"" + bron + "\\*\" \"" + doel + "\\\" /E /Y /I /Q >nul");
                regels.Add("start \"\" \"" + exe + "\"");
                regels.Add(":einde");
                // "(goto) 2>nul" ends the running batch context so rd can remove the update folder
                // and del can remove the batch file itself.
                regels.Add("(goto) 2>nul & rd /s /q \"" + werk + "\" 2>nul & del \"%~f0\" 2>nul");
                File.WriteAllLines(bat, regels, Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)); // cmd leest in de OEM-codetabel
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ProgrammaLijst));
                    // Rewritten to the new version's files before exit, so the next update
                    // compares against them; a failure is only logged.
                    File.WriteAllLines(ProgrammaLijst, RelatieveBestanden(bron), new UTF8Encoding(true));
                }
                catch (Exception ex) { Logboek.Waarschuwing("Updates", "Lijst met programmabestanden kon niet worden bewaard: " + ex.Message); }
                Logboek.Info("Updates", "Update naar " + versie + " klaargezet; het programma sluit nu af.");
                Spraak.Zeg(String.Format(T("MsgUpdateReady"), versie));
                // ComSpec, or cmd.exe when it is unset, runs the batch minimized.
                Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe", "/c \"" + bat + "\"")
                    { WindowStyle = ProcessWindowStyle.Minimized, UseShellExecute = true });
                Program.SluitZonderVraag = true;
                // The batch only starts copying once this process id is gone.
                venster.Close();
                return true;
            }
            catch (Exception ex)
            {
                Logboek.Fout("Updates", ex);
                Melding.Fout(venster, String.Format(T("ErrUpdateCheck"), ex.Message));
                return false;
            }
        }

    }
}

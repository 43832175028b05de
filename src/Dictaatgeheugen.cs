using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    // Het dictaatgeheugen: onthoudt de uitgeschreven stukken die naar een venster
    // geplakt zijn, samen met de opname, en speelt ze terug.
    //
    // Vergeten gaat vanzelf: zodra het venster dicht gaat, of zodra de titel een
    // sterretje kwijtraakt (opgeslagen). Het geheel wordt nooit meer dan 30 minuten
    // (optellen), zodat het programma klein blijft.
    //
    // Het terugspelen zoekt de onthouden stukken die in de selectie van het venster voorkomen.
    internal static class Dictaatgeheugen
    {
        // 1800 seconden dictaat in 16 bits 16 kHz gemono is 57,6 megabyte
        const long MaxBytes = 57600000; // 30 minuten (30 * 60 * 32000)

        class Stuk
        {
            public IntPtr Venster;
            public string Titel;
            public string Programma;
            public string Tekst;
            public string Kaal;    // tekst in kleine letters zonder spaties, zonder leestekens
            public byte[] Pcm;     // 16 bits 16 kHz gemono
        }

        static readonly List<Stuk> stukken = new List<Stuk>();
        static readonly Dictionary<IntPtr, string> vorigeTitel = new Dictionary<IntPtr, string>();
        static System.Windows.Forms.Timer klok;

        // Zegt iemand in plaats van dicteren "lees dat voor", dan gaat het niet het
        // raam in maar klinkt het terug.
        static readonly string[] Opdrachten = new[] {
            "lees dat voor", "lees het voor", "lees voor", "lees dit voor", "speel dat af", "speel het af", "speel af",
            "read that", "read that aloud", "read it back", "play that", "play it back", "play that back" };

        static readonly HashSet<string> Opvulling = new HashSet<string> {
            "maar", "even", "eens", "eventjes", "nu", "nog", "nou", "graag", "alsjeblieft", "alstublieft", "aub", "oke", "ok", "please", "now", "back" };

        public static bool Aan { get { return Instellingen.JaNee("VoorleesOpdracht", true); } }

        // Zegt u in plaats van dicteren "speel dat af", dan is die tekst de opdracht en niet het dictaat.
        // Hooguit zes woorden, en zonder opvulwoorden hooguit twee letters verschil met een opdracht.
        public static bool IsOpdracht(string tekst)
        {
            List<string> woorden = Regex.Split(Regex.Replace(ZonderAccenten((tekst ?? "").ToLowerInvariant()), @"[^\p{L}\p{N} ]+", " "), @"\s+").Where(w => w.Length > 0).ToList();
            if (woorden.Count == 0 || woorden.Count > 6) return false;
            string v = string.Join(" ", woorden.Where(w => !Opvulling.Contains(w)));
            int dichtbij = int.MaxValue;
            foreach (string o in Opdrachten)
            {
                string opdracht = string.Join(" ", o.Split(' ').Where(w => !Opvulling.Contains(w)));
                dichtbij = Math.Min(dichtbij, Afstand(v, opdracht));
            }
            if (woorden.Count <= 4) Logboek.Info("Dictaatgeheugen", "Kort dictaat, " + dichtbij + " letters verschil met een opdracht.");
            return dichtbij <= 2;
        }

        static string ZonderAccenten(string s)
        {
            var uit = new StringBuilder();
            string h = s.Normalize(NormalizationForm.FormD);
            for (int i = 0; i < h.Length; i++)
            {
                char ch = h[i];
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) uit.Append(ch);
            }
            return uit.ToString();
        }

        static int Afstand(string a, string b)
        {
            var vorig = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) vorig[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                int diag = vorig[0];
                vorig[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int nu = vorig[j];
                    vorig[j] = Math.Min(Math.Min(vorig[j] + 1, vorig[j - 1] + 1), diag + (a[i - 1] == b[j - 1] ? 0 : 1));
                    diag = nu;
                }
            }
            return vorig[b.Length];
        }

        // kleine letters en cijfers, zodat spaties en leestekens het vinden niet storen
        static string MaakKaal(string s)
        {
            var sb = new StringBuilder();
            string k = (s ?? "").ToLowerInvariant();
            for (int i = 0; i < k.Length; i++)
            {
                char c = k[i];
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        // Eén stuk dat naar het venster geplakt is.
        public static void Onthoud(IntPtr venster, string tekst, byte[] pcm)
        {
            if (!Aan || pcm == null || pcm.Length == 0 || string.IsNullOrWhiteSpace(tekst)) return;
            string kaal = MaakKaal(tekst);
            if (kaal.Length == 0) return;
            stukken.Add(new Stuk { Venster = venster, Titel = Titel(venster), Programma = Programma(venster), Tekst = tekst.Trim(), Kaal = kaal, Pcm = pcm });

            long totaal = stukken.Sum(s => (long)s.Pcm.Length);
            while (totaal > MaxBytes && stukken.Count > 1)
            {
                totaal -= stukken[0].Pcm.Length;
                stukken.RemoveAt(0);
            }
            if (klok == null) { klok = new System.Windows.Forms.Timer { Interval = 2000 }; klok.Tick += (s, e) => Controleer(); }
            klok.Start();
        }

        // Vergeet de vensters die dicht zijn of waar de titel een sterretje kwijtraakte.
        static void Controleer()
        {
            foreach (IntPtr h in stukken.Select(s => s.Venster).Distinct().ToList())
            {
                if (!IsWindow(h)) { Vergeet(h, "venster dicht"); continue; }
                string nu = Titel(h);
                string vorig;
                vorigeTitel.TryGetValue(h, out vorig);
                vorigeTitel[h] = nu;
                if (vorig != null && nu != vorig && HeeftSter(vorig) && !HeeftSter(nu) && Naam(vorig) == Naam(nu))
                    Vergeet(h, "opgeslagen: \"" + vorig + "\" werd \"" + nu + "\"");
            }
            if (stukken.Count == 0 && klok != null) klok.Stop();
        }

        static bool HeeftSter(string titel)
        {
            return titel.TrimStart().StartsWith("*") || titel.Contains("●");
        }
        static string Naam(string titel)
        {
            string z = titel.Replace("*", "").Replace("●", "").Trim();
            int s = z.LastIndexOf(" - ", StringComparison.Ordinal);
            return s <= 0 ? z : z.Substring(0, s).Trim();
        }

        // Het venster is opgeslagen: vergeet de dictaten ervan.
        public static void Opslaan(IntPtr venster)
        {
            if (stukken.Any(s => s.Venster == venster)) Vergeet(venster, "opslaan");
        }

        static void Vergeet(IntPtr venster, string waarom)
        {
            string programma = stukken.Where(s => s.Venster == venster).Select(s => s.Programma).FirstOrDefault() ?? "";
            int aantal = stukken.RemoveAll(s => s.Venster == venster);
            vorigeTitel.Remove(venster);
            if (aantal > 0) Logboek.Info("Dictaatgeheugen", aantal + " dictaten vergeten (" + waarom + ", " + programma + ").");
        }

        // Speelt de onthouden stukken af die in de selectie van het doelvenster voorkomen.
        public static void SpeelSelectie(IntPtr doel)
        {
            if (stukken.Count == 0)
            {
                Logboek.Info("Dictaatgeheugen", "Geen dictaten onthouden.");
                Geluidjes.Speel(Geluid.Fout, false);
                Spraak.Zeg(Teksten.T("SayNoDictationKept"));
                return;
            }

            string uitgekozen = Selectie(doel);
            Logboek.Info("Dictaatgeheugen", stukken.Count + " dictaten onthouden; selectie " + (uitgekozen ?? "").Length + " tekens.");
            if (string.IsNullOrWhiteSpace(uitgekozen))
            {
                Geluidjes.Speel(Geluid.Fout, false);
                Spraak.Zeg(Teksten.T("SayNoSelection"));
                return;
            }

            // De focus weer naar de tekst, en de selectie opheffen.
            TerugNaarTekst(doel);

            string kaal = MaakKaal(uitgekozen);
            // Alles wat woordelijk in de selectie voorkomt, in de volgorde waarin het in de selectie staat.
            var gevonden = new List<KeyValuePair<int, Stuk>>();
            foreach (Stuk s in stukken)
            {
                int pos = kaal.IndexOf(s.Kaal, StringComparison.Ordinal);
                if (pos >= 0) gevonden.Add(new KeyValuePair<int, Stuk>(pos, s));
            }
            // Anders het laatste stuk waar de selectie een deel van is.
            if (gevonden.Count == 0 && kaal.Length >= 8)
            {
                Stuk dichtstbijzijnde = stukken.LastOrDefault(s => s.Kaal.Contains(kaal));
                if (dichtstbijzijnde != null) gevonden.Add(new KeyValuePair<int, Stuk>(0, dichtstbijzijnde));
            }
            if (gevonden.Count == 0)
            {
                Geluidjes.Speel(Geluid.Fout, false);
                Spraak.Zeg(Teksten.T("SayNoDictationFound"));
                return;
            }

            List<Stuk> volgorde = gevonden.OrderBy(g => g.Key).Select(g => g.Value).ToList();

            // 0,4 seconde stilte tussen de stukken, zodat je hoort waar een stuk begint en eindigt
            byte[] stilte = new byte[12800];
            var samen = new List<byte>();
            foreach (Stuk s in volgorde)
            {
                if (samen.Count > 0) samen.AddRange(stilte);
                samen.AddRange(s.Pcm);
            }
            Logboek.Info("Dictaatgeheugen", "Afspelen: " + volgorde.Count + " dictaten, " + (samen.Count / 32000.0).ToString("0.0") + " s.");
            Geluidjes.SpeelWav(Opname.Wav(samen.ToArray(), 16000));
        }

        // De geselecteerde tekst in het doelvenster.
        // Eerst met Ctrl+C, en anders via de toegankelijkheidsinterface (TextPattern).
        static string Selectie(IntPtr doel)
        {
            // de toetsen gaan naar het venster op de voorgrond, dus eerst het juiste venster activeren
            if (GetForegroundWindow() != doel && IsWindow(doel))
            {
                SetForegroundWindow(doel);
                Thread.Sleep(100); // even wachten, anders stuurt Ctrl+C hieronder niets naar het venster
            }

            string programma = Programma(doel);

            string kopie = MetKopieren();
            Logboek.Info("Dictaatgeheugen", "Selectie lezen in " + programma + ": met Ctrl+C " + (kopie ?? "").Length + " tekens.");
            if (!string.IsNullOrWhiteSpace(kopie)) return kopie;

            // anders via de toegankelijkheidsinterface, in een eigen draad met MTA
            // en een tijdslimiet, zodat een vastgelopen venster het programma niet ophoudt
            string tekst = null;
            Thread at = new Thread(() =>
            {
                try
                {
                    AutomationElement element = AutomationElement.FocusedElement;
                    object tp;
                    if (element != null && element.TryGetCurrentPattern(TextPattern.Pattern, out tp))
                    {
                        var sb = new StringBuilder();
                        foreach (System.Windows.Automation.Text.TextPatternRange r in ((TextPattern)tp).GetSelection())
                            sb.Append(r.GetText(-1));
                        tekst = sb.ToString();
                    }
                }
                catch (Exception) { }
            });
            at.IsBackground = true;
            at.SetApartmentState(ApartmentState.MTA);
            at.Start();
            if (!at.Join(1500)) tekst = null; // loopt een venster vast, dan de knop laten doorgaan
            Logboek.Info("Dictaatgeheugen", "Via UI Automation " + (tekst ?? "").Length + " tekens.");
            return tekst;
        }

        // De focus terug zetten in het venster met de onthouden tekst, en daar de cursor een
        // teken naar rechts, zodat de selectie verdwijnt.
        static void TerugNaarTekst(IntPtr doel)
        {
            try
            {
                if (!IsWindow(doel)) return;
                if (GetForegroundWindow() != doel) { SetForegroundWindow(doel); Thread.Sleep(80); }
                SendKeys.SendWait("{RIGHT}");
            }
            catch (Exception ex) { Logboek.Waarschuwing("Terug naar de tekst", ex.Message); }
        }

        // Ctrl+C in het venster waar de selectie ligt, de inhoud van het klembord teruggeven,
        // en daarna het oude klembord weer terugzetten.
        static string MetKopieren()
        {
            IDataObject vorig = null;
            try { vorig = Clipboard.GetDataObject(); } catch (Exception) { }
            // alle formaten van het oude klembord apart bewaren
            var kopieen = new Dictionary<string, object>();
            if (vorig != null)
                foreach (string f in vorig.GetFormats(false))
                    try { object d = vorig.GetData(f, false); if (d != null) kopieen[f] = d; } catch (Exception) { }

            string resultaat = null;
            try
            {
                Clipboard.Clear();
                // Ctrl+C
                SendKeys.SendWait("^c");
                for (int i = 0; i < 10 && resultaat == null; i++)
                {
                    Thread.Sleep(50);
                    try
                    {
                        if (Clipboard.ContainsText()) resultaat = Clipboard.GetText();
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex) { Logboek.Waarschuwing("Selectie kopiëren", ex.Message); }

            try
            {
                if (kopieen.Count == 0) { Clipboard.Clear(); }
                else
                {
                    var d = new DataObject();
                    foreach (var k in kopieen) d.SetData(k.Key, k.Value);
                    Clipboard.SetDataObject(d, true);
                }
            }
            catch (Exception) { }
            return resultaat;
        }

        static string Programma(IntPtr h)
        {
            try
            {
                uint pid;
                GetWindowThreadProcessId(h, out pid);
                using (Process p = Process.GetProcessById((int)pid)) return p.ProcessName;
            }
            catch (Exception) { return "?"; }
        }

        static string Titel(IntPtr h)
        {
            var sb = new StringBuilder(512);
            GetWindowText(h, sb, sb.Capacity);
            return sb.ToString();
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder tekst, int max);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    /// <summary>Het Help-menu: het logboek of een mening mailen, de korte rondleiding en
    /// wat er nieuw is na een update.</summary>
    internal static class Hulp
    {
        public const string MailQuadatro = "ontwikkelaar@voorbeeld.example";

        private static string WindowsVersie
        {
            // If reading the version throws, the mail still gets a non-empty value.
            get { try { return Environment.OSVersion.VersionString; } catch (Exception) { return "Windows"; } }
        }

        /// <summary>Maakt een e-mail klaar (naar de ontwikkelaar, met de versie-info van deze app en de
        /// Windows-versie vooraf ingevuld) en opent het e-mailprogramma. De gebruiker heeft zelf
        /// nog het laatste woord: hij kan nog typen en klikt dan zelf op versturen. Geeft terug
        /// of het lukte; als er geen standaard-mailprogramma is, staat er een korte melding.</summary>
        private static bool OpenMail(IWin32Window eigenaar, string onderwerp, string tekst)
        {
            // Subject and body are percent-encoded, so an "&" or "?" in the text cannot cut the
            // body short. Line endings are first reduced to "\n" and then all turned into "\r\n",
            // so "a\r\nb\nc" becomes "a\r\nb\r\nc".
            string mailto = "mailto:" + MailQuadatro + "?subject="
                + Uri.EscapeDataString(onderwerp) + "&body="
                + Uri.EscapeDataString(tekst.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            try
            {
                // UseShellExecute hands the mailto: URI to the registered mail handler. Without it
                // the URI would be started as if it were a program file.
                Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                Logboek.Waarschuwing("Mail", ex.Message);
                // Every failure ends up here, including having no mail handler at all. The message
                // contains the address so the user can still write by hand.
                Melding.Fout(eigenaar, string.Format(Teksten.T("ErrNoMailProgram"), MailQuadatro));
                return false;
            }
        }

        /// <summary>Stuurt het logbestand per e-mail naar de ontwikkelaar. Eerst vragen, want het
        /// logboek kan woordjes bevatten die niet in een mail horen. Er wordt een kopie van het
        /// logboek op het bureaublad gezet die de gebruiker kan toevoegen; in de mail zelf staan
        /// de laatste regels.</summary>
        public static void MailLogbestand(IWin32Window eigenaar)
        {
            if (!Melding.JaNee(eigenaar, Teksten.T("AskMailLog")))
                return;
            string log = "";
            try { if (File.Exists(Logboek.Bestand)) log = File.ReadAllText(Logboek.Bestand, System.Text.Encoding.UTF8); }
            catch (Exception) { }

            string bijlage = null;
            try
            {
                // The file name has the time to the minute, with "-" instead of ":", which Windows
                // does not allow in file names. A second copy in the same minute overwrites the
                // first.
                bijlage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "Logbestand Spraak naar tekst " + DateTime.Now.ToString("yyyy-MM-dd HH-mm") + ".txt");
                // The byte order mark lets Windows editors read the file as UTF-8.
                File.WriteAllText(bijlage, log, new System.Text.UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                Logboek.Waarschuwing("Logbestand kopiëren", ex.Message);
                // Reset so the body shows "-" and the spoken message does not mention a copy that
                // was never made.
                bijlage = null;
            }

            string tekst = string.Format(Teksten.T("MailLogBody"),
                Versie.Tekst, WindowsVersie, bijlage ?? "-")
                + "\n\n" + LaatsteRegels(log, 600);

            if (OpenMail(eigenaar, string.Format(Teksten.T("MailLogSubject"), Versie.Tekst), tekst))
                Spraak.Zeg(bijlage != null ? Teksten.T("SayMailLogOpened") : Teksten.T("SayMailOpened"));
        }

        /// <summary>De laatste paar honderd tekens van het logboek, bij een knip netjes aan het
        /// begin van een regel.</summary>
        private static string LaatsteRegels(string log, int tekens)
        {
            // Example: a 1000-character log with tekens 600 keeps the last 600 and drops
            // everything up to the first newline. A piece without a newline comes back unchanged
            // and starts mid-line.
            if (log.Length <= tekens) return log;
            string stuk = log.Substring(log.Length - tekens);
            int a = stuk.IndexOf('\n');
            return a < 0 ? stuk : stuk.Substring(a + 1);
        }

        /// <summary>Mailt de ontwikkelaar: een melding, een idee of een mening. Het programma vult
        /// de versie-info vooraf in, zodat meteen duidelijk is om welke versie het gaat.</summary>
        public static void MeningSturen(IWin32Window eigenaar)
        {
            string tekst = string.Format(Teksten.T("MailOpinionBody"), Versie.Tekst, WindowsVersie);
            if (OpenMail(eigenaar, string.Format(Teksten.T("MailOpinionSubject"), Versie.Tekst), tekst))
                Spraak.Zeg(Teksten.T("SayMailOpened"));
        }

        /// <summary>De korte uitleg bij eerste gebruik: wat je doet, naast wat er gebeurt.</summary>
        public static void Rondleiding(IWin32Window eigenaar)
        {
            string toets = Instellingen.JaNee("RechterCtrl", true) ? Sneltoetsen.Houd.Naam : Teksten.T("KeyOff");
            Melding.Tekst(eigenaar, Teksten.Kaal(Teksten.T("MiTour")),
                string.Format(Teksten.T("TourText"), toets, Sneltoetsen.Vast.Naam));
        }

        /// <summary>Na een update (de eerste start in een nieuwe versie) kort opnoemen wat er
        /// nieuw is. Bij de allereerste start wordt alleen de versie onthouden.</summary>
        public static void WijzigingenNaUpdate(IWin32Window eigenaar, bool eersteStart)
        {
            string nu = Versie.Tekst;
            string eerdere = Instellingen.Tekst("WijzigingenGezien", "");
            // A test start never reads, stores or shows anything here.
            if (Program.ProefStart || eerdere == nu)
                return;

            // Bewaren nog voor het tonen: wie het venster meteen wegklikt, ziet het de
            // volgende keer niet allemaal terugkomen.
            Instellingen.Zet("WijzigingenGezien", nu);
            Instellingen.Bewaar();
            if (eersteStart)
                return;

            // A missing resource gives an empty text, so nothing is shown.
            string nieuw = NieuweWijzigingen(Teksten.Resource("wijzigingen.txt") ?? "", eerdere);
            if (nieuw.Length == 0)
                return;
            Logboek.Info("Wijzigingen", "Getoond na de update naar " + nu + ".");
            Melding.Tekst(eigenaar, string.Format(Teksten.T("TitleWhatsNew"), Kort(nu)),
                Teksten.T("LblWhatsNew") + "\n\n" + nieuw);
        }

        /// <summary>Het versienummer zonder een afsluitende ".0".</summary>
        private static string Kort(string versie)
        {
            // "2.4.0" becomes "2.4"; "2.4.10" stays as it is; "2.0.0" loses only one ".0".
            return versie.EndsWith(".0") ? versie.Substring(0, versie.Length - 2) : versie;
        }

        /// <summary>Wat nieuw is sinds de laatst getoonde versie, per versie onder een eigen kop.
        /// Regels vóór de eerste versiekop vallen weg; is de vorige versie onbekend, dan alleen
        /// de nieuwste versie.</summary>
        private static string NieuweWijzigingen(string alles, string gezien)
        {
            // An empty or unreadable stored value leaves ouder null, which happens on a first run
            // or after a broken setting.
            Version.TryParse(gezien, out Version ouder);
            var wel = new System.Text.StringBuilder();
            int versies = 0;
            foreach (string regel in alles.Replace("\r\n", "\n").Split('\n'))
            {
                string nu = regel.TrimEnd();
                // A version heading has two to four number parts, then a space and "(", for
                // example "1.4.2 (". Lines before the first heading are dropped because versies is
                // still 0.
                var m = System.Text.RegularExpressions.Regex.Match(nu, @"^(\d+(\.\d+){1,3}) \(");
                if (m.Success)
                {
                    // Stops at the first heading that is not newer than the one already seen, so
                    // everything below it is skipped. If the previous version is unknown, it stops
                    // at the second heading and shows only the top section. A heading that Version
                    // cannot parse still counts as a heading.
                    if (Version.TryParse(m.Groups[1].Value, out Version kop)
                        && ((ouder != null && Gelijk(kop) <= Gelijk(ouder))
                            || (ouder == null && versies == 1)))
                        break;
                    versies++;
                }
                if (versies > 0)
                    wel.AppendLine(nu);
            }
            return wel.ToString().Trim();
        }

        private static Version Gelijk(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }

        /// <summary>Bij de eerste start, en bij de eerste start na een update naar een nieuwe
        /// versie, één keer de korte rondleiding. Een proefstart wordt niet geteld.</summary>
        public static void RondleidingBijEersteStart(IWin32Window eigenaar)
        {
            if (Program.ProefStart) return;
            Version v = typeof(Program).Assembly.GetName().Version;
            // Only major.minor.build is compared, so a change in the fourth part alone does not
            // show the tour again.
            string nu = v.Major + "." + v.Minor + "." + v.Build;

            bool gehad = Instellingen.JaNee("RondleidingGehad", false);
            if (gehad && Instellingen.Tekst("RondleidingVersie", "") == nu)
                return;

            // Stored before the tour is shown, so a crash or a closed window during the tour does
            // not bring it back on the next start.
            Instellingen.Zet("RondleidingGehad", true);
            Instellingen.Zet("RondleidingVersie", nu);
            Instellingen.Bewaar();
            Logboek.Info("Rondleiding", gehad ? "Na de update naar " + nu + "." : "Eerste start.");
            Rondleiding(eigenaar);
        }
    }
}

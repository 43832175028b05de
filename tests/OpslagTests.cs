/*
 * Tests synchronising the local data folder with a folder-type location. The side with the newer
 * file time wins, and the version it overwrites is kept as a backup on that side. HeeftWijzigingen
 * reports local files changed since the last sync. Each test gets a fresh temporary folder as the
 * location.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SpraakNaarTekst.Tests
{
    // Opslag werkt op de echte Mappen.Gegevens, Mappen.Reserve en opslag.json
    // van het testproces: wat er stond gaat opzij en komt na afloop terug.
    [Collection("Mappen.Gegevens")]
    public class OpslagTests : IDisposable
    {
        private readonly string plek = Path.Combine(Path.GetTempPath(), "snt-plek-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The set-aside name sits next to Mappen.Gegevens, so Directory.Move stays on the same
        /// volume.
        /// </summary>
        private readonly string opzij = Mappen.Gegevens + "-opzij-" + Guid.NewGuid().ToString("N");
        private readonly string opslagJson = Path.Combine(Mappen.Lokaal, "opslag.json");
        private readonly byte[] oudeOpslag;
        private readonly string[] oudeReserves;

        public OpslagTests()
        {
            if (Directory.Exists(Mappen.Gegevens)) Directory.Move(Mappen.Gegevens, opzij);
            oudeOpslag = File.Exists(opslagJson) ? File.ReadAllBytes(opslagJson) : null;
            // Only the names of existing backup folders are kept, so Dispose can delete just those
            // added during the test.
            oudeReserves = Directory.Exists(Mappen.Reserve) ? Directory.GetDirectories(Mappen.Reserve) : null;
            Directory.CreateDirectory(plek);
        }

        public void Dispose()
        {
            if (Directory.Exists(Mappen.Gegevens)) Directory.Delete(Mappen.Gegevens, true);
            if (Directory.Exists(opzij)) Directory.Move(opzij, Mappen.Gegevens);
            if (oudeOpslag != null) File.WriteAllBytes(opslagJson, oudeOpslag);
            else if (File.Exists(opslagJson)) File.Delete(opslagJson);
            // If no backup folder existed before, the whole folder goes; otherwise only the new
            // subfolders are removed.
            if (oudeReserves == null && Directory.Exists(Mappen.Reserve)) Directory.Delete(Mappen.Reserve, true);
            else if (oudeReserves != null)
                foreach (string d in Directory.GetDirectories(Mappen.Reserve).Except(oudeReserves))
                    Directory.Delete(d, true);
            Directory.Delete(plek, true);
        }

        /// <summary>
        /// The write time is set explicitly because synchronisation compares times; fixed past
        /// values keep each step's order independent of how fast the test runs.
        /// </summary>
        private static void Schrijf(string pad, string tekst, DateTime tijd)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pad));
            File.WriteAllText(pad, tekst);
            File.SetLastWriteTimeUtc(pad, tijd);
        }

        [Fact]
        public void GelijkmakenGaatDeGoedeKantOpMetReservekopieen()
        {
            var p = new Plek { Soort = "map", Naam = "Proef", Map = plek };
            string lokaal = Path.Combine(Mappen.Gegevens, "woordenboek.json");
            string daar = Path.Combine(plek, Opslag.MapNaam, "Gegevens", "woordenboek.json");
            // Ten minutes in the past, so each step can add a minute and still stay before now.
            DateTime t = DateTime.UtcNow.AddMinutes(-10);

            // Niets op de plek: alles gaat erheen, zonder reservekopie.
            Schrijf(lokaal, "[]", t);
            Assert.Equal(Opslag.Uitkomst.NaarPlek, Opslag.MaakGelijk(p, false));
            Assert.Equal("[]", File.ReadAllText(daar));
            // The first copy makes no backup because nothing existed at the location to overwrite.
            Assert.False(Directory.Exists(Path.Combine(plek, Opslag.MapNaam, "Reservekopieen")));

            // De kopie behoudt zijn tijd: nog eens gelijkmaken doet niets.
            Assert.Equal(Opslag.Uitkomst.Gelijk, Opslag.MaakGelijk(p, false));

            // Hier nieuwer: de oude versie op de plek gaat in de reserve daar.
            Schrijf(lokaal, "[ ]", t.AddMinutes(1));
            Assert.Equal(Opslag.Uitkomst.NaarPlek, Opslag.MaakGelijk(p, false));
            Assert.Equal("[ ]", File.ReadAllText(daar));
            string[] reserve = Directory.GetFiles(Path.Combine(plek, Opslag.MapNaam, "Reservekopieen"), "woordenboek.json", SearchOption.AllDirectories);
            Assert.Equal("[]", File.ReadAllText(Assert.Single(reserve)));

            // De plek nieuwer: eerst een reservekopie hier, dan terug, en het
            // woordenboek wordt opnieuw gelezen.
            string[] voor = Directory.Exists(Mappen.Reserve) ? Directory.GetDirectories(Mappen.Reserve) : new string[0];
            Schrijf(daar, "[{\"Woord\":\"Jaap\",\"InPlaatsVan\":[\"jab\"]}]", t.AddMinutes(2));
            // The assertions below show that this call copies the newer file back, saves the
            // replaced "[ ]" in a new folder under Mappen.Reserve, and makes Woordenboek find the
            // new word.
            OpslagVenster.MaakGelijk(p, false);
            Assert.Contains("Jaap", File.ReadAllText(lokaal));
            Assert.NotNull(Woordenboek.Zoek("Jaap"));
            string nieuw = Assert.Single(Directory.GetDirectories(Mappen.Reserve).Except(voor));
            Assert.Equal("[ ]", File.ReadAllText(Path.Combine(nieuw, "woordenboek.json")));
        }

        [Fact]
        public void WijzigingenNaHetGelijkmaken()
        {
            var p = new Plek { Soort = "map", Naam = "Proef", Map = plek };
            string lokaal = Path.Combine(Mappen.Gegevens, "geschiedenis.json");
            DateTime t = DateTime.UtcNow.AddMinutes(-10);
            Schrijf(lokaal, "[]", t);
            // A local file that was never synchronised counts as a change.
            Assert.True(Opslag.HeeftWijzigingen(p));

            Opslag.MaakGelijk(p, false);
            Assert.False(Opslag.HeeftWijzigingen(p));

            // A file added after the sync, ten seconds later than t, is reported as a change too.
            Schrijf(Path.Combine(Mappen.Gegevens, "nieuw.json"), "[]", t.AddSeconds(10));
            Assert.True(Opslag.HeeftWijzigingen(p));
        }
    }
}

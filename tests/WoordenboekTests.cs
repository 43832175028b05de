using System.Collections.Generic;
using Xunit;

namespace SpraakNaarTekst.Tests
{
    // Het woordenboek is gedeeld (static): deze tests lopen na elkaar.
    [Collection("Woordenboek")]
    public class WoordenboekTests
    {
        public WoordenboekTests()
        {
            Teksten.Laden(); // de kopregel van de eigen export komt uit de teksten
            // xUnit builds a new instance per test, so every test starts with an empty dictionary.
            Woordenboek.Woorden.Clear();
        }

        private static void Zet(string tekst, params string[] inPlaatsVan)
        {
            Woordenboek.Woorden.Add(new Woord { Tekst = tekst, InPlaatsVan = new List<string>(inPlaatsVan) });
        }

        [Fact]
        public void EigenExportLeestTerug()
        {
            Zet("Jansen", "Janssen", "Jansens");
            Zet("Ajax");
            string csv = Woordenboek.NaarCsv();
            Woordenboek.Woorden.Clear();
            int snippets;
            // The count is the number of entries added; the round trip must keep the order and the
            // alternatives.
            Assert.Equal(2, Woordenboek.VanCsv(csv, out snippets));
            Assert.Equal("Jansen = Janssen, Jansens\r\nAjax\r\n", Woordenboek.NaarTekst());
        }

        [Fact]
        public void GewoneLijst()
        {
            int snippets;
            // The byte order mark and the empty line are skipped; a semicolon separates the word
            // from its alternative.
            Assert.Equal(3, Woordenboek.VanCsv("\uFEFFJansen;Janssen\r\nQuadatro\r\n\r\nAjax\r\n", out snippets));
            Assert.Equal("Jansen = Janssen\r\nQuadatro\r\nAjax\r\n", Woordenboek.NaarTekst());
        }

        [Fact]
        public void WisprFlowExportZonderSnippets()
        {
            int snippets;
            // A row with a replacement becomes "replacement = phrase"; the multiline snippet row
            // is only counted, not added.
            int nieuw = Woordenboek.VanCsv("phrase,replacement,isSnippet\nQuadatro,,false\nhowler,Holo,false\nmijn adres,\"Dorpsstraat 1\nUtrecht\",true\n", out snippets);
            Assert.Equal(2, nieuw);
            Assert.Equal(1, snippets);
            Assert.Equal("Quadatro\r\nHolo = howler\r\n", Woordenboek.NaarTekst());
        }

        [Fact]
        public void VanTekstVultAan()
        {
            Zet("Jansen", "Janssen");
            Zet("Ajax");
            // Comments and empty lines are skipped and "janssen" matches Janssen regardless of
            // case; 2 counts Jansen extended plus PSV added, while Ajax stays unchanged.
            int gewijzigd = Woordenboek.VanTekst("# opmerking\r\nJansen = janssen, Jansens\r\nAjax = \r\n\r\nPSV\r\n");
            Assert.Equal(2, gewijzigd);
            Assert.Equal("Jansen = Janssen, Jansens\r\nAjax\r\nPSV\r\n", Woordenboek.NaarTekst());
        }

        [Fact]
        public void ToepassenAlleenOpHeleWoorden()
        {
            Zet("Jansen", "Jans");
            Zet("Van der Berg", "van de berg");
            // Jansma and Jansé stay because only whole words match; the double space in "van de
            // berg" must still match.
            Assert.Equal("Jansen, Jansma en Jansé bij Van der Berg.",
                Woordenboek.Toepassen("jans, Jansma en Jansé bij van de  berg.", null));
        }
    }
}

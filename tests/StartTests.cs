using Xunit;

namespace SpraakNaarTekst.Tests
{
    public class StartTests
    {
        // Het programma start, opent zijn hoofdvenster en schrijft dat in het logboek.
        [Fact]
        public void ProgrammaStartMetHoofdvenster()
        {
            // The length before the start limits the checks to lines from this run.
            long begin = Proces.LogLengte;
            string venster;
            using (var p = Proces.Programma(null, out venster))
            {
                // Kill in finally keeps a failed assertion from leaving the program running.
                try
                {
                    Assert.NotEqual("", venster);
                    Assert.False(p.HasExited);
                }
                finally { p.Kill(); }
            }
            string log = Proces.Log(begin);
            Assert.Contains("Spraak naar tekst " + Versie.Tekst + " gestart.", log);
            Assert.DoesNotContain(" Fout ", log);
        }
    }
}

using System.IO;
using Xunit;

namespace SpraakNaarTekst.Tests
{
    public class BasisTests
    {
        [Fact]
        public void NieuwBestandVervangtHetOude()
        {
            string pad = Path.Combine(Path.GetTempPath(), "snt-proef-" + System.Guid.NewGuid().ToString("N"), "a.json");
            VeiligBestand.SchrijfJson(pad, new[] { 1 });
            VeiligBestand.SchrijfJson(pad, new[] { 2, 3 });
            Assert.Equal(new object[] { 2, 3 }, (object[])VeiligBestand.LeesJson(pad));
            Assert.False(File.Exists(pad + ".nieuw"));
        }
    }
}

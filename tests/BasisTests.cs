using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SpraakNaarTekst.Tests
{
    public class BasisTests
    {
        [Fact]
        public void NieuwBestandVervangtHetOude()
        {
            // A fresh folder per run; it does not exist yet, so the first write has to create it.
            string pad = Path.Combine(Path.GetTempPath(), "snt-proef-" + Guid.NewGuid().ToString("N"), "a.json");
            VeiligBestand.SchrijfJson(pad, new[] { 1 });
            VeiligBestand.SchrijfJson(pad, new[] { 2, 3 });
            Assert.Equal(new object[] { 2, 3 }, (object[])VeiligBestand.LeesJson(pad));
            // The write goes through a ".nieuw" file beside the target, which must be gone once
            // the write succeeds.
            Assert.False(File.Exists(pad + ".nieuw"));
        }

        [Fact]
        public void InstellingenBlijvenBewaardEnEenKapotBestandIsLeeg()
        {
            string bestand = Path.Combine(Mappen.Lokaal, "instellingen.json");
            Instellingen.Laden();
            Instellingen.Zet("ProefTekst", "ja");
            Instellingen.Zet("ProefGetal", 2.5);
            Instellingen.Zet("ProefVlag", true);
            Instellingen.Bewaar();
            Instellingen.Zet("ProefTekst", "nee");
            // Laden rereads the file, so the unsaved "nee" is dropped and the saved "ja" comes
            // back.
            Instellingen.Laden();
            Assert.Equal("ja", Instellingen.Tekst("ProefTekst", ""));
            Assert.Equal(2.5, Instellingen.Getal("ProefGetal", 0));
            Assert.True(Instellingen.JaNee("ProefVlag", false));
            // A text value asked for as a number gives the default.
            Assert.Equal(7, Instellingen.Getal("ProefTekst", 7));

            // Unreadable JSON leaves the settings empty, so every lookup falls back to its
            // default.
            File.WriteAllText(bestand, "{ kapot");
            Instellingen.Laden();
            Assert.Equal("std", Instellingen.Tekst("ProefTekst", "std"));
        }

        // Elke sleutel die de code vraagt, staat in beide tekstbestanden.
        [Fact]
        public void ElkeTekstsleutelStaatInBeideTalen()
        {
            string src = Path.Combine(Map.Bron, "src");
            var sleutels = new HashSet<string>();
            foreach (string f in Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories))
            {
                string code = File.ReadAllText(f);
                // Catches quoted literals that start with a listed prefix followed by an
                // upper-case letter, and the argument of T("..."). A key must end in a letter or
                // digit, so prefixes such as "KeyName_" that are joined at run time are not caught
                // here; they are added below.
                foreach (Match m in Regex.Matches(code, "\"((?:Ask|Btn|Cb|Chk|Counter|Dlg|Drive|Err|Item|Key|Lbl|Mail|Mi|Model|Msg|Num|Place|Portable|Say|Status|Title|Tour|Txt)[A-Z][A-Za-z0-9_]*[A-Za-z0-9])\"|\\bT\\(\"([A-Za-z0-9_]*[A-Za-z0-9])\""))
                    sleutels.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            }
            foreach (var k in Sneltoetsen.HoudToetsen.Concat(Sneltoetsen.VastToetsen))
                sleutels.Add("KeyName_" + k.Id);
            // If the pattern matched nothing, the check below would pass on an empty set.
            Assert.True(sleutels.Count > 200);
            foreach (string taal in new[] { "nl", "en" })
            {
                var aanwezig = new HashSet<string>(Regex.Matches(Teksten.Resource("teksten-" + taal + ".txt"), @"(?m)^\s*([A-Za-z0-9_]+)\s*=")
                    .Cast<Match>().Select(m => m.Groups[1].Value));
                Assert.Empty(sleutels.Where(k => !aanwezig.Contains(k)).Select(k => taal + ": " + k));
            }
        }

        [Fact]
        public void InvulveldRegelsDraaienOnderMono()
        {
            Assert.Equal(Invulveld.Soort.Adres, Invulveld.SoortVan("Aan", "", false));
            Assert.Equal(Invulveld.Soort.Gewoon, Invulveld.SoortVan("Aan", "", true));
            Assert.Equal(Invulveld.Soort.Zoek, Invulveld.SoortVan("", "SearchBox", false));
            Assert.Equal("14:30", Invulveld.Tijd("14.30 uur."));
            Assert.Equal("09:00", Invulveld.Tijd("negen uur"));
            Assert.Equal("21:15", Invulveld.Tijd("9:15 p.m."));
            // The address is lower-cased, loses its closing period and gets ", " because the field
            // does not end in a comma. In the next case the field does end in one, so only a space
            // is added.
            Assert.Equal(", jan@voorbeeld.nl", Invulveld.Adres("Stuur het naar Jan@Voorbeeld.nl.", "piet@x.nl"));
            Assert.Equal(" jan@voorbeeld.nl", Invulveld.Adres("jan@voorbeeld.nl", "piet@x.nl,"));
        }
    }

}

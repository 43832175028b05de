using System;
using System.Collections.Generic;
using System.IO;

namespace SpraakNaarTekst
{
    /// <summary>
    /// Een spraakmodel van Whisper.
    ///
    /// Er zijn twee plekken voor modellen, in deze volgorde gezocht:
    /// - een map Modellen naast het programma (meegeleverd),
    /// - een map Modellen in de eigen gegevens (na downloaden).
    /// </summary>
    internal class Model
    {
        /// <summary>
        /// Stored in the setting "Spraakmodel". It must be unique, because Zoek returns the first
        /// match.
        /// </summary>
        public string Id;            // in de instellingen
        public string Bestand;       // bestandsnaam
        public long Grootte;         // bytes, voor de schijfruimtecontrole
        public string Omschrijving;  // sleutel in de vertaling
    }

    internal static class Modellen
    {
        /// <summary>
        /// Het standaardmodel: large-v3-turbo q5_0.
        /// </summary>
        public const string Standaard = "large-v3-turbo-q5_0";

        // Adres waar de losse bestanden vandaan komen.
        private const string Adres = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";

        /// <summary>
        /// Een turbo-model kan niet vertalen. Bij Vertalen en zo'n model wordt
        /// daarom dit meertalige model gebruikt, zonder dat het in de
        /// instelling verandert.
        /// </summary>
        public const string VertaalId = "medium-q5_0";
        /// <summary>
        /// Null only if VertaalId is absent from Alle.
        /// </summary>
        public static Model VertaalModel { get { return Zoek(VertaalId); } }
        public static bool KanVertalen(Model m)
        {
            // Decided by name: any Id containing "turbo", in any case, cannot translate. A null
            // model also counts as unable, so Voor(true) then returns VertaalModel.
            return m != null && m.Id.IndexOf("turbo", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Dictaat wordt vertaald naar het Engels wanneer je Vertalen aanzet.
        /// Bij dicteren in het Engels staat het altijd uit.
        /// </summary>
        public static bool Vertalen
        {
            // Dictating in English overrides the setting to false without changing what is stored.
            get { return Instellingen.JaNee("Vertalen", false) && Taal != "en"; }
            set { Instellingen.Zet("Vertalen", value); Instellingen.Bewaar(); }
        }

        /// <summary>
        /// De taal waarin je dicteert. "auto" laat Whisper de taal per opname
        /// kiezen, "nl" en "en" zetten haar vast. Standaard is de taal van de
        /// interface.
        /// </summary>
        public static string Taal
        {
            get
            {
                string t = Instellingen.Tekst("Dicteertaal", "");
                // An empty or unknown stored value falls back to the interface language.
                if (t == "nl" || t == "en" || t == "auto")
                    return t;
                return Teksten.Taal;
            }
            set { Instellingen.Zet("Dicteertaal", value); Instellingen.Bewaar(); }
        }

        /// <summary>
        /// De taal voor deze opname: de ingestelde taal, of bij "auto" de taal
        /// die het model in de opname herkent.
        /// </summary>
        public static string TaalVoor(string modelPad, float[] samples)
        {
            if (Taal != "auto")
                return Taal;
            // Only in "auto" mode does this ask the recogniser for the language.
            return Herkenner.HerkenTaal(modelPad, samples);
        }

        /// <summary>
        /// Het model dat voor deze opname geladen moet zijn: het gekozen model,
        /// of bij Vertalen met een model dat niet kan vertalen het vertaalmodel.
        /// </summary>
        public static Model Voor(bool vertalen)
        {
            if (!vertalen || KanVertalen(Gekozen)) return Gekozen;
            return VertaalModel;
        }

        /// <summary>
        /// Alle modellen die het programma kent. Volgorde is de volgorde in
        /// het keuzelijstje.
        /// </summary>
        public static readonly List<Model> Alle = new List<Model> {
            new Model { Id = "large-v3-turbo", Bestand = "ggml-large-v3-turbo.bin",
                        Grootte = 1624555275, Omschrijving = "ModelTurbo" },
            new Model { Id = "large-v3-turbo-q5_0", Bestand = "ggml-large-v3-turbo-q5_0.bin",
                        Grootte = 574041195, Omschrijving = "ModelTurboSmall" },
            new Model { Id = "small", Bestand = "ggml-small.bin",
                        Grootte = 487601967, Omschrijving = "ModelSmall" },
            new Model { Id = "medium-q5_0", Bestand = "ggml-medium-q5_0.bin",
                        Grootte = 539212467, Omschrijving = "ModelMediumTranslate" }
        };

        public static readonly string MapNaastProgramma = Path.Combine(Mappen.Programma, "Modellen");
        public static readonly string MapOpComputer = Path.Combine(Mappen.Lokaal, "Modellen");

        public static Model Zoek(string id)
        {
            foreach (var m in Alle)
                if (m.Id == id) return m;
            return null;
        }

        public static Model Gekozen
        {
            // An Id no longer in Alle falls back to Standaard. Standaard must stay in Alle, or
            // this returns null.
            get { return Zoek(Instellingen.Tekst("Spraakmodel", Standaard)) ?? Zoek(Standaard); }
            // value must not be null, because its Id is stored.
            set { Instellingen.Zet("Spraakmodel", value.Id); Instellingen.Bewaar(); }
        }

        /// <summary>
        /// Pad naar het bestand als het klaarstaat, anders null. Een te kleine
        /// restant van een afgebroken download telt als niet klaar.
        /// </summary>
        public static string Pad(Model m)
        {
            // The folder next to the program is searched first, so a supplied model wins over a
            // downloaded copy.
            foreach (string map in new[] { MapNaastProgramma, MapOpComputer })
            {
                try
                {
                    string p = Path.Combine(map, m.Bestand);
                    // Files of 1,000,000 bytes or less count as an aborted leftover, not as a
                    // model.
                    if (File.Exists(p) && new FileInfo(p).Length > 1000000)
                        return p;
                }
                catch (Exception) { }
            }
            return null;
        }

        public static string Grootte(long bytes)
        {
            // Decimal units: 1624555275 gives "1.6 GB" (decimal separator from Teksten.Cultuur),
            // and 574041195 gives "574 MB".
            if (bytes >= 1000000000L)
                return (bytes / 1000000000.0).ToString("0.0", Teksten.Cultuur) + " GB";
            return Math.Round(bytes / 1000000.0).ToString("0", Teksten.Cultuur) + " MB";
        }

        public static string Url(Model m) { return Adres + m.Bestand; }
    }
}

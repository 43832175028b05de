using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace SpraakNaarTekst
{
    // Eén stuk tekst met zijn tijden.
    internal class Stuk
    {
        public TimeSpan Begin;
        public TimeSpan Eind;
        public string Tekst = "";
    }

    // Spraakherkenning met Whisper (Whisper.net). Het model blijft geladen tussen de
    // opnamen; een ander model wordt pas geladen als erom gevraagd wordt. Dicteren,
    // de mapbewaker en het uitschrijfvenster werken elk op een eigen draad: het model
    // wordt door één tegelijk gebruikt.
    internal static class Herkenner
    {
        private static readonly object slot = new object();
        private static WhisperFactory fabriek;
        private static string geladen;
        private static bool bibliotheekGekozen;

        // Korte dictaten passen in één venster van Whisper (30 seconden).
        private const int KortSamples = 30 * 16000;

        public static string Uitschrijven(string modelPad, float[] samples, string taal, string prompt,
            Action<int> voortgang, bool? snel, bool vertalen)
        {
            // Snel: één stuk, zonder voorgaande tekst, en de gretige zoekwijze in plaats
            // van de bundelzoektocht. Alleen voor korte dictaten.
            bool kort = (snel ?? Instellingen.JaNee("SnelUitschrijven", true)) && samples.Length <= KortSamples;
            var tekst = new StringBuilder();
            Verwerk(modelPad, samples, taal, prompt, voortgang, kort, vertalen, delegate (SegmentData s) { tekst.Append(s.Text); });
            return tekst.ToString().Trim();
        }

        public static List<Stuk> UitschrijvenMetTijden(string modelPad, float[] samples, string taal, string prompt,
            Action<int> voortgang, TimeSpan begin, bool vertalen)
        {
            var stukken = new List<Stuk>();
            Verwerk(modelPad, samples, taal, prompt, voortgang, false, vertalen, delegate (SegmentData s)
            {
                stukken.Add(new Stuk { Begin = begin + s.Start, Eind = begin + s.End, Tekst = s.Text.Trim() });
            });
            return stukken;
        }

        // De taal die het model in de opname hoort ("nl", "en", ...).
        public static string HerkenTaal(string modelPad, float[] samples)
        {
            lock (slot)
            {
                Laad(modelPad);
                using (WhisperProcessor p = fabriek.CreateBuilder().WithLanguage("auto").Build())
                {
                    string taal = p.DetectLanguage(samples);
                    Logboek.Info("Herkenner", "Herkende taal: " + taal);
                    return taal;
                }
            }
        }

        // Zonder slot: het venster dat dit vraagt, wacht niet op een opname die bezig is.
        public static bool IsGeladen(string pad)
        {
            return fabriek != null && string.Equals(geladen, pad, StringComparison.OrdinalIgnoreCase);
        }

        // Het model loslaten, zodat het bestand verwijderd kan worden.
        public static void Vrijgeven()
        {
            lock (slot)
            {
                if (fabriek == null) return;
                fabriek.Dispose();
                fabriek = null;
                geladen = null;
                Logboek.Info("Herkenner", "Model vrijgegeven.");
            }
        }

        // PCM van 16 bits (little-endian) naar samples tussen -1 en 1.
        public static float[] NaarFloat(byte[] pcm16)
        {
            var uit = new float[pcm16.Length / 2];
            for (int i = 0; i < uit.Length; i++)
                uit[i] = (short)(pcm16[i * 2] | (pcm16[i * 2 + 1] << 8)) / 32768f;
            return uit;
        }

        private static void Verwerk(string modelPad, float[] samples, string taal, string prompt,
            Action<int> voortgang, bool snel, bool vertalen, OnSegmentEventHandler stuk)
        {
            lock (slot)
            {
                Laad(modelPad);
                // "auto" of geen taal: Whisper kiest zelf.
                WhisperProcessorBuilder b = fabriek.CreateBuilder()
                    .WithLanguage(string.IsNullOrEmpty(taal) ? "auto" : taal)
                    .WithSegmentEventHandler(stuk);
                if (!string.IsNullOrEmpty(prompt)) b.WithPrompt(prompt);
                if (vertalen) b.WithTranslate();
                if (voortgang != null) b.WithProgressHandler(delegate (int procent) { voortgang(procent); });
                if (snel)
                {
                    b.WithNoContext().WithSingleSegment();
                    b.WithGreedySamplingStrategy();
                }
                else
                    b.WithBeamSearchSamplingStrategy();
                using (WhisperProcessor p = b.Build())
                    p.Process(samples);
            }
        }

        // Laadt het model als het nog niet geladen is; een ander model gaat eerst weg.
        private static void Laad(string pad)
        {
            if (fabriek != null && string.Equals(geladen, pad, StringComparison.OrdinalIgnoreCase)) return;
            Vrijgeven();
            bool videokaart = Instellingen.JaNee("Videokaart", true);
            // De keuze van de bibliotheek geldt vanaf de eerste keer laden voor het hele programma.
            if (!bibliotheekGekozen)
            {
                RuntimeOptions.RuntimeLibraryOrder = videokaart
                    ? new List<RuntimeLibrary> { RuntimeLibrary.Cuda, RuntimeLibrary.Cuda12, RuntimeLibrary.Vulkan, RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx }
                    : new List<RuntimeLibrary> { RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx };
                bibliotheekGekozen = true;
            }
            fabriek = WhisperFactory.FromPath(pad, new WhisperFactoryOptions { UseGpu = videokaart });
            geladen = pad;
            Logboek.Info("Herkenner", "Model geladen: " + Path.GetFileName(pad) + " (" + RuntimeOptions.LoadedLibrary + ").");
        }
    }
}

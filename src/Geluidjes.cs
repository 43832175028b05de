/*
 * Builds short beep sequences in memory as 16 kHz mono WAV data and plays them. Each kind of sound
 * has its own tone pattern and, unless forced, its own on/off setting. Speel goes through Klank,
 * which checks the setting and picks the frequencies. Tonen then renders the samples, and
 * Opname.Wav adds the header.
 */
using System;
using System.IO;
using System.Media;

namespace SpraakNaarTekst
{
    internal enum Geluid { Start, Stop, Fout, Klaar, Vast, Weg }

    // Korte toontjes, hier gemaakt en als WAV afgespeeld.
    internal static class Geluidjes
    {
        private const int Rate = 16000;
        private static SoundPlayer speler;   // blijft bestaan zolang hij speelt

        public static void Speel(Geluid geluid, bool altijd)
        {
            byte[] wav = Klank(geluid, altijd);
            if (wav != null)
                SpeelWav(wav);
        }

        public static void SpeelWav(byte[] wav)
        {
            speler = new SoundPlayer(new MemoryStream(wav));
            // Play does not wait for the sound to finish.
            speler.Play();
        }

        // De WAV van een geluid, of null als de instelling ervan uit staat.
        internal static byte[] Klank(Geluid geluid, bool altijd)
        {
            // A setting that was never saved counts as on. With altijd set, the check is skipped
            // and the sound is returned even when switched off.
            if (!altijd && !Instellingen.JaNee(Instelling(geluid), true))
                return null;
            switch (geluid)
            {
                case Geluid.Start: return Tonen(660, 880);
                case Geluid.Stop: return Tonen(880, 660);
                case Geluid.Fout: return Tonen(330, 220, 220);
                case Geluid.Klaar: return Tonen(660, 880, 1320);
                case Geluid.Vast: return Tonen(990, 0, 990);
                default: return Tonen(1320, 440);   // Weg
            }
        }

        private static string Instelling(Geluid geluid)
        {
            // Start and Stop share one setting. Fout has no case of its own and falls to the
            // default, GeluidFout.
            switch (geluid)
            {
                case Geluid.Start:
                case Geluid.Stop: return "GeluidStartStop";
                case Geluid.Vast: return "GeluidVast";
                case Geluid.Klaar: return "GeluidKlaar";
                case Geluid.Weg: return "GeluidWeg";
                default: return "GeluidFout";
            }
        }

        // Toontjes van 90 ms achter elkaar (0 is stilte), zacht in- en uitgezet.
        private static byte[] Tonen(params int[] hertz)
        {
            // At 16000 Hz each tone is 1440 samples (90 ms) and each fade is 160 samples (10 ms).
            // Tonen(660, 880) therefore gives 2 × 1440 × 2 = 5760 bytes of PCM.
            int n = Rate * 90 / 1000, zacht = Rate * 10 / 1000;
            byte[] pcm = new byte[hertz.Length * n * 2];
            for (int t = 0; t < hertz.Length; t++)
                for (int i = 0; i < n; i++)
                {
                    // Volume is 30% of full scale. It rises linearly over the first 160 samples of
                    // a tone and falls over the last 160. A frequency of 0 makes the sine zero,
                    // which gives the silence.
                    double sterkte = 0.3 * Math.Min(1.0, Math.Min(i, n - 1 - i) / (double)zacht);
                    short s = (short)(32767 * sterkte * Math.Sin(2 * Math.PI * hertz[t] * i / Rate));
                    int plek = (t * n + i) * 2;
                    // The low byte is written first: 16-bit little-endian, as the WAV header
                    // declares.
                    pcm[plek] = (byte)s;
                    pcm[plek + 1] = (byte)(s >> 8);
                }
            return Opname.Wav(pcm, Rate);
        }
    }
}

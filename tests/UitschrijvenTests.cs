using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SpraakNaarTekst.Tests
{
    public class WavTests
    {
        // Elk soort WAV wordt 16 kHz mono: een toon van 440 Hz op halve sterkte in het eerste
        // kanaal (de andere stil, dus gemiddeld een kwart) komt er zo weer uit.
        [Theory]
        [InlineData(16000, 1, 16, false, false)]
        [InlineData(8000, 1, 8, false, false)]
        [InlineData(48000, 2, 24, false, false)]
        [InlineData(44100, 2, 32, true, false)]
        [InlineData(22050, 3, 32, false, true)]
        public void ElkeWavWordt16kMono(int rate, int kanalen, int bits, bool drijvend, bool uitgebreid)
        {
            // Only channel 0 carries the tone, so downmixing divides its amplitude by the channel
            // count.
            string pad = Proef.Wav(rate, kanalen, bits, drijvend, uitgebreid, (k, t) => k == 0 ? 0.5 * Math.Sin(2 * Math.PI * 440 * t) : 0);
            float[] uit = FFmpeg.Lees16kMono(pad, false);
            // One second should give 16000 samples; resampling may lose a few at the end.
            Assert.InRange(uit.Length, 15990, 16000);
            // With three channels the expected amplitude is 0.5 / 3, about 0.167.
            double verwacht = kanalen == 1 ? 0.5 : 0.5 / kanalen;
            // The first and last 2000 samples (0.125 s) are skipped because of resampler edges;
            // 0.01 tolerance also covers 8-bit steps of 1/127, about 0.008.
            for (int i = 2000; i < 14000; i += 7)
                Assert.InRange(uit[i] - verwacht * Math.Sin(2 * Math.PI * 440 * i / 16000.0), -0.01, 0.01);
        }

        // Boven 8 kHz kan 16 kHz niets weergeven: zo'n toon mag niet als een lagere terugkomen.
        [Fact]
        public void HogeTonenVouwenNietTerug()
        {
            // 12 kHz lies above the 8 kHz limit of a 16 kHz signal.
            string pad = Proef.Wav(48000, 1, 16, false, false, (k, t) => 0.5 * Math.Sin(2 * Math.PI * 12000 * t));
            float[] uit = FFmpeg.Lees16kMono(pad, false);
            // The first 100 samples are skipped for the filter's edge at the start.
            Assert.True(uit.Skip(100).Take(15800).All(s => Math.Abs(s) < 0.01));
        }
    }

    // De instellingen zijn gedeeld; de opnametests zetten ze ook.
    [Collection("Microfoon")]
    public class RuisfilterKeuzeTests
    {
        [Fact]
        public void RecorderfilterViaFfmpegAndersHetEigenRuisfilter()
        {
            // Zachte ruis met een Zoom-kop in het bestand.
            var toeval = new Random(1);
            // A fixed seed makes the noise, within ±0.005, identical on every run.
            string pad = Proef.Wav(16000, 1, 16, false, false, (k, t) => 0.01 * (toeval.NextDouble() - 0.5));
            // The marker is appended after the audio data; detection must find it in the file
            // contents.
            File.AppendAllText(pad, "ZOOM H6");
            // Read without any filter, as the reference for both branches.
            float[] kaal = FFmpeg.Lees16kMono(pad, false);
            try
            {
                Instellingen.Zet("RecorderHerkennen", false);
                Assert.Null(FFmpeg.RecorderFilter(pad));
                float[] eigen = FFmpeg.Lees16kMono(pad, true);
                // With detection off, the filtered read must equal the own noise filter on the raw
                // samples, and that filter must change something.
                Assert.Equal(Ruisfilter.Toepassen(kaal), eigen);
                Assert.NotEqual(kaal, eigen);

                Instellingen.Zet("RecorderHerkennen", true);
                Assert.Equal(Recorder.Filter("zoom"), FFmpeg.RecorderFilter(pad));
                float[] gefilterd = FFmpeg.Lees16kMono(pad, true);
                // A recorder filter through ffmpeg may change the length slightly, so this range
                // is wider than in the WAV tests.
                Assert.InRange(gefilterd.Length, 15900, 16100);
                Assert.NotEqual(kaal, gefilterd);
            }
            finally
            {
                // Reset to true, since other classes in the same collection share these settings.
                Instellingen.Zet("RecorderHerkennen", true);
            }
        }
    }

    [Collection("Woordenboek")]
    public class HerkennerTests
    {
        // Het eerste woord dat het model hoort, staat als verhaspeling in het woordenboek; de
        // nabewerking schrijft daarna de postcode in het woord goed.
        [Fact]
        public void WoordenboekEnNabewerkingOpWatWhisperHoort()
        {
            // Emptied so only this one word can influence the transcription.
            Woordenboek.Woorden.Clear();
            var woord = new Woord { Tekst = "Quadatro 3511ab", InPlaatsVan = new List<string> { "niets" } };
            Woordenboek.Woorden.Add(woord);
            try
            {
                float[] samples = Proef.Spraak();
                string eerst = Woordenboek.Uitschrijven(Proef.Model, samples, null, false, "nl");
                // The model has random weights, so whatever first word it produces is taken as the
                // misheard form.
                string gehoord = eerst.Split(' ')[0].Trim('.', ',', '!', '?');
                Assert.NotEqual("", gehoord);
                // De hint in de prompt blijft gelijk: alleen "in plaats van" verandert.
                woord.InPlaatsVan = new List<string> { gehoord };
                string daarna = Woordenboek.Uitschrijven(Proef.Model, samples, null, false, "nl");
                Assert.StartsWith("Quadatro 3511 AB", daarna);
                // A space is appended on both sides so the heard word is also caught at the end,
                // while longer words containing it are not.
                Assert.DoesNotContain(gehoord + " ", daarna + " ", StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                Woordenboek.Woorden.Clear();
            }
        }

        [Fact]
        public void TaalVoorMetAutoVraagtHetModel()
        {
            string model = Proef.Model;
            float[] samples = Proef.Spraak();
            try
            {
                Instellingen.Zet("Dicteertaal", "en");
                // With a fixed language no model or samples are needed, so both may be null.
                Assert.Equal("en", Modellen.TaalVoor(null, null));
                Instellingen.Zet("Dicteertaal", "auto");
                string taal = Modellen.TaalVoor(model, samples);
                Assert.Matches("^[a-z]{2,3}$", taal);
                Assert.Equal(Herkenner.HerkenTaal(model, samples), taal);
            }
            finally
            {
                Instellingen.Zet("Dicteertaal", "");
            }
        }
    }

    public class TestopdrachtTests
    {
        // Het programma zelf, zoals de README het aanroept.
        [Fact]
        public void TestUitschrijvenSchrijftDeTekstOfDeFout()
        {
            string map = Path.Combine(Path.GetTempPath(), "snt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(map);
            string wav = Path.Combine(map, "spraak.wav");
            File.WriteAllBytes(wav, Opname.Wav(Proef.Pcm(Proef.Spraak()), 16000));
            string uit = Path.Combine(map, "uit.txt");

            Assert.Equal(0, Start(wav, uit));
            string tekst = File.ReadAllText(uit);
            Assert.NotEqual("", tekst.Trim());
            Assert.DoesNotContain("FOUT", tekst);

            // Een MP3 gaat door ffmpeg.exe naast het programma.
            string mp3 = Path.Combine(map, "spraak.mp3");
            Proces.Draai("ffmpeg", "-v error -i \"" + wav + "\" \"" + mp3 + "\"", 30000);
            Assert.Equal(0, Start(mp3, uit));
            Assert.DoesNotContain("FOUT", File.ReadAllText(uit));

            // A missing file gives exit code 1, with the exception type written after "FOUT: "
            // into the output file.
            Assert.Equal(1, Start(Path.Combine(map, "weg.wav"), uit));
            Assert.StartsWith("FOUT: System.IO.FileNotFoundException", File.ReadAllText(uit));
        }

        private static int Start(string geluid, string uit)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Spraak naar tekst.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" --test-uitschrijven \"" + geluid + "\" \"" + Proef.Model + "\" nl \"" + uit + "\"")
            { UseShellExecute = false, RedirectStandardError = true };
            using (Process p = Process.Start(info))
            {
                // Standard error is drained before waiting so a full pipe cannot hang the child.
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }

    internal static class Proef
    {
        // Een klein model met willekeurige gewichten (stubs/maak-model.py) onder de naam van het
        // gekozen model in de eigen modelmap, zoals het programma het zoekt; één keer per testrun.
        public static string Model
        {
            get
            {
                // The lock keeps parallel test classes from generating the model twice; after the
                // first time, the file check returns at once.
                lock (typeof(Proef))
                {
                    string pad = Path.Combine(Modellen.MapOpComputer, Modellen.Gekozen.Bestand);
                    if (File.Exists(pad)) return pad;
                    Directory.CreateDirectory(Modellen.MapOpComputer);
                    // The script's output is ignored; only the resulting file is checked.
                    Proces.Draai("python3", "\"" + Path.Combine(Map.Bron, "stubs", "maak-model.py") + "\" \"" + pad + "\"", 60000);
                    Assert.True(File.Exists(pad));
                    return pad;
                }
            }
        }

        // Twee seconden met een klank die van toonhoogte verandert.
        public static float[] Spraak()
        {
            var s = new float[32000];
            for (int i = 0; i < s.Length; i++)
            {
                double t = i / 16000.0;
                // Instantaneous frequency is 150 + 200t, so 150 Hz rising to 550 Hz; the envelope
                // sin(3πt) drops to zero every third of a second.
                s[i] = (float)(0.3 * Math.Sin(2 * Math.PI * (150 + 100 * t) * t) * Math.Sin(Math.PI * t * 3));
            }
            return s;
        }

        public static byte[] Pcm(float[] samples)
        {
            var pcm = new byte[samples.Length * 2];
            for (int i = 0; i < samples.Length; i++)
            {
                // 16-bit little-endian, low byte first; samples must stay within ±1, e.g. 0.3
                // becomes 9830.
                short v = (short)(samples[i] * 32767);
                pcm[i * 2] = (byte)v;
                pcm[i * 2 + 1] = (byte)(v >> 8);
            }
            return pcm;
        }

        // Eén seconde WAV; kanaal k op tijd t krijgt toon(k, t).
        public static string Wav(int rate, int kanalen, int bits, bool drijvend, bool uitgebreid, Func<int, double, double> toon)
        {
            var data = new MemoryStream();
            var d = new BinaryWriter(data);
            // Interleaved: all channels of one sample before the next sample.
            for (int i = 0; i < rate; i++)
                for (int k = 0; k < kanalen; k++)
                {
                    double v = toon(k, (double)i / rate);
                    // 8-bit PCM is unsigned around 128; 24-bit is written as the low byte followed
                    // by the upper 16 bits.
                    if (drijvend) d.Write((float)v);
                    else if (bits == 8) d.Write((byte)(128 + Math.Round(v * 127)));
                    else if (bits == 16) d.Write((short)Math.Round(v * 32767));
                    else if (bits == 24) { int x = (int)Math.Round(v * 8388607); d.Write((byte)x); d.Write((short)(x >> 8)); }
                    else d.Write((int)Math.Round(v * 2147483647));
                }
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // RIFF size is "WAVE" (4) plus fmt header (8) and body (16 or 40) plus data header (8)
            // and data; one second of 16 kHz mono 16-bit gives 4 + 8 + 16 + 8 + 32000 = 32036.
            w.Write((int)(4 + 8 + (uitgebreid ? 40 : 16) + 8 + data.Length));
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(uitgebreid ? 40 : 16);
            // 0xFFFE is the extensible format; 3 is IEEE float and 1 is integer PCM.
            w.Write((short)(uitgebreid ? 0xFFFE : drijvend ? 3 : 1));
            w.Write((short)kanalen);
            w.Write(rate);
            // Bytes per second, e.g. 48000 × 2 × 24 / 8 = 288000.
            w.Write(rate * kanalen * bits / 8);
            w.Write((short)(kanalen * bits / 8));
            w.Write((short)bits);
            if (uitgebreid)
            {
                // The 22-byte extension holds the valid bits, a zero channel mask and the
                // subformat, which starts with the same 1 or 3 code.
                w.Write((short)22);
                w.Write((short)bits);
                w.Write(0);
                w.Write((short)(drijvend ? 3 : 1));
                w.Write(new byte[] { 0, 0, 0, 0, 0x10, 0, 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71 });
            }
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write((int)data.Length);
            w.Write(data.ToArray());
            string pad = Path.Combine(Path.GetTempPath(), "snt-wav-" + Guid.NewGuid().ToString("N") + ".wav");
            File.WriteAllBytes(pad, m.ToArray());
            return pad;
        }
    }
}

/*
 * Tests recording through the replacement microphone driver, the error path when no device exists,
 * the WAV header layout, and which notification sounds each setting silences. The recording test
 * feeds a known PCM file in through an environment variable and compares what comes back in real
 * time with that file.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace SpraakNaarTekst.Tests
{
    // Via de winmm-vervanger (stubs/native/winmm.c); de omgevingsvariabelen gelden voor het
    // hele proces, dus tests die de microfoon gebruiken horen in deze verzameling.
    [Collection("Microfoon")]
    public class OpnameTests
    {
        [Fact]
        public void NeemtHetBestandVanDeMicrofoonOpInEchteTijd()
        {
            // twee seconden: een halve seconde stilte, dan een toon op halve sterkte
            byte[] pcm = new byte[64000];
            // Samples 8000 to 31999 carry the tone, which at 16000 Hz is 0.5 s to 2 s. Amplitude
            // 16384 is half of 32768, so the peak should read about 0.5.
            for (int i = 8000; i < 32000; i++)
            {
                short s = (short)(16384 * Math.Sin(i / 5.0));
                // Each 16-bit sample is stored low byte first, as WAV PCM expects.
                pcm[i * 2] = (byte)s;
                pcm[i * 2 + 1] = (byte)(s >> 8);
            }
            string wav = Path.Combine(Path.GetTempPath(), "snt-mic-" + Guid.NewGuid().ToString("N") + ".wav");
            File.WriteAllBytes(wav, Opname.Wav(pcm, 16000));
            Environment.SetEnvironmentVariable("SNT_MICROFOON_WAV", wav);
            try
            {
                Assert.Equal("Vervanger-microfoon", Microfoons.InGebruik().Naam);
                var opname = new Opname();
                opname.Start("");
                Thread.Sleep(300);
                // After 300 ms only part of the silent first half second has arrived, so the peak
                // is still zero. By about one second the tone has begun.
                Assert.Equal(0, opname.MaxPiek);
                Thread.Sleep(700);
                double tijdens = opname.MaxPiek;
                byte[] op = opname.Stop();

                Assert.True(opname.Gestart);
                Assert.Equal("", opname.Fout);
                Assert.InRange(tijdens, 0.45, 0.51);
                Assert.InRange(op.Length, 30000, 44000);   // in tempo: een seconde is 32000 bytes
                // Even length means only whole samples come back. Matching the start of the source
                // shows the recording begins at sample zero with nothing dropped or reordered.
                Assert.Equal(0, op.Length % 2);
                Assert.Equal(new ArraySegment<byte>(pcm, 0, op.Length), new ArraySegment<byte>(op));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SNT_MICROFOON_WAV", null);
                File.Delete(wav);
            }
        }

        [Fact]
        public void ZonderMicrofoonZegtOpnameWatErMisging()
        {
            // With this variable set the device list is empty, so Start fails without throwing and
            // keeps the error code in Fout.
            Environment.SetEnvironmentVariable("SNT_GEEN_MICROFOON", "1");
            try
            {
                Assert.Empty(Microfoons.Lijst());
                Assert.Null(Microfoons.InGebruik());
                var opname = new Opname();
                opname.Start("");
                Assert.Empty(opname.Stop());
                Assert.False(opname.Gestart);
                Assert.Equal("MMSYSERR_BADDEVICEID", opname.Fout);
                Assert.Equal(string.Format(Teksten.T("MsgMicError"), "MMSYSERR_BADDEVICEID"), MicrofoonTest.FoutTekst(opname));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SNT_GEEN_MICROFOON", null);
            }
        }

        [Fact]
        public void WavHeeftDeKopVanPcmMono16Bits()
        {
            // Four data bytes give a 48-byte file: a 44-byte header followed by the data.
            byte[] wav = Opname.Wav(new byte[] { 1, 2, 3, 4 }, 16000);
            var r = new BinaryReader(new MemoryStream(wav));
            Assert.Equal("RIFF", new string(r.ReadChars(4)));
            Assert.Equal(wav.Length - 8, r.ReadInt32());
            Assert.Equal("WAVEfmt ", new string(r.ReadChars(8)));
            Assert.Equal(16, r.ReadInt32());
            Assert.Equal(1, r.ReadInt16());          // PCM
            Assert.Equal(1, r.ReadInt16());          // mono
            Assert.Equal(16000, r.ReadInt32());
            Assert.Equal(32000, r.ReadInt32());      // bytes per seconde
            // Block size 2 is one channel times two bytes per sample.
            Assert.Equal(2, r.ReadInt16());
            Assert.Equal(16, r.ReadInt16());
            Assert.Equal("data", new string(r.ReadChars(4)));
            Assert.Equal(4, r.ReadInt32());
            // Asking for 10 bytes when only 4 remain returns just those 4, so this also proves
            // nothing follows the data.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, r.ReadBytes(10));
        }
    }

    /// <summary>
    /// Checks, one setting at a time, that switching a setting off mutes exactly its own sounds.
    /// Start and Stop share a single setting.
    /// </summary>
    public class GeluidjesTests
    {
        [Fact]
        public void ElkGeluidKlinktAlleenAlsZijnInstellingAanStaat()
        {
            string[] instellingen = { "GeluidStartStop", "GeluidVast", "GeluidKlaar", "GeluidWeg", "GeluidFout" };
            Geluid[][] geluiden = { new[] { Geluid.Start, Geluid.Stop }, new[] { Geluid.Vast },
                new[] { Geluid.Klaar }, new[] { Geluid.Weg }, new[] { Geluid.Fout } };
            try
            {
                for (int i = 0; i < instellingen.Length; i++)
                {
                    // Only one setting is off at a time: it is switched back on before the next
                    // one, and the finally block leaves all five on.
                    Instellingen.Zet(instellingen[i], false);
                    foreach (Geluid g in (Geluid[])Enum.GetValues(typeof(Geluid)))
                    {
                        bool hoortErBij = Array.IndexOf(geluiden[i], g) >= 0;
                        // With false, Klank returns null exactly for the sounds of the disabled
                        // setting; with true, every sound is returned anyway.
                        Assert.Equal(hoortErBij, Geluidjes.Klank(g, false) == null);
                        Assert.NotNull(Geluidjes.Klank(g, true));
                    }
                    Instellingen.Zet(instellingen[i], true);
                }
            }
            finally
            {
                foreach (string k in instellingen) Instellingen.Zet(k, true);
            }
        }
    }
}

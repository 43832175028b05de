// Vervanger voor de loopback-recorder van Jaaps Audio Editor (dezelfde maker),
// die hier niet te krijgen is. Alleen de leden die het programma aanroept.
// Het "computergeluid" is hier het geluid van het WAV-bestand (16-bit PCM) dat
// de omgevingsvariabele SNT_COMPUTERGELUID_WAV noemt, in echte tijd en daarna
// stilte; zonder die variabele alleen stilte. procesId (het proces waarvan het
// geluid niet mee moet) en apparaat doen hier niets.
using System;
using System.IO;
using System.Threading;

public class JaeLoopback
{
    public volatile bool Running;
    public volatile bool Started;
    public string Error = "";
    public double Seconds;
    public double MaxPeak;

    private readonly object slot = new object();
    private Thread draad;
    private volatile bool stoppen;
    private double piek;

    public void Start(string bestand, int rate, int kanalen, int procesId, int apparaat)
    {
        Running = true;
        draad = new Thread(() => Neem(bestand, rate, kanalen)) { IsBackground = true };
        draad.Start();
    }

    // Stopt en maakt de WAV-kop af.
    public void Stop()
    {
        stoppen = true;
        if (draad != null) draad.Join();
    }

    // De piek sinds de vorige aanroep (0..1).
    public double TakePeak()
    {
        lock (slot)
        {
            double p = piek;
            piek = 0;
            return p;
        }
    }

    private void Neem(string bestand, int rate, int kanalen)
    {
        try
        {
            float[] bron = Bron(rate);
            using (FileStream uit = new FileStream(bestand, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                BinaryWriter w = new BinaryWriter(uit);
                Kop(w, rate, kanalen, 0);
                w.Flush();
                Started = true;
                DateTime begin = DateTime.UtcNow;
                long gedaan = 0;
                while (!stoppen)
                {
                    Thread.Sleep(50);
                    long tot = (long)((DateTime.UtcNow - begin).TotalSeconds * rate);
                    double blokPiek = 0;
                    for (; gedaan < tot; gedaan++)
                    {
                        float s = gedaan < bron.Length ? bron[gedaan] : 0f;
                        short v = (short)Math.Max(-32768, Math.Min(32767, Math.Round(s * 32767.0)));
                        for (int k = 0; k < kanalen; k++) w.Write(v);
                        blokPiek = Math.Max(blokPiek, Math.Abs(v / 32768.0));
                    }
                    lock (slot)
                    {
                        piek = Math.Max(piek, blokPiek);
                        MaxPeak = Math.Max(MaxPeak, blokPiek);
                    }
                    Seconds = (double)gedaan / rate;
                }
                w.Flush();
                uit.Position = 0;
                Kop(w, rate, kanalen, gedaan * kanalen * 2);
                w.Flush();
            }
        }
        catch (Exception e)
        {
            Error = e.Message;
        }
        Running = false;
    }

    private static void Kop(BinaryWriter w, int rate, int kanalen, long data)
    {
        w.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
        w.Write((int)(36 + data));
        w.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E', (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
        w.Write(16);
        w.Write((short)1);
        w.Write((short)kanalen);
        w.Write(rate);
        w.Write(rate * kanalen * 2);
        w.Write((short)(kanalen * 2));
        w.Write((short)16);
        w.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
        w.Write((int)data);
    }

    // Het geluid van het bestand uit de omgevingsvariabele, mono op deze rate.
    private static float[] Bron(int rate)
    {
        string pad = Environment.GetEnvironmentVariable("SNT_COMPUTERGELUID_WAV");
        if (string.IsNullOrEmpty(pad)) return new float[0];
        byte[] b = File.ReadAllBytes(pad);
        int kanalen = 1, bronRate = rate, bits = 16, pos = 12;
        while (pos + 8 <= b.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
            int lengte = BitConverter.ToInt32(b, pos + 4);
            if (id == "fmt ")
            {
                kanalen = BitConverter.ToInt16(b, pos + 10);
                bronRate = BitConverter.ToInt32(b, pos + 12);
                bits = BitConverter.ToInt16(b, pos + 22);
            }
            else if (id == "data")
            {
                if (bits != 16) throw new InvalidDataException("Alleen 16-bit PCM: " + pad);
                // espeak-ng en ffmpeg via een pijp laten de lengte soms open
                if (lengte <= 0 || pos + 8 + lengte > b.Length) lengte = b.Length - pos - 8;
                int frames = lengte / (2 * kanalen);
                float[] mono = new float[frames];
                for (int i = 0; i < frames; i++)
                {
                    double som = 0;
                    for (int k = 0; k < kanalen; k++) som += BitConverter.ToInt16(b, pos + 8 + (i * kanalen + k) * 2);
                    mono[i] = (float)(som / kanalen / 32768.0);
                }
                // lineair naar de gevraagde rate
                float[] uit = new float[(long)frames * rate / bronRate];
                for (int i = 0; i < uit.Length; i++)
                {
                    double x = (double)i * bronRate / rate;
                    int j = (int)x;
                    double f = x - j;
                    uit[i] = (float)(mono[j] * (1 - f) + (j + 1 < frames ? mono[j + 1] : 0) * f);
                }
                return uit;
            }
            pos += 8 + lengte + (lengte & 1);
        }
        throw new InvalidDataException("Geen WAV-bestand: " + pad);
    }
}

/*
 * Holds the program's entry point and a few static helpers that other code calls. Main either runs
 * a windowless test transcription, which reads audio through FFmpeg, sends it to Herkenner and
 * writes the text to a file, or starts the normal desktop app. For the normal app it sets up error
 * logging, texts, settings and theme, then runs the main window until it closes. Onderdelen lists
 * required libraries that are absent, and Versie reads the assembly version. Recorder guesses the
 * recording device from text in an audio file and picks an ffmpeg filter for it, while Ruisfilter
 * cleans up a 16 kHz float signal in memory.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    internal static class Program
    {
        // Gezet met --proefstart.
        public static bool ProefStart;

        // Gezet als het programma mag sluiten zonder nog iets te vragen.
        public static bool SluitZonderVraag;

        [STAThread]
        static int Main(string[] args)
        {
            // Test zonder programmavenster: zet een geluidsbestand om via
            // Whisper en schrijft de uitkomst naar een bestand.
            // Argumenten: --test-uitschrijven geluid model taal uit.txt
            // [vertalen|volledig]
            if (args.Length >= 5 && args[0] == "--test-uitschrijven")
                return TestUitschrijven(args);

            // The flag may appear at any position in the arguments, not only first.
            ProefStart = Array.IndexOf(args, "--proefstart") >= 0;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // This must run before any window is created; together with the handler below, an
            // exception on the UI thread is logged and the app keeps running instead of ending.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Logboek.Fout("Onverwacht", e.Exception);

            Teksten.Laden();
            // Na de instellingen de teksten opnieuw laden, zodat de gekozen
            // taal geldt.
            Instellingen.Laden();
            Teksten.Laden();
            // De donkere modus volgt Windows.
            Thema.Volg();

            Logboek.Info("Opstart", "Spraak naar tekst " + Versie.Tekst + " gestart.");
            // Application.Run blocks until the main window closes; the using block then disposes
            // it before the shutdown is logged.
            using (var venster = new HoofdVenster())
                Application.Run(venster);
            Logboek.Info("Afsluiten", "Programma afgesloten.");
            return 0;
        }

        /// <summary>
        /// Arguments are audio path, model, language and output path at indexes 1 to 4, with an
        /// optional mode at index 5. The output file always gets either the result or "FOUT: " plus
        /// the exception, and the exit code is 0 or 1, so a caller can check both.
        /// </summary>
        static int TestUitschrijven(string[] args)
        {
            try
            {
                // Only the texts are loaded here; settings and theme are not.
                Teksten.Laden();
                Logboek.Info("Test", "Begin: " + string.Join(" | ", args));
                float[] wav = FFmpeg.Lees16kMono(args[1], false);
                Logboek.Info("Test", "WAV gelezen: " + wav.Length + " samples.");
                // Traced: with "vertalen", vaartaal is true and the flag before it is true; with
                // "volledig", that flag is false; with no sixth argument, they are true and false.
                bool vertaal = args.Length > 5 && args[5] == "vertalen";
                string uit = Herkenner.Uitschrijven(args[2], wav, args[3], null, null, args.Length <= 5 || args[5] != "volledig", vertaal);
                Logboek.Info("Test", "Uitkomst: " + uit);
                // UTF8Encoding(false) writes no byte order mark.
                System.IO.File.WriteAllText(args[4], uit, new System.Text.UTF8Encoding(false));
                return 0;
            }
            catch (Exception x)
            {
                Logboek.Fout("Test", x);
                System.IO.File.WriteAllText(args[4], "FOUT: " + x, new System.Text.UTF8Encoding(false));
                return 1;
            }
        }
    }

    // Controleert of de bibliotheken die het programma nodig heeft naast
    // het programma staan.
    internal static class Onderdelen
    {
        private static readonly string[] Nodig =
        {
            "Whisper.net.dll",
            "System.Memory.dll",
            "System.Buffers.dll",
            "System.Numerics.Vectors.dll",
            "System.Runtime.CompilerServices.Unsafe.dll",
            "System.Threading.Tasks.Extensions.dll",
            "Microsoft.Bcl.AsyncInterfaces.dll"
        };

        /// <summary>
        /// Returns an empty list when everything is present; otherwise the missing DLL names, plus
        /// "runtimes" when that folder is absent. Only the folder's existence is checked.
        /// </summary>
        public static System.Collections.Generic.List<string> Ontbrekend()
        {
            var mist = new System.Collections.Generic.List<string>();
            foreach (string bestand in Nodig)
                if (System.IO.File.Exists(System.IO.Path.Combine(Mappen.Programma, bestand)) == false)
                    mist.Add(bestand);

            if (System.IO.Directory.Exists(System.IO.Path.Combine(Mappen.Programma, "runtimes")) == false)
                mist.Add("runtimes");

            return mist;
        }
    }

    // Het versienummer van het programma.
    internal static class Versie
    {
        public static string Tekst
        {
            // Assembly versions have four parts, so this is a four-part dotted string.
            get { return typeof(Program).Assembly.GetName().Version.ToString(); }
        }
    }

    // Herkent met welke recorder een opname is gemaakt, aan tekst in het
    // begin en het einde van het bestand.
    internal static class Recorder
    {
        /// <summary>
        /// Returns "zoom", "iphone", "samsung", "android" or null. Null is also returned after any
        /// read error, which is logged as a warning. The order of checks decides ties, so a file
        /// containing both "iphone" and "samsung" counts as "iphone".
        /// </summary>
        public static string Herken(string pad)
        {
            try
            {
                string inhoud;
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (var f = new System.IO.FileStream(pad, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    var sb = new System.Text.StringBuilder();
                    // Alleen de eerste en de laatste megabyte, gelezen als
                    // Latin-1.
                    sb.Append(Lees(f, 0, 1048576));
                    // For a 1.5 MB file the second read starts at max(1048576, 524288) = 1048576
                    // and reads the remaining half megabyte, so the two parts never overlap.
                    if (f.Length > 1048576)
                        sb.Append(Lees(f, Math.Max(1048576, f.Length - 1048576), 1048576));
                    inhoud = sb.ToString();
                }
                if (Zoom.IsMatch(inhoud)) return "zoom";
                // Andere recorders herkennen aan hun naam in het bestand.
                string over = inhoud.ToLowerInvariant();
                if (over.Contains("voicememos") || over.Contains("iphone")) return "iphone";
                if (over.Contains("samsung")) return "samsung";
                if (over.Contains("com.android")) return "android";
            }
            catch (Exception x) { Logboek.Waarschuwing("Recorder herkennen", x.Message); }
            return null;
        }

        private static string Lees(System.IO.FileStream f, long vanaf, int lengte)
        {
            f.Position = vanaf;
            // The buffer is capped at what remains after vanaf, and the loop repeats because Read
            // may return fewer bytes than asked.
            var buf = new byte[(int)Math.Min(lengte, f.Length - vanaf)];
            int g = 0, n;
            while (g < buf.Length && (n = f.Read(buf, g, buf.Length - g)) > 0) g += n;
            // Code page 28591 maps each byte to exactly one character, so binary data can be
            // searched as text; only the g bytes actually read are converted.
            return System.Text.Encoding.GetEncoding(28591).GetString(buf, 0, g);
        }

        // De naam om te tonen, per recorder (leeg als hij onbekend is).
        public static string Naam(string id)
        {
            // A null or unknown id falls through to the empty string.
            switch (id)
            {
                case "iphone": return "iPhone";
                case "samsung": return "Samsung";
                case "android": return Teksten.T("RecorderAndroid");
                case "zoom": return Teksten.T("RecorderZoom");
                default: return "";
            }
        }

        // Het ffmpeg-filter per recorder.
        public static string Filter(string id)
        {
            // Unknown or null ids get the default chain, and samsung and android share one chain.
            switch (id)
            {
                case "iphone": return "highpass=f=90,afftdn=nr=7:nf=-35:tn=1,dynaudnorm=f=150:g=15";
                case "samsung":
                case "android": return "highpass=f=100,afftdn=nr=12:nf=-30:tn=1,dynaudnorm=f=150:g=15";
                case "zoom": return "highpass=f=80,afftdn=nr=5:nf=-40:tn=1,dynaudnorm=f=200:g=31:p=0.9";
                default: return "highpass=f=80,afftdn=nr=12:nf=-30:tn=1,dynaudnorm=f=150:g=15";
            }
        }

        public static bool Aan
        {
            // Reads the setting "RecorderHerkennen", which is true when it is not set.
            get { return Instellingen.JaNee("RecorderHerkennen", true); }
        }

        // Modelnamen van Zoom-recorders en de velden die zij in het bestand
        // schrijven.
        private static readonly System.Text.RegularExpressions.Regex Zoom =
            new System.Text.RegularExpressions.Regex(
                @"ZOOM ?(H\d|F\d|M\d|P\d|Q\d|Handy|PodTrak|MicTrak|UAC)|PodTrak ?P\d|MicTrak|\bz(TAKE|SCENE|TAPE)=|<ZOOM",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    // Een ruisfilter in drie stappen: een hoogdoorlaatfilter op 80 Hz,
    // spectrale ruisonderdrukking met een ruisbeeld uit de stilste vensters,
    // en versterking van zachte opnamen.
    internal static class Ruisfilter
    {
        // Te korte invoer gaat onveranderd terug.
        public static float[] Toepassen(float[] x)
        {
            // The minimum is N * 8 = 4096 samples; null is returned as null.
            if (x == null || x.Length < N * 8) return x;
            // The high-pass runs before noise estimation, and the gain step then changes the new
            // array in place. The filter assumes a 16 kHz rate.
            var uit = MinderGeruis(Hoogdoorlaat(x, 80, 16000));
            Harder(uit);
            return uit;
        }

        // Biquad-hoogdoorlaatfilter met Q = 0,707.
        private static float[] Hoogdoorlaat(float[] x, double freq, int rate)
        {
            double wo = 2 * Math.PI * freq / rate;
            double cosw = Math.Cos(wo), sinw = Math.Sin(wo);
            // With Q = sqrt(0.5) this is sin(w0) / (2Q); every coefficient is then divided by a0
            // so the recurrence needs no a0 term.
            double alfa = sinw / (2 * Math.Sqrt(0.5));
            double a0 = 1 + alfa;
            double b0 = (1 + cosw) / 2 / a0, b1 = -(1 + cosw) / a0, b2 = (1 + cosw) / 2 / a0;
            double a1 = -2 * cosw / a0, a2 = (1 - alfa) / a0;
            var uit = new float[x.Length];
            double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            for (int i = 0; i < x.Length; i++)
            {
                // Each output uses the current and two previous inputs and the two previous
                // outputs, all starting at zero.
                double y = b0 * x[i] + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x[i]; y2 = y1; y1 = y;
                uit[i] = (float)y;
            }
            return uit;
        }

        // Vensters van 512 samples met een stap van 256 (Hann-venster). Het
        // ruisbeeld is het gemiddelde spectrum van het stilste tiende deel
        // van de vensters (minstens vijf); elke frequentie wordt daarmee
        // afgezwakt tot hooguit een kwart, geleidelijk over de vensters.
        private const int N = 512, Stap = 256;
        private static float[] MinderGeruis(float[] x)
        {
            // For 16000 samples: (16000 - 512) / 256 + 1 = 61 windows, the last ending at 15872.
            int vakken = (x.Length - N) / Stap + 1;
            var venster = new double[N];
            // A periodic Hann window at half-window steps adds up to 1 where windows overlap, so
            // overlap-add needs no extra scaling.
            for (int i = 0; i < N; i++) venster[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / N);
            var re = new double[N]; var im = new double[N];
            var energie = new double[vakken];
            for (int vak = 0; vak < vakken; vak++)
            {
                double e = 0;
                int b = vak * Stap;
                for (int i = 0; i < N; i++) { double z = x[b + i] * venster[i]; e += z * z; }
                energie[vak] = e;
            }
            // Input has at least 4096 samples, which gives 15 windows, so five quiet windows
            // always exist; 61 windows also give max(5, 6) = 6.
            int aantal = Math.Max(5, vakken / 10);
            var stil = System.Linq.Enumerable.Range(0, vakken)
                .OrderBy(v => energie[v]).Take(aantal).ToArray();
            // Real input has a mirrored spectrum, so bins 0 to N/2 (257 values) are enough.
            var ruisbeeld = new double[Stap + 1];
            foreach (int vak in stil)
            {
                Neem(x, vak * Stap, venster, re, im);
                for (int k = 0; k <= Stap; k++) ruisbeeld[k] += Math.Sqrt(re[k] * re[k] + im[k] * im[k]) / aantal;
            }
            var vorigeMaat = new double[Stap + 1];
            for (int k = 0; k <= Stap; k++) vorigeMaat[k] = 1;
            var uit = new float[x.Length];
            for (int vak = 0; vak < vakken; vak++)
            {
                Neem(x, vak * Stap, venster, re, im);
                for (int k = 0; k <= Stap; k++)
                {
                    double sterkte = Math.Sqrt(re[k] * re[k] + im[k] * im[k]);
                    // Gain = 1 - 1.5 * noise / magnitude, floored at 0.25. A bin three times the
                    // noise gets 0.5, six times gets 0.75, and two times or less gets 0.25.
                    double maat = sterkte > 1e-12 ? Math.Max(0.25, 1 - 1.5 * ruisbeeld[k] / sterkte) : 0.25;
                    // niet wisselend van waarde tussen vensters, want dan ontstaat een flitser geluid
                    maat = 0.6 * maat + 0.4 * vorigeMaat[k];
                    vorigeMaat[k] = maat;
                    re[k] *= maat; im[k] *= maat;
                    // Mirroring with conjugated imaginary parts, plus zeroing DC and Nyquist
                    // below, keeps the spectrum symmetric so the inverse FFT is real and only re
                    // is used.
                    if (k > 0 && k < Stap) { re[N - k] = re[k]; im[N - k] = -im[k]; }
                }
                im[0] = 0; im[Stap] = 0;
                Fft(re, im, true);
                int b = vak * Stap;
                // Overlap-add of consecutive windows into the output.
                for (int i = 0; i < N; i++) uit[b + i] += (float)re[i];
            }
            // The first 256 samples and the final stretch are covered by only one window, where
            // the Hann sum is below 1, so those parts are taken from the high-passed input.
            int eind = (vakken - 1) * Stap + N;
            for (int i = 0; i < x.Length; i++)
                if (i < Stap || i >= eind - Stap) uit[i] = x[i]; // begin en eind blijven zoals ze waren
            return uit;
        }

        /// <summary>
        /// Overwrites the shared re and im buffers, so each result must be used before the next
        /// call.
        /// </summary>
        private static void Neem(float[] x, int b, double[] venster, double[] re, double[] im)
        {
            for (int i = 0; i < N; i++) { re[i] = x[b + i] * venster[i]; im[i] = 0; }
            Fft(re, im, false);
        }

        // Versterkt zodat het 95e percentiel van de sterkte per 2400 samples
        // op 0,1 komt, hooguit tien keer en zonder dat de piek boven 0,95
        // komt; nooit verzwakken.
        private static void Harder(float[] y)
        {
            // Blocks are 2400 samples, 0.15 s at 16 kHz. A trailing partial block is not measured.
            const int stap = 2400;
            var sterktes = new System.Collections.Generic.List<double>();
            for (int i = 0; i + stap <= y.Length; i += stap)
            {
                double som = 0;
                for (int j = i; j < i + stap; j++) som += y[j] * y[j];
                sterktes.Add(Math.Sqrt(som / stap));
            }
            if (sterktes.Count == 0) return;
            sterktes.Sort();
            // Ten blocks give index 9 and twenty give index 19, the value near the top of the
            // sorted list.
            double percentiel = sterktes[(int)(sterktes.Count * 0.95) == sterktes.Count ? sterktes.Count - 1 : (int)(sterktes.Count * 0.95)];
            if (percentiel < 1e-5) return;
            double max = 0;
            foreach (float v in y) max = Math.Max(max, Math.Abs(v));
            // Example: percentile 0.02 gives gain 5; with a peak of 0.3 that would reach 1.5, so
            // the gain drops to 0.95 / 0.3 ≈ 3.17. A gain of 1 or less leaves the signal
            // unchanged.
            double winst = Math.Min(10, 0.1 / percentiel);
            if (max * winst > 0.95) winst = 0.95 / max;
            if (winst <= 1) return;
            for (int i = 0; i < y.Length; i++) y[i] = (float)(y[i] * winst);
        }

        // Radix-2-FFT ter plaatse, zonder eigen bibliotheek.
        private static void Fft(double[] re, double[] im, bool omgekeerd)
        {
            // n must be a power of two (here 512). This first loop reorders elements into
            // bit-reversed index order.
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
                j ^= bit;
                if (i < j)
                {
                    double t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }
            // Butterfly stages double in size; twiddle factors are advanced by rotation instead of
            // calling Cos and Sin for each k.
            for (int l = 2; l <= n; l <<= 1)
            {
                // A positive angle gives the inverse transform.
                double hoek = 2 * Math.PI / l * (omgekeerd ? 1 : -1);
                double cos = Math.Cos(hoek), sin = Math.Sin(hoek);
                for (int i = 0; i < n; i += l)
                {
                    double wr = 1, wi = 0;
                    for (int k = 0; k < l / 2; k++)
                    {
                        int a = i + k, b = i + k + l / 2;
                        double vr = re[b] * wr - im[b] * wi, vi = re[b] * wi + im[b] * wr;
                        re[b] = re[a] - vr; im[b] = im[a] - vi;
                        re[a] += vr; im[a] += vi;
                        double nwr = wr * cos - wi * sin;
                        wi = wr * sin + wi * cos;
                        wr = nwr;
                    }
                }
            }
            // Only the inverse is divided by n, so a forward and inverse pair returns the original
            // values.
            if (omgekeerd) for (int i = 0; i < n; i++) { re[i] /= n; im[i] /= n; }
        }
    }

}

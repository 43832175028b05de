/*
 * Lists the winmm input devices, finds the Windows default among them, and records 16-bit 16 kHz
 * mono PCM from one device. Start opens the device, queues four buffers of 0.1 s and launches a
 * polling thread. That thread moves each finished buffer's bytes into a memory stream and queues
 * the buffer again. Stop ends the thread, resets the device to get the last partial buffer back,
 * frees all unmanaged memory and returns the collected bytes. Wav wraps such PCM in a WAV header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace SpraakNaarTekst
{
    /// <summary>
    /// A device as shown in menus: Id is the winmm device number as text, Naam its name.
    /// </summary>
    internal class Apparaat
    {
        public string Id = "";
        public string Naam = "";
    }

    // De microfoons van winmm. Het Id is het nummer van het apparaat.
    internal static class Microfoons
    {
        public static List<Apparaat> Lijst()
        {
            var lijst = new List<Apparaat>();
            int aantal = Opname.waveInGetNumDevs();
            for (int i = 0; i < aantal; i++)
            {
                var caps = new Opname.WAVEINCAPS();
                // Devices whose capabilities cannot be read are left out; the others keep their
                // real device numbers as Id.
                if (Opname.waveInGetDevCapsW((UIntPtr)i, ref caps, Marshal.SizeOf(caps)) == 0)
                    lijst.Add(new Apparaat { Id = i.ToString(), Naam = caps.szPname });
            }
            return lijst;
        }

        // De microfoon die Windows als standaard voor opnemen heeft.
        public static Apparaat Standaard()
        {
            List<Apparaat> lijst = Lijst();
            if (lijst.Count == 0)
                return null;
            int nummer, vlaggen;
            // Asks the wave mapper for its preferred device. An error, or a number outside the
            // list, falls back to the first device.
            if (Opname.waveInMessage((UIntPtr)Opname.WAVE_MAPPER, Opname.DRVM_MAPPER_PREFERRED_GET, out nummer, out vlaggen) == 0
                && nummer >= 0 && nummer < lijst.Count)
                return lijst[nummer];
            return lijst[0];
        }

        // De gekozen microfoon (instelling "Microfoon", het Id), anders de standaard.
        public static Apparaat InGebruik()
        {
            string id = Instellingen.Tekst("Microfoon", "");
            // An empty or unknown Id matches no device, since every Id is a number, and so gives
            // the default.
            return Lijst().Find(a => a.Id == id) ?? Standaard();
        }
    }

    // Opnemen van de microfoon: 16 bits, 16 kHz, mono.
    // Via winmm's waveIn: een paar buffers staan in de rij van het apparaat, een draad
    // haalt de gevulde op (WHDR_DONE) en zet ze er weer in.
    internal class Opname
    {
        /// <summary>
        /// Gestart becomes true only after waveInStart succeeds. On failure, Fout and FoutCode hold
        /// the reason.
        /// </summary>
        public bool Gestart;
        public string Fout = "";
        public int FoutCode;
        /// <summary>
        /// The highest absolute sample level seen, from 0 to 1; for example, a sample of -16384
        /// gives 0.5.
        /// </summary>
        public double MaxPiek;

        private const int Rate = 16000;
        /// <summary>
        /// 16000 samples per second × 2 bytes is 32000 bytes per second, so 3200 bytes is 1600
        /// samples. Four buffers hold 0.4 s ahead.
        /// </summary>
        private const int BufferBytes = 3200;   // 0,1 seconde
        private const int Buffers = 4;

        private IntPtr apparaat;
        private readonly Queue<IntPtr> rij = new Queue<IntPtr>();
        private readonly List<IntPtr> koppen = new List<IntPtr>();
        private readonly MemoryStream data = new MemoryStream();
        private Thread draad;
        private volatile bool stoppen;

        public void Start(string apparaatId)
        {
            var formaat = new WAVEFORMATEX
            {
                wFormatTag = 1, nChannels = 1, nSamplesPerSec = Rate,
                nAvgBytesPerSec = Rate * 2, nBlockAlign = 2, wBitsPerSample = 16
            };
            // An empty id opens WAVE_MAPPER, which lets Windows pick the device. Otherwise the id
            // must parse as a device number.
            uint nummer = apparaatId.Length == 0 ? WAVE_MAPPER : uint.Parse(apparaatId);
            // There is no callback, so finished buffers are found by polling WHDR_DONE in Ophalen.
            int r = waveInOpen(out apparaat, nummer, ref formaat, IntPtr.Zero, IntPtr.Zero, 0);
            if (r != 0)
            {
                Mislukt("waveInOpen", r);
                return;
            }
            for (int i = 0; i < Buffers; i++)
            {
                // Data and header live in unmanaged memory because the device fills them after the
                // call returns and they must not move. Each header is kept in koppen so Sluit can
                // free it.
                var kop = new WAVEHDR { lpData = Marshal.AllocHGlobal(BufferBytes), dwBufferLength = BufferBytes };
                IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(kop));
                Marshal.StructureToPtr(kop, p, false);
                koppen.Add(p);
                waveInPrepareHeader(apparaat, p, Marshal.SizeOf(kop));
                waveInAddBuffer(apparaat, p, Marshal.SizeOf(kop));
                rij.Enqueue(p);
            }
            r = waveInStart(apparaat);
            if (r != 0)
            {
                Mislukt("waveInStart", r);
                // When waveInStart fails, the queued buffers are reset and released, and Gestart
                // stays false.
                waveInReset(apparaat);
                Sluit();
                return;
            }
            Gestart = true;
            draad = new Thread(delegate ()
            {
                while (!stoppen)
                {
                    Ophalen(true);
                    // A 20 ms pause is well inside the 100 ms a buffer takes to fill, so finished
                    // buffers go back to the device quickly.
                    Thread.Sleep(20);
                }
            });
            draad.IsBackground = true;
            draad.Start();
        }

        public byte[] Stop()
        {
            // Without a successful start there is nothing to stop, and data is then empty.
            if (!Gestart || draad == null)
                return data.ToArray();
            stoppen = true;
            // The thread is joined first so that only this thread touches the queue from here on.
            draad.Join();
            draad = null;
            // waveInReset geeft alle buffers terug, de laatste half gevuld.
            waveInReset(apparaat);
            Ophalen(false);
            Sluit();
            return data.ToArray();
        }

        // Haalt de gevulde buffers op, in de volgorde waarin ze in de rij stonden.
        private void Ophalen(bool terugzetten)
        {
            // Stops at the first buffer not yet done, so bytes join data in queue order even if a
            // later buffer already finished.
            while (rij.Count > 0)
            {
                IntPtr p = rij.Peek();
                var kop = (WAVEHDR)Marshal.PtrToStructure(p, typeof(WAVEHDR));
                if ((kop.dwFlags & WHDR_DONE) == 0)
                    return;
                rij.Dequeue();
                byte[] stuk = new byte[kop.dwBytesRecorded];
                Marshal.Copy(kop.lpData, stuk, 0, stuk.Length);
                data.Write(stuk, 0, stuk.Length);
                for (int i = 0; i + 1 < stuk.Length; i += 2)
                {
                    double piek = Math.Abs(BitConverter.ToInt16(stuk, i) / 32768.0);
                    if (piek > MaxPiek) MaxPiek = piek;
                }
                if (terugzetten)
                {
                    // The done flag and byte count are cleared in the unmanaged copy before
                    // queuing again; otherwise the next poll would take the old bytes a second
                    // time.
                    kop.dwFlags &= ~WHDR_DONE;
                    kop.dwBytesRecorded = 0;
                    Marshal.StructureToPtr(kop, p, false);
                    waveInAddBuffer(apparaat, p, Marshal.SizeOf(kop));
                    rij.Enqueue(p);
                }
            }
        }

        private void Sluit()
        {
            // Each header is unprepared before its memory is freed, and the device is closed last.
            foreach (IntPtr p in koppen)
            {
                var kop = (WAVEHDR)Marshal.PtrToStructure(p, typeof(WAVEHDR));
                waveInUnprepareHeader(apparaat, p, Marshal.SizeOf(kop));
                Marshal.FreeHGlobal(kop.lpData);
                Marshal.FreeHGlobal(p);
            }
            koppen.Clear();
            rij.Clear();
            waveInClose(apparaat);
        }

        private void Mislukt(string waar, int code)
        {
            string[] namen = { "NOERROR", "ERROR", "BADDEVICEID", "NOTENABLED", "ALLOCATED",
                "INVALHANDLE", "NODRIVER", "NOMEM", "NOTSUPPORTED", "BADERRNUM", "INVALFLAG", "INVALPARAM" };
            // Codes 0 to 11 map to the names in the table, e.g. 4 gives MMSYSERR_ALLOCATED. Code
            // 32 gives WAVERR_BADFORMAT, and any other code is shown as a number.
            Fout = code == WAVERR_BADFORMAT ? "WAVERR_BADFORMAT"
                : code < namen.Length ? "MMSYSERR_" + namen[code] : "MMRESULT " + code;
            // winmm zegt niet waarom; de privacy-instelling van Windows wel.
            FoutCode = MicrofoonGeweigerd() ? unchecked((int)0x80070005) : unchecked((int)0x80004005);
            Logboek.Waarschuwing("Opname", waar + ": " + Fout);
        }

        // "Apps (of bureaublad-apps) toegang geven tot de microfoon" staat uit.
        private static bool MicrofoonGeweigerd()
        {
            const string sleutel = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";
            // Checks both the user and the machine hive, each for the general key and its
            // NonPackaged subkey. A value of Deny in any of them counts.
            foreach (RegistryKey basis in new[] { Registry.CurrentUser, Registry.LocalMachine })
                foreach (string pad in new[] { sleutel, sleutel + @"\NonPackaged" })
                    using (RegistryKey k = basis.OpenSubKey(pad))
                        if (k != null && (k.GetValue("Value") as string) == "Deny") return true;
            return false;
        }

        public static byte[] Wav(byte[] pcm, int rate)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after its own 8 bytes: 36 header bytes plus the PCM.
            // For example, 5760 bytes of PCM give 5796 and a 5804-byte file.
            w.Write(36 + pcm.Length);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);          // PCM
            w.Write((short)1);          // mono
            w.Write(rate);
            // Bytes per second and block align follow from 16-bit mono, which is 2 bytes per
            // sample.
            w.Write(rate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(pcm.Length);
            w.Write(pcm);
            w.Flush();
            return m.ToArray();
        }

        // ---------- winmm ----------

        internal const uint WAVE_MAPPER = 0xFFFFFFFF;
        internal const int DRVM_MAPPER_PREFERRED_GET = 0x2015;
        private const int WAVERR_BADFORMAT = 32;
        private const uint WHDR_DONE = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WAVEINCAPS
        {
            public ushort wMid, wPid;
            public uint vDriverVersion;
            /// <summary>
            /// The device name is a fixed buffer of 32 UTF-16 characters.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public uint dwFormats;
            public ushort wChannels, wReserved1;
        }

        /// <summary>
        /// Pack 2 matches the packed native layout of this structure; cbSize stays 0 for plain PCM.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WAVEFORMATEX
        {
            public ushort wFormatTag, nChannels;
            public int nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }

        /// <summary>
        /// This structure holds pointers, so its size differs between 32- and 64-bit processes.
        /// Every call therefore passes Marshal.SizeOf instead of a fixed size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEHDR
        {
            public IntPtr lpData;
            public int dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public int dwLoops;
            public IntPtr lpNext, reserved;
        }

        [DllImport("winmm.dll")] internal static extern int waveInGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] internal static extern int waveInGetDevCapsW(UIntPtr id, ref WAVEINCAPS caps, int grootte);
        [DllImport("winmm.dll")] internal static extern int waveInMessage(UIntPtr h, int bericht, out int p1, out int p2);
        [DllImport("winmm.dll")] private static extern int waveInOpen(out IntPtr h, uint id, ref WAVEFORMATEX formaat, IntPtr terugroep, IntPtr gebruiker, int vlaggen);
        [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(IntPtr h, IntPtr kop, int grootte);
        [DllImport("winmm.dll")] private static extern int waveInAddBuffer(IntPtr h, IntPtr kop, int grootte);
        [DllImport("winmm.dll")] private static extern int waveInStart(IntPtr h);
        [DllImport("winmm.dll")] private static extern int waveInReset(IntPtr h);
        [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(IntPtr h, IntPtr kop, int grootte);
        [DllImport("winmm.dll")] private static extern int waveInClose(IntPtr h);
    }
}

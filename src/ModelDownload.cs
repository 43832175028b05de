/*
 * Downloads one model file on a background thread that the caller can stop. Bytes go to a ".part"
 * file beside the target; if that file already holds part of an earlier attempt, the request
 * resumes from its length with a Range header. Only once everything has arrived is the file
 * renamed to the model's file name. The window thread calls Start and Stop and polls the public
 * fields. Bezig drops to false in the finally block after Klaar, Gestopt or Fout has been set, so
 * a poller that sees Bezig false can read the outcome.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace SpraakNaarTekst
{
    /// <summary>
    /// Downloadt één spraakmodel, in een eigen draad die te stoppen is.
    ///
    /// Er wordt eerst naar een .part-bestand geschreven. Staat daar al een
    /// deel van een eerdere download, dan gaat het verder vanaf de laatste
    /// byte met een Range-kop. Pas als alles binnen is, krijgt het bestand
    /// zijn echte naam.
    /// </summary>
    internal class ModelDownload
    {
        public readonly Model Model;
        public volatile bool Bezig;
        public volatile bool Klaar;
        public volatile bool Gestopt;
        /// <summary>
        /// Bytes received so far, including bytes already in the .part file when resuming.
        /// </summary>
        public long Binnen;
        public long Totaal;
        public string Fout = "";
        private volatile bool stoppen;
        private Thread draad;

        public ModelDownload(Model m)
        {
            Model = m;
            // Starts as the catalogue size and is replaced by the server's length when the
            // response reports one.
            Totaal = m.Grootte;
        }

        public int Procent
        {
            // Example: Binnen 287020597 of Totaal 574041195 gives 50. Math.Min caps the result at
            // 100, and a Totaal of zero or less yields 0 instead of dividing by zero.
            get { return Totaal <= 0 ? 0 : (int)Math.Min(100, Binnen * 100 / Totaal); }
        }

        public void Start()
        {
            Bezig = true;
            Klaar = false;
            Gestopt = false;
            Fout = "";
            // Clears an earlier stop request so the same object can be started again.
            stoppen = false;
            draad = new Thread(Loop);
            draad.IsBackground = true;
            draad.Start();
        }

        /// <summary>
        /// Only sets a flag. The worker checks it after each read, so stopping takes effect at the
        /// next block and leaves the .part file in place for a later resume.
        /// </summary>
        public void Stop() { stoppen = true; }

        private void Loop()
        {
            try
            {
                // TLS 1.2 staat op nieuwere computers wel, maar voor zeker.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                string map = Modellen.MapOpComputer;
                Directory.CreateDirectory(map);
                string doel = Path.Combine(map, Model.Bestand);
                string tijdelijk = doel + ".part";

                // Genoeg schijfruimte vooraf.
                long vrij = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(map))).AvailableFreeSpace;
                long al = File.Exists(tijdelijk) ? new FileInfo(tijdelijk).Length : 0;
                // Needs the remaining bytes plus a 200,000,000-byte margin. Example: a
                // 574041195-byte model with 100000000 bytes already present needs 674041195 bytes
                // free.
                if (vrij < Model.Grootte - al + 200000000)
                    throw new IOException(string.Format(Teksten.T("ErrDiskFull"), Modellen.Grootte(Model.Grootte)));

                var req = (HttpWebRequest)WebRequest.Create(Modellen.Url(Model));
                req.UserAgent = "Spraak naar tekst/" + Versie.Tekst;
                req.Timeout = 30000;            // connect-timeout
                req.ReadWriteTimeout = 60000;   // op elke leesbewerking
                // Asks for the bytes from offset al to the end of the file.
                if (al > 0) req.AddRange(al);

                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    bool vervolg = resp.StatusCode == HttpStatusCode.PartialContent;
                    // A 200 answer instead of 206 carries the whole file, so counting restarts at
                    // zero and the .part file is recreated rather than appended to.
                    if (!vervolg) al = 0;
                    if (resp.ContentLength > 0)
                        Totaal = al + resp.ContentLength;
                    Binnen = al;

                    using (var stroom = resp.GetResponseStream())
                    using (var uit = new FileStream(tijdelijk,
                               vervolg ? FileMode.Append : FileMode.Create,
                               FileAccess.Write, FileShare.None))
                    {
                        byte[] buf = new byte[65536];
                        int n;
                        while ((n = stroom.Read(buf, 0, buf.Length)) > 0)
                        {
                            // The block just read is not written; returning still passes through
                            // finally, so Bezig becomes false.
                            if (stoppen) { Gestopt = true; return; }
                            uit.Write(buf, 0, n);
                            Binnen += n;
                        }
                        // Flushes to disk before the file is renamed.
                        uit.Flush(true);
                    }
                }

                // A stream that ends early keeps the .part file and reports an error.
                if (Binnen < Totaal)
                    throw new IOException(Teksten.T("ErrDownloadIncomplete"));
                // File.Move does not overwrite, so any existing target is removed first.
                if (File.Exists(doel)) File.Delete(doel);
                File.Move(tijdelijk, doel);
                Klaar = true;
                Logboek.Info("Model downloaden", Model.Id + " klaar, " + Binnen + " bytes.");
            }
            catch (Exception f)
            {
                Fout = f.Message;
                Logboek.Waarschuwing("Model downloaden", Model.Id + ": " + f.Message);
            }
            finally
            {
                Bezig = false;
            }
        }
    }
}

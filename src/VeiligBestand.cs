using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace SpraakNaarTekst
{
    // JSON lezen en schrijven zonder dat een crash een half bestand achterlaat:
    // eerst naar <pad>.nieuw, daarna vervangt dat in één keer het bestand.
    internal static class VeiligBestand
    {
        // Dictionary<string, object> en object[] zoals JavaScriptSerializer ze
        // geeft; null als het bestand er niet is of niet te lezen is.
        public static object LeesJson(string pad)
        {
            try
            {
                if (!File.Exists(pad)) return null;
                return Serializer().DeserializeObject(File.ReadAllText(pad, Encoding.UTF8));
            }
            catch (Exception x)
            {
                Logboek.Waarschuwing("Bestand lezen", pad + ": " + x.Message);
                return null;
            }
        }

        public static void SchrijfJson(string pad, object inhoud)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pad));
            string nieuw = pad + ".nieuw";
            File.WriteAllText(nieuw, Serializer().Serialize(inhoud), new UTF8Encoding(false));
            // File.Replace puts the new file in place in one step. A .nieuw file left by an
            // earlier crash is simply overwritten above.
            if (File.Exists(pad)) File.Replace(nieuw, pad, null);
            else File.Move(nieuw, pad);
        }

        private static JavaScriptSerializer Serializer()
        {
            // This lifts the serializer's default length limit, which large files would otherwise
            // exceed.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }
    }
}

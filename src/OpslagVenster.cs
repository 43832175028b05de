using System;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    // Het venster met de opslagplekken.
    internal class OpslagVenster : Form
    {
        public static void Toon(Form eigenaar) { throw new NotImplementedException(); }

        // Bij de start: schijven die verschijnen volgen.
        public static void Volg(Form venster) { throw new NotImplementedException(); }

        // Bij het sluiten: plekken met wijzigingen gelijk maken.
        public static void BijAfsluiten() { throw new NotImplementedException(); }
    }
}

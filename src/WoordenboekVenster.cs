using System;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    // Het venster met het persoonlijke woordenboek.
    internal class WoordenboekVenster : Form
    {
        public static void Toon(Form eigenaar) { throw new NotImplementedException(); }
    }
}

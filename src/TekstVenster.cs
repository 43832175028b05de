using System;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    internal class TekstVenster : Form
    {
        public static void Word(string pad, string tekst) { throw new NotImplementedException(); }
    }
}

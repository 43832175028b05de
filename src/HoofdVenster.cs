using System.Windows.Forms;

namespace SpraakNaarTekst
{
    // Het hoofdvenster.
    internal class HoofdVenster : Form
    {
        public HoofdVenster()
        {
            Text = "Spraak naar tekst";
        }
    }
}

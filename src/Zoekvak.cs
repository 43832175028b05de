namespace SpraakNaarTekst
{
    // Tekst voor een zoekvak: zonder punt of ander slotteken aan het eind.
    internal static class Zoekvak
    {
        public static string Aanpassen(string tekst)
        {
            return (tekst ?? "").Trim().TrimEnd('.', '!', '?', '…', ' ');
        }
    }
}

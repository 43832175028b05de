namespace SpraakNaarTekst
{
    // Een schijf of cloudmap waarmee de gegevens gelijk worden gehouden.
    class Plek
    {
        public uint Serie;
        /// <summary>
        /// Ticks (UTC) of the newest local file at the last sync. 0 means never synced.
        /// </summary>
        public long LaatsteSync;
        public string Soort = "schijf";
        public string Naam = "";
        public string Map = "";
    }
}

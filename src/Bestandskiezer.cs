using System;
using System.Collections.Generic;

namespace SpraakNaarTekst
{
    internal static class Bestandskiezer
    {
        public static readonly HashSet<string> Soorten = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}

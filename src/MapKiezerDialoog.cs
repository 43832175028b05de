using System.Runtime.InteropServices;

namespace SpraakNaarTekst {

	internal static partial class MapKiezer {
		// De COM-klasse van de bestandskiezer van Windows (FileOpenDialog).
		[ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
		private class FileOpenDialogRCW { }
	}
}

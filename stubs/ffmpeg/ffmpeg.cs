// Vervanger voor ffmpeg.exe (Windows): geeft de argumenten door aan ffmpeg van Debian, dat
// dezelfde invoer en uitvoer krijgt; de afsluitcode komt terug. Een beheerd programma, omdat
// Mono dat ook zonder uitvoerbit start: een portable kopie van het programma verliest die bit.
// De bouw (Vervangers.targets) zet het naast het programma, waar FFmpeg.Zoek eerst kijkt.
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

internal static class Ffmpeg
{
    private static int Main(string[] args)
    {
        // Mono splitst de argumenten zoals een Unix-shell: elk tussen aanhalingstekens, met een \ voor " \ $ en `.
        string argumenten = string.Join(" ", args.Select(a => "\"" + Regex.Replace(a, "[\"\\\\$`]", "\\$0") + "\""));
        using (Process p = Process.Start(new ProcessStartInfo("ffmpeg", argumenten) { UseShellExecute = false }))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}

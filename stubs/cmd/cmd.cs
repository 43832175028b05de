// Vervanger voor cmd.exe, de opdrachtregel van Windows, die hier niet is. Mono start een
// cmd.exe uit de huidige map; de bouw (Vervangers.targets) zet dit programma naast het
// programma. Het voert het batchbestand uit dat het met /c krijgt, met alleen de opdrachten
// die Bijwerken daarin schrijft: echo, title, set /a, if (errorlevel, geq, exist), goto,
// tasklist | find, timeout, del, xcopy, start en rd. Net als cmd.exe leest het het bestand
// in de OEM-codetabel, zonder een BOM te herkennen. Een \ in een pad wordt een /; uitvoer naar
// nul en die van find vallen weg.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static class Cmd
{
    private static readonly Dictionary<string, string> variabelen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static int foutniveau;
    private static string bat;

    private static int Main(string[] args)
    {
        if (args.Length < 2 || !args[0].Equals("/c", StringComparison.OrdinalIgnoreCase)) return 1;
        bat = Path.GetFullPath(args[1]);
        string[] regels = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage).GetString(File.ReadAllBytes(bat)).Split('\n');
        for (int i = 0; i < regels.Length; i++)
        {
            string label = Regel(regels[i]);
            if (label == null) continue;
            // The label is searched from the top of the file. cmd.exe searches forward from the
            // current line and wraps around, so duplicate labels can behave differently.
            i = Array.FindIndex(regels, r => r.Trim().Equals(":" + label, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return 1;
        }
        return foutniveau;
    }

    // Eén regel, met & tussen opdrachten en | tussen tasklist en find; geeft het label van een goto.
    private static string Regel(string regel)
    {
        regel = regel.Replace("%~f0", bat);
        regel = Regex.Replace(regel, "%(\\w+)%", m => variabelen.TryGetValue(m.Groups[1].Value, out string w) ? w : "");
        regel = Regex.Replace(regel, "\\s*[12]?>nul", "", RegexOptions.IgnoreCase).Trim().TrimStart('@');
        foreach (string deel in regel.Split(new[] { " & " }, StringSplitOptions.None))
        {
            string pijp = null, label = null;
            foreach (string opdracht in deel.Split(new[] { " | " }, StringSplitOptions.None))
            {
                try { label = Opdracht(opdracht.Trim(), ref pijp); }
                catch (Exception f)
                {
                    Console.Error.WriteLine(f.Message);
                    // Every failing command, including an unknown one, sets the error level to 1
                    // here. cmd.exe gives 9009 for an unknown command.
                    foutniveau = 1;
                }
            }
            if (label != null) return label;
        }
        return null;
    }

    private static string Opdracht(string opdracht, ref string pijp)
    {
        List<Match> d = Regex.Matches(opdracht, "\"[^\"]*\"|\\S+").Cast<Match>().ToList();
        if (d.Count == 0 || opdracht.StartsWith(":") || opdracht == "(goto)") return null;
        switch (d[0].Value.ToLowerInvariant())
        {
            case "echo":
                if (!Regex.IsMatch(opdracht, "^echo\\s+(off|on)$", RegexOptions.IgnoreCase)) Console.WriteLine(opdracht.Substring(4).Trim());
                return null;
            case "title":
                return null;
            case "set":
                // Only name=n, name+=n and name-=n are accepted, whereas cmd.exe evaluates full
                // expressions.
                Match som = Regex.Match(opdracht, "/a\\s+(\\w+)\\s*([+-]?)=\\s*(-?\\d+)$", RegexOptions.IgnoreCase);
                if (!som.Success) throw new NotSupportedException(opdracht);
                variabelen.TryGetValue(som.Groups[1].Value, out string oud);
                long.TryParse(oud, out long waarde);
                long getal = long.Parse(som.Groups[3].Value);
                variabelen[som.Groups[1].Value] = (som.Groups[2].Value == "+" ? waarde + getal : som.Groups[2].Value == "-" ? waarde - getal : getal).ToString();
                return null;
            case "if":
                bool waar;
                int rest = 3;
                if (d[1].Value.Equals("errorlevel", StringComparison.OrdinalIgnoreCase)) waar = foutniveau >= int.Parse(d[2].Value);
                else if (d[1].Value.Equals("exist", StringComparison.OrdinalIgnoreCase)) waar = File.Exists(Pad(d[2].Value)) || Directory.Exists(Pad(d[2].Value));
                else if (d[2].Value.Equals("geq", StringComparison.OrdinalIgnoreCase)) { waar = long.Parse(d[1].Value) >= long.Parse(d[3].Value); rest = 4; }
                else throw new NotSupportedException(opdracht);
                return waar ? Opdracht(opdracht.Substring(d[rest].Index), ref pijp) : null;
            case "goto":
                return d[1].Value.TrimStart(':');
            case "tasklist":
                int pid = int.Parse(Regex.Match(opdracht, "PID eq (\\d+)", RegexOptions.IgnoreCase).Groups[1].Value);
                pijp = Loopt(pid) ? "Spraak naar tekst.exe " + pid : "INFO: No tasks are running which match the specified criteria.";
                return null;
            case "find":
                foutniveau = pijp != null && pijp.Contains(d[1].Value.Trim('"')) ? 0 : 1;
                return null;
            case "timeout":
                Thread.Sleep(1000 * int.Parse(d[2].Value));
                return null;
            case "del":
                foreach (Match m in d.Skip(1).Where(m => !m.Value.StartsWith("/")))
                    if (File.Exists(Pad(m.Value))) File.Delete(Pad(m.Value));
                return null;
            case "rd":
                string map = Pad(d.Last().Value);
                if (Directory.Exists(map)) Directory.Delete(map, true);
                return null;
            case "xcopy":
                Kopieer(Path.GetDirectoryName(Pad(d[1].Value)), Pad(d[2].Value).TrimEnd('/'));
                return null;
            case "start":
                string programma = Pad(d.Last().Value);
                Process.Start(new ProcessStartInfo(programma) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(programma) });
                return null;
            default:
                throw new NotSupportedException("'" + d[0].Value + "' is not recognized as an internal or external command.");
        }
    }

    private static string Pad(string tekst)
    {
        return tekst.Trim('"').Replace('\\', '/');
    }

    private static bool Loopt(int pid)
    {
        try { return !Process.GetProcessById(pid).HasExited; }
        catch (ArgumentException) { return false; }
    }

    // xcopy /E /Y /I: alle mappen en bestanden, bestaande overschreven.
    private static void Kopieer(string bron, string doel)
    {
        foreach (string map in Directory.GetDirectories(bron, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(doel, map.Substring(bron.Length + 1)));
        Directory.CreateDirectory(doel);
        foreach (string bestand in Directory.GetFiles(bron, "*", SearchOption.AllDirectories))
            File.Copy(bestand, Path.Combine(doel, bestand.Substring(bron.Length + 1)), true);
    }
}

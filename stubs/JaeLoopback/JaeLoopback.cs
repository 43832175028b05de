// Vervanger voor de loopback-recorder van Jaaps Audio Editor (dezelfde maker),
// die hier niet te krijgen is. Alleen de leden die het programma aanroept.
using System;

public class JaeLoopback
{
    public bool Running;
    public bool Started;
    public string Error = "";
    public double Seconds;
    public double MaxPeak;

    public void Start(string bestand, int rate, int kanalen, int procesId, int apparaat) { throw new NotImplementedException(); }
    public void Stop() { throw new NotImplementedException(); }
    public double TakePeak() { throw new NotImplementedException(); }
}

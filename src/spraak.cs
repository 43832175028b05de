using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    /// <summary>
    /// Spreekt meldingen uit: via JAWS als dat draait, anders via een UIA-melding van het actieve venster.
    /// </summary>
    internal static class Spraak
    {
        private static object jaws;
        private static DateTime jawsGecontroleerd = DateTime.MinValue;
        private static bool uiaWerkt = true;

        public static System.Action<string> Status = delegate (string t) { };
        public static System.Windows.Forms.Form Venster;

        public static void Zeg(string tekst)
        {
            if (string.IsNullOrEmpty(tekst))
            {
                return;
            }

            Status(tekst);

            object api = Jaws();
            if (api != null)
            {
                try
                {
                    dynamic jawsApi = api;
                    jawsApi.SayString(tekst, false);
                    return;
                }
                catch (Exception)
                {
                    jaws = null;
                }
            }

            Form doel = Form.ActiveForm ?? Venster;
            if (!uiaWerkt || doel == null)
            {
                return;
            }
            try
            {
                Meld(doel, tekst);
            }
            catch (Exception)
            {
                uiaWerkt = false;
            }
        }

        // Een eigen methode: ontbreekt het type (Mono), dan faalt pas deze
        // aanroep en vangt Zeg dat op.
        private static void Meld(Form doel, string tekst)
        {
            doel.AccessibilityObject.RaiseAutomationNotification(
                System.Windows.Forms.Automation.AutomationNotificationKind.Other,
                System.Windows.Forms.Automation.AutomationNotificationProcessing.ImportantMostRecent,
                tekst);
        }

        private static object Jaws()
        {
            if ((DateTime.Now - jawsGecontroleerd).TotalSeconds < 20)
            {
                return jaws;
            }
            jawsGecontroleerd = DateTime.Now;
            if (Process.GetProcessesByName("jfw").Length == 0)
            {
                jaws = null;
                return null;
            }
            if (jaws == null)
            {
                try
                {
                    Type type = Type.GetTypeFromProgID("FreedomSci.JawsApi");
                    if (type != null)
                    {
                        jaws = Activator.CreateInstance(type);
                    }
                }
                catch (Exception)
                {
                    jaws = null;
                }
            }
            return jaws;
        }
    }
}

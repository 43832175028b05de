/*
 * Applies a dark colour scheme to open forms when the Windows app mode is set to dark. Volg checks
 * that setting once and, if it is dark, hooks Application.Idle to colour each form not yet in the
 * gekleurd set. Kleur recurses through child controls and hooks ControlAdded so controls added
 * later are coloured too.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SpraakNaarTekst
{
    // De donkere modus volgt Windows: staat de app-modus van Windows op
    // donker, dan krijgen de vensters van het programma donkere kleuren.
    internal static class Thema
    {
        private static readonly Color Achtergrond = Color.FromArgb(32, 32, 32);
        private static readonly Color Vlak = Color.FromArgb(45, 45, 45);
        private static readonly Color Letters = Color.FromArgb(240, 240, 240);
        /// <summary>
        /// Forms already coloured; a form is removed when it closes so the set does not keep it.
        /// </summary>
        private static readonly HashSet<Form> gekleurd = new HashSet<Form>();

        public static bool Donker
        {
            get
            {
                try
                {
                    object licht = Registry.GetValue(
                        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                        "AppsUseLightTheme", 1);
                    // A missing value yields the default 1 and a missing key yields null; both
                    // mean light, as does any value that is not an int.
                    return licht is int && (int)licht == 0;
                }
                catch (Exception) { return false; }
            }
        }

        // Elk venster dat opengaat, krijgt de donkere kleuren zodra het
        // programma even niets te doen heeft.
        public static void Volg()
        {
            // Checked only once, so switching Windows to dark later has no effect unless Volg runs
            // again.
            if (!Donker) return;
            Application.Idle += delegate
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (gekleurd.Add(f))
                    {
                        Kleur(f);
                        f.FormClosed += delegate { gekleurd.Remove(f); };
                    }
                }
            };
        }

        private static void Kleur(Control c)
        {
            // Input-like controls and buttons get the lighter surface colour; everything else gets
            // the background colour.
            bool vlak = c is TextBoxBase || c is ListBox || c is ComboBox || c is Button || c is NumericUpDown;
            c.BackColor = vlak ? Vlak : Achtergrond;
            c.ForeColor = Letters;
            foreach (Control kind in c.Controls) Kleur(kind);
            c.ControlAdded += (s, e) => Kleur(e.Control);
        }
    }
}

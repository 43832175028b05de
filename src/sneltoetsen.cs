using System;
using System.Windows.Forms;

namespace SpraakNaarTekst
{
    internal static class Sneltoetsen
    {
        private const uint Alt = 1;
        private const uint Ctrl = 2;
        private const uint Shift = 4;

        public static readonly Keuze[] HoudToetsen = new Keuze[]
        {
            new Keuze { Id = "lctrlshift", Standaard = "Linker Ctrl + linker Shift (samen)", Vk = (uint)Keys.LControlKey, Vk2 = (uint)Keys.LShiftKey },
            new Keuze { Id = "lctrl", Standaard = "Linker Ctrl", Vk = (uint)Keys.LControlKey },
            new Keuze { Id = "lshift", Standaard = "Linker Shift", Vk = (uint)Keys.LShiftKey },
            new Keuze { Id = "rctrl", Standaard = "Rechter Ctrl", Vk = (uint)Keys.RControlKey },
            new Keuze { Id = "ralt", Standaard = "Rechter Alt (AltGr)", Vk = (uint)Keys.RMenu },
            new Keuze { Id = "rshift", Standaard = "Rechter Shift", Vk = (uint)Keys.RShiftKey },
            new Keuze { Id = "scroll", Standaard = "Scroll Lock", Vk = (uint)Keys.Scroll },
            new Keuze { Id = "pause", Standaard = "Pause", Vk = (uint)Keys.Pause },
            new Keuze { Id = "f12", Standaard = "F12", Vk = (uint)Keys.F12 }
        };

        public static readonly Keuze[] VastToetsen = new Keuze[]
        {
            new Keuze { Id = "ctrlaltspace", Standaard = "Ctrl+Alt+Spatie", Mods = Ctrl | Alt, Vk = (uint)Keys.Space },
            new Keuze { Id = "ctrlshiftspace", Standaard = "Ctrl+Shift+Spatie", Mods = Ctrl | Shift, Vk = (uint)Keys.Space },
            new Keuze { Id = "ctrlaltd", Standaard = "Ctrl+Alt+D", Mods = Ctrl | Alt, Vk = (uint)Keys.D },
            new Keuze { Id = "ctrlaltf12", Standaard = "Ctrl+Alt+F12", Mods = Ctrl | Alt, Vk = (uint)Keys.F12 },
            new Keuze { Id = "ctrlshiftf12", Standaard = "Ctrl+Shift+F12", Mods = Ctrl | Shift, Vk = (uint)Keys.F12 }
        };

        internal class Keuze
        {
            public string Id;
            public string Standaard;
            public uint Mods;
            public uint Vk;
            public uint Vk2;

            public string Naam
            {
                get
                {
                    string gevonden = Teksten.T("KeyName_" + Id);
                    return gevonden.StartsWith("KeyName_") ? Standaard : gevonden;
                }
            }

            public override string ToString()
            {
                return Naam;
            }
        }

        private static Keuze Zoek(Keuze[] lijst, string id)
        {
            foreach (Keuze keuze in lijst)
            {
                if (keuze.Id == id)
                {
                    return keuze;
                }
            }
            return lijst[0];
        }

        public static Keuze Houd
        {
            get
            {
                return Zoek(HoudToetsen, Instellingen.Tekst("HoudToets", "lctrlshift"));
            }
        }

        public static Keuze Vast
        {
            get
            {
                return Zoek(VastToetsen, Instellingen.Tekst("VastToets", "ctrlaltspace"));
            }
        }

        public static bool IsWijzigtoets(uint vk)
        {
            return vk >= (uint)Keys.LShiftKey && vk <= (uint)Keys.RMenu;
        }

        public static string Lijst()
        {
            string houden = Instellingen.JaNee("RechterCtrl", true) ? Houd.Naam : Teksten.T("KeyOff");
            return string.Format(Teksten.T("KeyList"), houden, Vast.Naam);
        }

        public static void Venster(System.Windows.Forms.IWin32Window eigenaar, Dicteerder dicteerder)
        {
            using (Form venster = new Form())
            {
                venster.Text = Teksten.Kaal(Teksten.T("MiShortcuts"));
                venster.Font = new System.Drawing.Font("Segoe UI", 12F);
                venster.StartPosition = FormStartPosition.CenterParent;
                venster.FormBorderStyle = FormBorderStyle.FixedDialog;
                venster.MinimizeBox = false;
                venster.MaximizeBox = false;
                venster.ShowInTaskbar = false;
                venster.AutoSize = true;
                venster.AutoSizeMode = AutoSizeMode.GrowAndShrink;

                FlowLayoutPanel paneel = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.TopDown,
                    AutoSize = true,
                    Padding = new Padding(16),
                    WrapContents = false
                };
                paneel.Controls.Add(new Label { Text = Teksten.T("LblShortcuts"), AutoSize = true, MaximumSize = new System.Drawing.Size(620, 0), Margin = new Padding(0, 0, 0, 12) });
                CheckBox aan = new CheckBox
                {
                    Text = Teksten.T("CbHoldKey"),
                    AutoSize = true,
                    MaximumSize = new System.Drawing.Size(620, 0),
                    Checked = Instellingen.JaNee("RechterCtrl", true)
                };
                paneel.Controls.Add(aan);
                Label naamHouden = new Label { Text = Teksten.T("LblHoldKey"), AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
                ComboBox houden = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = 320,
                    AccessibleName = Teksten.Kaal(Teksten.T("LblHoldKey"))
                };
                houden.Items.AddRange(HoudToetsen);
                houden.SelectedItem = Houd;
                Label naamVast = new Label { Text = Teksten.T("LblLockKey"), AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
                ComboBox vast = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = 320,
                    AccessibleName = Teksten.Kaal(Teksten.T("LblLockKey"))
                };
                vast.Items.AddRange(VastToetsen);
                vast.SelectedItem = Vast;
                paneel.Controls.AddRange(new Control[] { naamHouden, houden, naamVast, vast });

                FlowLayoutPanel knoppen = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 16, 0, 0) };
                Button ok = new Button { Text = "OK", AutoSize = true, MinimumSize = new System.Drawing.Size(110, 44), DialogResult = DialogResult.OK };
                Button afbreken = new Button { Text = Teksten.T("BtnCancel"), AutoSize = true, MinimumSize = new System.Drawing.Size(110, 44), DialogResult = DialogResult.Cancel };
                knoppen.Controls.AddRange(new Control[] { ok, afbreken });
                paneel.Controls.Add(knoppen);

                venster.Controls.Add(paneel);
                venster.AcceptButton = ok;
                venster.CancelButton = afbreken;
                venster.Shown += (s, e) => aan.Focus();

                if (venster.ShowDialog(eigenaar) == DialogResult.OK)
                {
                    Instellingen.Zet("RechterCtrl", aan.Checked);
                    Instellingen.Zet("HoudToets", ((Keuze)houden.SelectedItem).Id);
                    Instellingen.Zet("VastToets", ((Keuze)vast.SelectedItem).Id);
                    Instellingen.Bewaar();
                    dicteerder.Herstart();
                    Spraak.Zeg(string.Format(Teksten.T("MsgShortcutsSaved"), aan.Checked ? Houd.Naam : Teksten.T("KeyOff"), Vast.Naam));
                }
            }
        }
    }
}

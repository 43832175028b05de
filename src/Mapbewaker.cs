using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SpraakNaarTekst {

	// Mapbewaker: verwerkt de audiobestanden in een map en zet de teksten op dezelfde plaats (naast het geluidsbestand,
	// met dezelfde naam, .txt of .docx). Kernvereiste: bij een herstart (of bij ons sluiten) gaat geen enkel bestand verloren.
	// Daarom:
	//   - de naam van een bestand wordt pas als ‘Gedaan’ opgeslagen nádat de tekst op schijf staat, en altijd via VeiligBestand;
	//   - staat naast een bestand al een tekst, dan is dat bestand al verwerkt (ook nadat Gedaan is gewist);
	//   - bij een nieuwe map kiest de gebruiker of de bestanden die er al staan ook worden verwerkt;
	//   - het bestand wordt in stukken van 30 seconden uitgeschreven, dus het kan om urenlange opnames gaan.
	// Wordt het werk afgebroken (crash, stroom weg...), dan wordt het bestand bij de volgende start weer opgepakt.
	// Het werk loopt op een losse draad en wacht zolang er wordt gedicteerd.
	internal class Mapbewaker {
		public static bool Word = false;
		private static bool vertalen = false;

		// Vertaling naar het Engels (Whisper vertaalt van de taal van het bestand); alleen zinvol bij een niet-Engelse spraak.
		public static bool Vertalen {
			get { return vertalen && Modellen.Taal != "en"; }
			set { vertalen = value; }
		}

		private static string Bestand {
			get { return Path.Combine(Mappen.Lokaal, "mapbewaker.json"); }
		}

		public static bool Aan {
			get { return Map.Length > 0; }
		}

		public Mapbewaker(Form venster, Func<bool> dicteren, Action naKlaar) {
			this.venster = venster;
			this.dicteren = dicteren;
			this.naKlaar = naKlaar;
			klok.Interval = 15000;
			klok.Tick += (s, e) => Kijk();
		}

		public void Start() {
			Laden();
			if (Program.ProefStart) return;
			klok.Start();
		}

		public void Stop() {
			klok.Stop();
			stoppen = true;
		}

		// De map en de instellingen staan in een eigen bestand; de namen in Gedaan worden bij een wisseling van map niet gewist,
		// de controle op een aanwezige tekst naast het bestand vangt dat op.
		public static void Laden() {
			Map = "";
			Word = false;
			Vertalen = false;
			Gedaan.Clear();
			Dictionary<string, object> gegevens = VeiligBestand.LeesJson(Bestand) as Dictionary<string, object>;
			if (gegevens == null) return;
			object waarde;
			if (gegevens.TryGetValue("Map", out waarde) && waarde is string) Map = (string)waarde;
			if (gegevens.TryGetValue("Word", out waarde) && waarde is bool) Word = (bool)waarde;
			if (gegevens.TryGetValue("Vertalen", out waarde) && waarde is bool) Vertalen = (bool)waarde;
			if (gegevens.TryGetValue("Gedaan", out waarde) && waarde is object[]) {
				foreach (object item in (object[])waarde) {
					if (item is string) Gedaan.Add((string)item);
				}
			}
		}

		public static void Bewaar() {
			List<string> gedaan = Gedaan.ToList();
			if (gedaan.Count > 2000) {
				gedaan = gedaan.Skip(gedaan.Count - 2000).ToList(); // de oudste gaan eerst; ze zijn immers al klaar
				Gedaan.Clear();
				foreach (string item in gedaan) Gedaan.Add(item);
			}
			try {
				VeiligBestand.SchrijfJson(Bestand, new Dictionary<string, object> {
					{ "Map", Map }, { "Word", Word }, { "Vertalen", vertalen },
					{ "Gedaan", gedaan.ToArray() }
				});
			} catch (Exception fout) {
				Logboek.Fout("Mapbewaker opslaan", fout);
			}
		}

		// ---- internals ---------------------------------------------------------------------------------------------

		private const int StukSeconden = 30;

		private readonly Form venster;
		private readonly Func<bool> dicteren;
		private readonly Action naKlaar;
		private readonly System.Windows.Forms.Timer klok = new System.Windows.Forms.Timer();
		private readonly Dictionary<string, string> vorigeKeer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private Thread draad;
		private volatile bool stoppen;
		private bool ffmpegGemeld;
		private bool modelGemeld;
		private readonly HashSet<string> mislukt = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // mislukt in deze sessie; pas bij de volgende start opnieuw

		// Naam|grootte van de verwerkte bestanden
		private static readonly HashSet<string> Gedaan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		private static string Sleutel(FileInfo f) { return f.Name + "|" + f.Length; }

		private static string Uitvoer(string pad, bool word) {
			return Path.Combine(Path.GetDirectoryName(pad), Path.GetFileNameWithoutExtension(pad) + (word ? ".docx" : ".txt"));
		}

		private static bool IsAudio(FileInfo f) {
			if (f.Name.StartsWith(".") || f.Name.StartsWith("~")) return false;
			if ((f.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary)) != 0) return false;
			return Bestandskiezer.Soorten.Contains(f.Extension);
		}

		// De audiobestanden in de map die nog helemaal niet zijn aangepakt.
		private static List<FileInfo> NogTeDoen(string map) {
			List<FileInfo> bestanden = new List<FileInfo>();
			foreach (string pad in Directory.GetFiles(map)) {
				FileInfo info;
				try {
					info = new FileInfo(pad);
					if (!IsAudio(info)) continue;
				}
				catch (Exception) { continue; }
				if (Gedaan.Contains(Sleutel(info))) continue;
				if (File.Exists(Uitvoer(pad, false)) || File.Exists(Uitvoer(pad, true))) { Gedaan.Add(Sleutel(info)); continue; } // al verwerkt
				bestanden.Add(info);
			}
			return bestanden;
		}

		private void Kijk() {
			if (!Aan || (draad != null && draad.IsAlive) || dicteren() || UitschrijfVenster.Open) return;
			List<FileInfo> bestanden;
			try {
				if (!Directory.Exists(Map)) return;
				bestanden = NogTeDoen(Map);
			} catch (Exception fout) {
				Logboek.Waarschuwing("Mapbewaker", fout.Message); // bijv. map op een (tijdelijk) niet-bereikbare schijf
				return;
			}
			// Een bestand pas nemen als het een hele kijk-ronde niet meer groeit, dan kan het geen opname zijn die nog loopt.
			Dictionary<string, string> nu = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			FileInfo kandidaat = null;
			foreach (FileInfo f in bestanden.OrderBy(x => x.LastWriteTimeUtc)) {
				if (mislukt.Contains(Sleutel(f))) continue;
				string versie = f.Length + "|" + f.LastWriteTimeUtc.Ticks;
				nu[f.FullName] = versie;
				string vorige;
				if (kandidaat == null && f.Length > 0 && vorigeKeer.TryGetValue(f.FullName, out vorige) && vorige == versie) {
					if ((DateTime.UtcNow - f.LastWriteTimeUtc).TotalSeconds >= 10 && KanLezen(f.FullName)) kandidaat = f;
				}
			}
			vorigeKeer.Clear();
			foreach (KeyValuePair<string, string> kv in nu) vorigeKeer[kv.Key] = kv.Value;
			if (kandidaat == null) return;
			if (!string.Equals(kandidaat.Extension, ".wav", StringComparison.OrdinalIgnoreCase) && FFmpeg.Ffmpeg == null && !FFmpeg.Zoek()) {
				if (!ffmpegGemeld) { ffmpegGemeld = true; Geluidjes.Speel(Geluid.Fout, false); Spraak.Zeg(Teksten.T("SayWatchNoFfmpeg")); }
				return; // niet als ‘verwerkt’ markeren; als FFmpeg er is, gaat dit bestand alsnog terug
			}
			string modelPad = Modellen.Pad(Modellen.Voor(Vertalen));
			if (modelPad == null) {
				if (!modelGemeld) { modelGemeld = true; Geluidjes.Speel(Geluid.Fout, false); Spraak.Zeg(Teksten.T(Vertalen ? "SayNoTranslateModel" : "SayNoModel")); }
				return;
			}
			// Starten.
			string pad = kandidaat.FullName;
			string sleutel = Sleutel(kandidaat);
			bool word = Word;
			bool vertalen = Vertalen;
			Spraak.Status(string.Format(Teksten.T("StatusWatchBusy"), kandidaat.Name));
			Logboek.Info("Mapbewaker", "Begin: " + kandidaat.Name);
			stoppen = false;
			draad = new Thread(delegate() {
				string tekst = null;
				string fout = null;
				try {
					tekst = Werk(pad, modelPad, word, vertalen);
				}
				catch (Exception e) {
					Logboek.Fout("Mapbewaker", e);
					fout = e.Message;
				}
				if (stoppen) return;
				try {
					venster.BeginInvoke((Action)delegate() { Klaar(pad, sleutel, tekst, fout); });
				}
				catch (Exception) { }
			});
			draad.IsBackground = true;
			draad.Priority = ThreadPriority.BelowNormal;
			draad.Start();
		}

		private static bool KanLezen(string pad) {
			try {
				using (FileStream proef = new FileStream(pad, FileMode.Open, FileAccess.Read, FileShare.Read)) { return true; }
			}
			catch (Exception) { return false; }
		}

		// Het bestand in stukken van 30 seconden uitschrijven en de tekst aan het eind naast het bestand bewaren.
		private string Werk(string pad, string modelPad, bool word, bool vertalen) {
			float[] alles = FFmpeg.Lees16kMono(pad, Instellingen.JaNee("RuisFilter", true));
			string hint = Woordenboek.Hint();
			string taal = Modellen.TaalVoor(modelPad, alles);
			vertalen = vertalen && taal != "en";
			string prompt = Nabewerking.Prompt(false, vertalen || taal == "en");
			List<Stuk> stukken = new List<Stuk>();
			int begin = 0;
			while (begin < alles.Length) {
				if ((dicteren() || UitschrijfVenster.Open) && !stoppen) { Thread.Sleep(500); continue; } // dicteren of een uitschrijfvenster gaat voor
				if (stoppen) return null;
				int eind = UitschrijfVenster.KnipPunt(alles, begin, StukSeconden);
				float[] stuk = new float[eind - begin];
				Array.Copy(alles, begin, stuk, 0, stuk.Length);
				List<Stuk> klaar = Herkenner.UitschrijvenMetTijden(modelPad, stuk, taal, prompt, null, TimeSpan.FromSeconds(begin / 16000d), vertalen);
				UitschrijfVenster.VoegToe(stukken, klaar, hint, prompt);
				begin = eind;
			}
			string tekst = UitschrijfVenster.AlsTekst(stukken);
			if (tekst.Length == 0) return "";
			string uitvoer = Uitvoer(pad, word);
			if (word) {
				TekstVenster.Word(uitvoer, tekst);
			} else {
				File.WriteAllText(uitvoer, tekst, new UTF8Encoding(true));
			}
			return tekst;
		}

		private void Klaar(string pad, string sleutel, string tekst, string fout) {
			if (fout == null) Gedaan.Add(sleutel); // pas nu als klaar: de tekst naast het bestand is in Werk al geschreven
			Bewaar();
			string naam = Path.GetFileName(pad);
			if (fout != null) {
				mislukt.Add(sleutel); // niet als ‘Gedaan’: bij de volgende start gaat het weer terug
				Geluidjes.Speel(Geluid.Fout, false);
				Spraak.Zeg(string.Format(Teksten.T("ErrWatchFile"), naam, fout));
				return;
			}
			if (string.IsNullOrEmpty(tekst)) {
				Spraak.Zeg(string.Format(Teksten.T("MsgWatchNothing"), naam));
				return;
			}
			Logboek.Info("Mapbewaker", "Klaar: " + naam);
			try { Geschiedenis.Toevoegen(tekst, naam); } catch (Exception e) { Logboek.Fout("Geschiedenis", e); }
			try { Teller.Bestand(tekst); } catch (Exception e) { Logboek.Fout("Teller", e); }
			naKlaar();
			Geluidjes.Speel(Geluid.Klaar, false);
			Spraak.Zeg(string.Format(Teksten.T("MsgWatchDone"), naam));
		}

		// ---- venster (licht gewijzigde Dialoog-stijl met een mapkeuze) ---------------------------------------------
		public static string Map = "";

		public static void Venster(Form eigenaar) {
			using (Form f = new Form()) {
				f.Text = Teksten.Kaal(Teksten.T("MiWatchFolder"));
				f.Font = new Font("Segoe UI", 12f);
				f.StartPosition = FormStartPosition.CenterParent;
				f.FormBorderStyle = FormBorderStyle.FixedDialog;
				f.MinimizeBox = false;
				f.MaximizeBox = false;
				f.ShowInTaskbar = false;
				f.AutoSize = true;
				f.AutoSizeMode = AutoSizeMode.GrowAndShrink;

				FlowLayoutPanel paneel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(16), WrapContents = false };
				paneel.Controls.Add(new Label { Text = Teksten.T("LblWatchFolder"), AutoSize = true, MaximumSize = new Size(620, 0), Margin = new Padding(0, 0, 0, 12) });
				CheckBox aan = new CheckBox { Text = Teksten.T("ChkWatchFolder"), AutoSize = true, MaximumSize = new Size(620, 0), Checked = Mapbewaker.Aan };
				paneel.Controls.Add(aan);
				paneel.Controls.Add(new Label { Text = Teksten.T("LblWatchMap"), AutoSize = true, Margin = new Padding(0, 12, 0, 0) });
				TextBox map = new TextBox { Width = 620, ReadOnly = true, Text = Mapbewaker.Map, AccessibleName = Teksten.Kaal(Teksten.T("LblWatchMap")) };
				paneel.Controls.Add(map);
				Button bladeren = new Button { Text = Teksten.T("BtnBrowse"), AutoSize = true, MinimumSize = new Size(140, 40) };
				bladeren.Click += (s, e) => {
					string start = Directory.Exists(map.Text) ? map.Text : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
					string gekozen = MapKiezer.Kies(f, start);
					if (!string.IsNullOrEmpty(gekozen)) { map.Text = gekozen; aan.Checked = true; Spraak.Zeg(gekozen); }
				};
				paneel.Controls.Add(bladeren);
				paneel.Controls.Add(new Label { Text = Teksten.T("LblWatchSaveAs"), AutoSize = true, Margin = new Padding(0, 12, 0, 0) });
				ComboBox opslaan = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320, AccessibleName = Teksten.Kaal(Teksten.T("LblWatchSaveAs")) };
				opslaan.Items.Add(Teksten.T("ItemWatchTxt"));
				opslaan.Items.Add(Teksten.T("ItemWatchDocx"));
				opslaan.SelectedIndex = Mapbewaker.Word ? 1 : 0;
				paneel.Controls.Add(opslaan);
				CheckBox vertalen = new CheckBox { Text = Teksten.T("ChkWatchTranslate"), AutoSize = true, MaximumSize = new Size(620, 0), Checked = Mapbewaker.Vertalen, Margin = new Padding(0, 12, 0, 0) };
				paneel.Controls.Add(vertalen);
				FlowLayoutPanel knoppen = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 16, 0, 0) };
				Button ok = new Button { Text = "OK", AutoSize = true, MinimumSize = new Size(110, 44) };
				Button annuleren = new Button { Text = Teksten.T("BtnCancel"), AutoSize = true, MinimumSize = new Size(110, 44), DialogResult = DialogResult.Cancel };
				ok.Click += (s, e) => {
					if (aan.Checked && !Directory.Exists(map.Text)) {
						Melding.Info(f, Teksten.T("MsgWatchChooseFolder"));
						bladeren.Focus();
						return; // f.DialogResult blijft ‘geen’, het venster gaat niet dicht
					}
					f.DialogResult = DialogResult.OK;
				};
				knoppen.Controls.AddRange(new Control[] { ok, annuleren });
				paneel.Controls.Add(knoppen);
				f.Controls.Add(paneel);
				f.AcceptButton = ok;
				f.CancelButton = annuleren;
				f.Shown += (s, e) => aan.Focus();
				if (f.ShowDialog(eigenaar) != DialogResult.OK) return;
				string nieuweMap = aan.Checked ? map.Text : "";
				bool mapGewisseld = !string.Equals(nieuweMap, Mapbewaker.Map, StringComparison.OrdinalIgnoreCase);
				Mapbewaker.Map = nieuweMap;
				Mapbewaker.Word = opslaan.SelectedIndex == 1;
				Mapbewaker.Vertalen = vertalen.Checked;
				if (Mapbewaker.Aan && mapGewisseld) {
					// De bestanden die al in de nieuwe map staan ook verwerken? Dat kan de gebruiker kiezen.
					List<FileInfo> oud;
					try { oud = Mapbewaker.NogTeDoen(Mapbewaker.Map); } catch (Exception) { oud = new List<FileInfo>(); }
					if (oud.Count > 0 && !Melding.JaNee(eigenaar, string.Format(Teksten.T("AskWatchExisting"), oud.Count))) {
						foreach (FileInfo info in oud) Mapbewaker.Gedaan.Add(Mapbewaker.Sleutel(info));
					}
				}
				Mapbewaker.Bewaar();
				if (!Mapbewaker.Aan) { Spraak.Zeg(Teksten.T("MsgWatchOff")); return; }
				FFmpeg.VraagOmDownload(eigenaar);
				if (Modellen.Pad(Modellen.Voor(Mapbewaker.Vertalen)) == null) Melding.Info(eigenaar, Teksten.T(Mapbewaker.Vertalen ? "SayNoTranslateModel" : "SayNoModel"));
				Spraak.Zeg(string.Format(Teksten.T("MsgWatchOn"), Mapbewaker.Map));
			}
		}
	}
}

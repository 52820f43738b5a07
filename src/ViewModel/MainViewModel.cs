/*
 * Tracks the opened dbStaj, its Zvirata list and the current Kontrola, and exposes derived display
 * properties whose change notifications are chained through the ObservableProperty attributes.
 * ParamsDictChanged reacts to a returning detail page named under the "Detail" key by reopening
 * the Staj or Kontrola, or by refreshing. PrenosHzop merges confirmed dbHzop records into Zvirata,
 * clearing collar or lactation data for certain Zmena codes, then stamps and reopens the Staj.
 * ImportNadoju reads a picked CSV, detects its column layout, matches rows to animals through
 * NajitZvirata and writes Nadoj values into dbKontrolaPol items. Long operations set Working,
 * which Konec and SetKontrola check before acting.
 */
using System;
using System.Runtime;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using QuadeTec;
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTecCommon;

using Microsoft.Maui.Controls;
namespace QuadeTec.ViewModel
{
	/// <summary>
	/// Main View Model
	/// </summary>
	public partial class MainViewModel : cBaseViewModel
	{
        /// <summary>
        /// cVybratStaj is shown as the Staj number while none is open, and cNikdy replaces the sync
        /// time when DatumSync is null.
        /// </summary>
        const String cVybratStaj = "Vybrat stáj...";
		const String cNikdy = "Žádná data";
		const String cNacitam = "Načítám...";
		const String cSyncStaj = "Stahování zvířat, prosím čekejte...";
		const String cSyncObojky = "Stahování obojků, prosím čekejte...";

		#region Model

        /// <summary>
        /// Every property that reads OtevrenaStaj is listed here, so a new Staj-derived property
        /// needs its own NotifyPropertyChangedFor or its bindings go stale.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(JeOtevrenaStaj))]
        [NotifyPropertyChangedFor(nameof(OtevrenaStajCislo))]
        [NotifyPropertyChangedFor(nameof(OtevrenaStajLastSync))]
        [NotifyPropertyChangedFor(nameof(OtevrenaStajLastSyncColor))]
        [NotifyPropertyChangedFor(nameof(OtevrenaStajJsouData))]
        [NotifyPropertyChangedFor(nameof(KoopVisible))]
        [NotifyPropertyChangedFor(nameof(ZvirataEnabled))]
        [NotifyPropertyChangedFor(nameof(ZobrazitNeSpojeneStaje))]
        [NotifyPropertyChangedFor(nameof(ZobrazitSberDat))]
        [NotifyPropertyChangedFor(nameof(OtevrenaStajVeSpojeni))]
        dbStaj otevrenaStaj;

        /// <summary>
        /// Replacing the list re-raises the counts and flags derived from it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ZvirataCount))]
        [NotifyPropertyChangedFor(nameof(ObojkyCount))]
        [NotifyPropertyChangedFor(nameof(OtevrenaStajJsouData))]
        [NotifyPropertyChangedFor(nameof(KoopVisible))]
        List<dbZvire> zvirata;

        [ObservableProperty]
        private dbKontrola kontrola;

        [ObservableProperty]
        List<int> intervalValues;

        /// <summary>
        /// Only values 1 to 3 make one of Vz1..Vz3 true.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Vz1))]
        [NotifyPropertyChangedFor(nameof(Vz2))]
        [NotifyPropertyChangedFor(nameof(Vz3))]
        int poradiVzorku;

        [ObservableProperty]
        int pocetVzorku1;

        [ObservableProperty]
        int pocetVzorku2;

        [ObservableProperty]
        int pocetVzorku3;

        [ObservableProperty]
        bool bezRad;

        /// <summary>
        /// BezVzorku and BezNadoju disable each other's checkbox, so at most one can be switched on
        /// through the UI.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(BezNadojuEnabled))]
        bool bezVzorku;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(BezVzorkuEnabled))]
        bool bezNadoju;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HzopPrenosText))]
        bool jsouDataHzopPrenos;

        /// <summary>
        /// Besides texts, this re-evaluates CanExecute of both lockable commands, which depend on
        /// JeOdemceno.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(UzavritOtevritText))]
        [NotifyPropertyChangedFor(nameof(HzopPrenosText))]
        [NotifyPropertyChangedFor(nameof(JeOdemceno))]
        [NotifyCanExecuteChangedFor(nameof(OtevritDetailLockableCommand))]
        [NotifyCanExecuteChangedFor(nameof(PrenosHzopCommand))]
        bool kontrolaUzavreno;

        [ObservableProperty]
        DateTime? kontrolaDatumUzavreni;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SyncPozadi))]
        bool jsouDataSync;

        private bool FLoading;

        private bool FInitFinished;

		#endregion


		/// <summary>
		/// Being async void, the caller does not wait for the question dialog and server delete in
		/// the KontrolyViewModel branch.
		/// </summary>
		protected async override void ParamsDictChanged(alnenexXmlDictionary<string, object> AValue)
		{
			base.ParamsDictChanged(AValue);

			GC.Collect();
			// Only dictionaries carrying "Detail", the name of the page returning, are handled.
			if (AValue.ContainsKey("Detail") == false) return;

			switch (AValue["Detail"].ToString())
			{
				case "ConfigViewModel":
                    OnPropertyChanged(nameof(OpravnenkaTechnik));
                    OnPropertyChanged(nameof(JeTestovaci));
					App.Comm.SetConfig(App.Nastaveni);
					// The mere presence of "Staj" closes the open Staj; its value is ignored.
					if (AValue.ContainsKey("Staj")) { OtevrenaStaj = null; }
					break;
				case "DojirnaViewModel":
					// Both backups are cleared and saved before the Staj is reopened.
					App.Nastaveni.StajBackup = null;
					App.Nastaveni.DojirnaBackup = null;
					App.Nastaveni.SaveAsync();
                    OtevritStaj();
                    break;
				case "KontrolyViewModel":
					// Assumes a Staj is open; a help Staj is closed whether or not its server file
					// is deleted, otherwise the Kontrola is opened.
					if (OtevrenaStaj.Help_Visible)
					{
						if (await DoLogQuestion(AMethodName: nameof(ParamsDictChanged), AText: "Smazat soubor ze serveru?", ACaption: "Dotaz") == DialogResult.Ano)
						{
							await App.Comm.Help_Delete(OtevrenaStaj.FHelpFileName);
						}
						OtevrenaStaj = null;
					}
					else
					{
                        OtevritKontrolu();
					}
					break;
				case "SyncViewModel":
					// Here "Staj" carries the Staj to open, before Refresh runs.
					if (AValue.ContainsKey("Staj")) { OtevrenaStaj = (dbStaj)AValue["Staj"]; }
					Refresh();
					break;
				case "HzopViewModel":
                    OtevritStaj();
					break;
				case "ObojkyEditViewModel":
                    OtevritStaj();
					break;
                case "SvozViewModel":
                    Refresh();
                    OtevritDetail("dlgSvoz");
					break;
            }
		}


		#region Heads

		/// <summary>
		/// A new list of 1, 2 and 3 is built on each read.
		/// </summary>
		public List<int> DenniDobaValues
		{
			get
			{
				return new List<int>() { 1, 2, 3 };
			}
		}

		/// <summary>
		/// Copies DenniDoba and Interval into Kontrola; skipped while Working or with no Kontrola,
		/// and the save is not awaited.
		/// </summary>
		private void SetKontrola()
		{
			if ((Working == false) && (Kontrola != null))
			{
				Kontrola.DenniDoba = DenniDoba;
				Kontrola.Interval = Interval;
				Kontrola.SaveAsync(AForceNew: false);
			}
		}

		public bool Vz1 => PoradiVzorku == 1;
		public bool Vz2 => PoradiVzorku == 2;
		public bool Vz3 => PoradiVzorku == 3;
		public bool BezVzorkuEnabled => !BezNadoju;
		public bool BezNadojuEnabled => !BezVzorku;

		/// <summary>
		/// False when no Staj is open, because the null-conditional comparison yields false, and
		/// also when no item has JeZvire.
		/// </summary>
		public bool KoopVisible => OtevrenaStajJsouData && OtevrenaStaj?.JeSpojena == false;
		public bool ZobrazitNeSpojeneStaje => JeOtevrenaStaj && OtevrenaStaj.JeSpojena == false;
		public bool ZvirataEnabled => JeOdemceno && ZobrazitNeSpojeneStaje;
		/// <summary>
		/// A Staj counts as linked once IdSpojene is set; ZobrazitSberDat is its inverse.
		/// </summary>
		public bool OtevrenaStajVeSpojeni => OtevrenaStaj?.IdSpojene != null;

		public bool ZobrazitSberDat => OtevrenaStajVeSpojeni == false;

		public bool JeOtevrenaStaj => OtevrenaStaj != null;

		public string OtevrenaStajCislo => JeOtevrenaStaj ? OtevrenaStaj.ID.ToString() : cVybratStaj;

		public bool OtevrenaStajJsouData => ZvirataCount > 0;

		/// <summary>
		/// Format is day.month.year hours:minutes.
		/// </summary>
		public string OtevrenaStajLastSync => OtevrenaStaj?.DatumSync?.ToString("dd.MM.yyyy HH:mm") ?? cNikdy;


        /// <summary>
        /// Red covers both a never-synced Staj and one that MLConstants.JeStara reports as old with
        /// argument 5.
        /// </summary>
        public Color OtevrenaStajLastSyncColor => (OtevrenaStaj?.DatumSync != null && !MLConstants.JeStara(OtevrenaStaj.DatumSync, 5)) ? Colors.Black : Colors.Red;

		/// <summary>
		/// ZvirataCount counts only items with JeZvire, while ObojkyCount counts every item holding
		/// an Obojek.
		/// </summary>
		public int ZvirataCount => Zvirata?.Count(x => x.JeZvire) ?? 0;
		public int ObojkyCount => Zvirata?.Count(x => x.Obojek != null) ?? 0;


		public bool JeTestovaci => App.Nastaveni?.MLIsTestServer ?? false;
		/// <summary>
		/// Opravnenka 7 and Technik 42 give "007/042"; null settings leave empty parts around the
		/// slash.
		/// </summary>
		public String OpravnenkaTechnik => string.Format("{0:D3}/{1:D3}", App.Nastaveni?.MLOpravnenka, App.Nastaveni?.MLTechnik);

		/// <summary>
		/// Gray while the Kontrola is closed, red when HZOP data waits for transfer, black
		/// otherwise.
		/// </summary>
		public Color HzopPrenosText => KontrolaUzavreno ? App.GetResoucesColor("GrayText") : (JsouDataHzopPrenos == true ? Colors.Red : Colors.Black);
		public String UzavritOtevritText => KontrolaUzavreno ? "Otevřít" : "Uzavřít";
		public bool JeOdemceno => KontrolaUzavreno == false;

		public Color SyncPozadi => JsouDataSync ? Colors.Yellow : Colors.DarkGray;
		#endregion

		#region Konec command

		[RelayCommand]
		private async Task Konec()
		{
			// Ignored while another operation is running.
			if (Working == true) return;

			if (await App.DoLogQuestion(AMethodName: nameof(Konec), AText: "Opravdu chcete ukončit aplikaci?", ACaption: "Ukončit aplikaci") == DialogResult.Ano)
			{
				Microsoft.Maui.Controls.Application.Current.Quit();
			}
		}

		#endregion

		#region Open Detail command

		/// <summary>
		/// Wraps OtevritDetail so it is disabled while the Kontrola is closed.
		/// </summary>
		[RelayCommand(CanExecute = nameof(JeOdemceno))]
		private async Task OtevritDetailLockable(String APageName)
		{
			OtevritDetail(APageName);
		}

		#endregion

		#region Nacteni HZOP command

		/// <summary>
		/// When true, the confirmation question in PrenosHzop is skipped.
		/// </summary>
		private bool FLoadingKoop = false;

		[RelayCommand(CanExecute = nameof(JeOdemceno))]
		async Task PrenosHzop()
		{
			if (FLoadingKoop == true || await DoLogQuestion(AMethodName: nameof(PrenosHzop), AText: "Načíst potvrzené záznamy HZOP do seznamu krav?", ACaption: "Dotaz") == DialogResult.Ano)
			{
				try
				{
					bool ok = true;
					Working = true;

					// Loads this Staj's dbHzop records with StavInt 1 or -1.
					List<dbHzop> ls = await SQLdatabase.Current.GetTableAsync<dbHzop>(x => x.RefStaj == OtevrenaStaj.ID && (x.StavInt == 1 || x.StavInt == -1));
					foreach (var rec in ls)
					{
						// Matching relies on dbZvire.Equals against a dbHzop; unmatched records
						// become new dbZvire entries, and both paths set NovaZmena to Zmena
						// prefixed with "H".
						dbZvire oZvire = Zvirata.FirstOrDefault(x => x.Equals(rec));
						if (oZvire != null)
						{
							oZvire.NovaZmena = "H" + rec.Zmena.ToString();
							oZvire.OverrideJeKrava = true;
						}
						else
						{
							oZvire = new dbZvire(rec.CisloProDB, "H" + rec.Zmena.ToString(), OtevrenaStaj, null, null, null, true)
							{
								OverrideJeKrava = true
							};
							Zvirata.Add(oZvire);
						}
						// The two code checks are exclusive: collar removal is tested first,
						// lactation reset only otherwise.
						if (dbZvire.JeVyrazovaciZnakProVymazObojku(rec.Zmena)) // vyrazovaci znak
						{
							DoLogInfoSilent(AMethodName: nameof(PrenosHzop), AText: $"detekovan vyrazovaci znak ({rec.Zmena}) -> krave ({oZvire}) mazu obojek ({oZvire.Obojek})...");
							// Must run before Obojek is cleared, because the query matches on the
							// current collar; the first open item bound to it (Vazba 1) is unbound
							// and re-pointed at the animal's Cislo.
							List<dbKontrolaPol> koopLs = await SQLdatabase.Current.GetTableAsync<dbKontrolaPol>(x => x.Uzavreno == false && x.RefStaj == OtevrenaStaj.ID && x.Vazba == 1 && x.OboCislo == oZvire.Obojek);
							if (koopLs?.Count > 0)
							{
								DoLogDebug(AMethodName: nameof(PrenosHzop), AText: $"provadim opravu vazby u kontroly ({koopLs[0]})...");
								koopLs[0].Vazba = 0;
								koopLs[0].ZvireCislo = oZvire.Cislo;
								await koopLs[0].SaveAsync();
							}
							oZvire.Obojek = null;

						}
						else if (dbZvire.JeVyrazovaciZnakProVymazLaktace(rec.Zmena))
						{
							DoLogInfoSilent(AMethodName: nameof(PrenosHzop), AText: $"detekovan vyrazovaci znak ({rec.Zmena}) -> krave ({oZvire}) mazu laktacni dny a minuly nadoj...");
							oZvire.PosledniNadoj = null;
							oZvire.LaktacniDny = null;
						}

						ok &= await oZvire.SaveAsync();

					}

					// Stamps the import time, then reopens the Staj so Zvirata and counts reload
					// from the database.
					OtevrenaStaj.DatumImportZHOP = DateTime.Now;
					await OtevrenaStaj.SaveAsync();
					await OtevritStaj();


				}
				catch (Exception ex)
				{
					await DoLogError(ex, nameof(PrenosHzop), "Načtení HZOP do seznamu krav se nezdařilo: ", LogMessageType.Dialog);
				}
				finally
				{
					Working = false;
				}

			}
		}

		#endregion

		#region Import nadoje

        /// <summary>
        /// Writes Nadoj slots 1 to APocetNadoju; with AJenAktualizovat, only animals that already
        /// have a kontrola item are updated.
        /// </summary>
        private async Task ImportNadoju(int APocetNadoju, bool AJenAktualizovat)
        {
			// Cancelling the picker returns before Working is set.
			var oFile = await FilePicker.PickAsync(new PickOptions { PickerTitle = "Vyberte soubor s nádoji", FileTypes = MyFuncs.FilePickerFileTypeCSV });
			if (oFile == null)
				return;

			Working = true;
			try
			{
				WorkingText = await MyFuncs.WaitText("Načítám soubor...", 10, nameof(ImportNadoju));
				var aRadky = await System.IO.File.ReadAllLinesAsync(oFile.FullPath);
				var sOddelovac = MyFuncs.UrciOddelovac(aRadky);

				// formát: export QuadeTec poznáme podle první řádky, ostatní podle počtu a obsahu sloupců první datové řádky
				// (název formátu je pořadí sloupců: C kráva, o obojek, N nádoj, D datum, P/p pozice, V vzorek, x nepoužito)
				bool JeKrava(string AText) => AText.Count(char.IsDigit) >= 6 && !AText.Any(x => ".,:".Contains(x));
				FormatImportu eFormat = FormatImportu.Unknown;
				string sSloupce = null;
				// A QuadeTec export is recognised by its first line and uses the fixed layout
				// oCNNNDDDPV.
				if (aRadky.FirstOrDefault().ToStringDef("").StartsWith(Constants.cKontrolyExportString))
				{
					eFormat = FormatImportu.QuadeTec;
					sSloupce = "oCNNNDDDPV";
				}
				else
				{
					// The first row with any cell passing JeKrava decides the format by its column
					// count; with four columns, an animal in column 0 gives CxNN, a dotted date in
					// column 3 gives oCND, else oCNN.
					var aPrvni = aRadky.Select(x => x.Split(sOddelovac)).FirstOrDefault(x => x.Any(JeKrava)) ?? [];
					eFormat = aPrvni.Length switch
					{
						8 => FormatImportu.CoxVpNNN,
						6 => FormatImportu.xxCxxN,
						5 => FormatImportu.CPDxN,
						4 when JeKrava(aPrvni[0]) => FormatImportu.CxNN,
						4 when aPrvni[3].Contains('.') && aPrvni[3].ParseAsDateTime() != null => FormatImportu.oCND,
						4 => FormatImportu.oCNN,
						_ => FormatImportu.Unknown
					};
					// The enum name is itself the column layout, e.g. CPDxN reads animal,
					// position, date, an ignored column, then Nadoj.
					sSloupce = eFormat.ToString();
				}
				if (eFormat == FormatImportu.Unknown)
				{
					await DoLogError(nameof(ImportNadoju), "Neznámý formát souboru!", LogMessageType.Dialog);
					return;
				}
				DoLogDebug(nameof(ImportNadoju), $"format {eFormat}");

				List<MySberData> aSeznam = new();
				// Rows with fewer cells than layout letters are skipped.
				foreach (var aRadek in aRadky.Select(x => x.Split(sOddelovac)).Where(x => x.Length >= sSloupce.Length))
				{
					var oData = new MySberData { Nadoje = new() };
					int iNadoj = 0, iDatum = 0;
					for (int i = 0; i < sSloupce.Length; i++)
					{
						string sHodnota = aRadek[i].Trim();
						switch (sSloupce[i])
						{
							case 'o': oData.obojek = sHodnota.ParseAsNullableInt(); break;
							case 'C': oData.OznKravy = sHodnota; break;
							// Nadoje is keyed from 1 in N-column order and unparsable cells still
							// advance the index, so layout oCNN with row "12;CZ123456;;14.5"
							// stores only Nadoje[2] = 14.5.
							case 'N':
								if (sHodnota.ParseAsNullableDouble() is double dNadoj)
									oData.Nadoje[++iNadoj] = dNadoj;
								else
									iNadoj++;
								break;
							case 'D':
								var dDatum = sHodnota.ParseAsDateTime();
								// D columns fill datum, datum2 and datum3 in order.
								if (++iDatum == 1) oData.datum = dDatum; else if (iDatum == 2) oData.datum2 = dDatum; else oData.datum3 = dDatum;
								break;
							case 'P':
							case 'p': oData.pozice = sHodnota.ParseAsNullableInt(); break;
							case 'V': oData.vzorek = sHodnota.ParseAsNullableLong(); break;
						}
					}
					// Header rows drop out here, since their animal cell fails JeKrava.
					if (JeKrava(oData.OznKravy.ToStringDef("")))
						aSeznam.Add(oData);
				}

				// The found-animal count is read from the completion source handed to
				// NajitZvirata, so writing waits until it is completed.
				TaskCompletionSource<int> tcs = new();
				await NajitZvirata(aSeznam, eFormat, tcs);
				int iNalezeno = await tcs.Task;

				WorkingText = await MyFuncs.WaitText("Zapisuji nádoje...", 10, nameof(ImportNadoju));
				var aKontrolaPol = await OtevrenaStaj.GetKontrolaPol();
				// Items are paired with Zvirata first so JeStejneZvire can match imported animals.
				aKontrolaPol.ForEach(x => x.SparovatZvire(Zvirata));
				int iZapsano = 0, iNove = 0;
				foreach (var oData in aSeznam.Where(x => x.Zvire != null && x.Nadoje.Count > 0))
				{
					var oPol = aKontrolaPol.FirstOrDefault(x => x.JeStejneZvire(oData.Zvire));
					// Items marked JeVyrazena are never overwritten; missing items are created
					// only when AJenAktualizovat is false.
					if (oPol?.JeVyrazena() == true || (oPol == null && AJenAktualizovat))
						continue;
					if (oPol == null)
					{
						oPol = AddKontrolaPol(oData, aKontrolaPol);
						iNove++;
					}
					// Slots above APocetNadoju are ignored, e.g. with 2 a parsed Nadoje[3] is not
					// written.
					for (int i = 1; i <= APocetNadoju; i++)
						if (oData.Nadoje.TryGetValue(i, out double dNadoj))
							oPol.SetNadoj(i, dNadoj);
					await oPol.SaveAsync();
					iZapsano++;
				}
				await DoLogInfo(nameof(ImportNadoju), $"Načteno {aSeznam.Count} řádků, nalezeno {iNalezeno} zvířat, zapsány nádoje u {iZapsano} ({iNove} nových).", "Informace", LogMessageType.Dialog);
			}
			catch (Exception ex)
			{
				await DoLogError(ex, nameof(ImportNadoju), "Import nádojů se nezdařil: ", LogMessageType.Dialog);
			}
			finally
			{
				Working = false;
			}
			// Reached after success or a caught error, but not after cancel or an unknown format,
			// whose returns leave the method.
			await OtevritStaj();
        }

		#endregion

    }
}

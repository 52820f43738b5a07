/*
 * Downloads the cow list for the open stable from the server and replaces the stable's locally
 * stored animals with it. StahnoutZvirata refuses joined stables. It needs a connection and does
 * not run while a non-old check is closed. It asks before erasing an old check or merging into a
 * check in progress. Animals matched by items of a check in progress are kept even if the server
 * no longer lists them. Afterwards the stable's sync fields are reset and the stable is reopened.
 */
using CommunityToolkit.Mvvm.Input;
using QuadeTec.Model;
using QuadeTec.Pages;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuadeTec.ViewModel
{
    public partial class MainViewModel : cBaseViewModel
    {
		private enum FormatImportu
		{
			/// <summary>
			/// Unknown is -1, so the remaining members number from 0 upward.
			/// </summary>
			Unknown = -1,
			QuadeTec,
			oCNN,
			CxNN,
			CPDxN,
			xxCxxN,
			oCND,
			CoxVpNNN,
		}

        [RelayCommand]
        public async Task StahnoutZvirata()
		{
			if (OtevrenaStaj?.JeSpojena == true)
			{
                await DoLogError("StahnoutZvirata", "Spojené stáje - seznam nelze stáhnout!", LogMessageType.Dialog);
                return;
			}

			bool connection = await App.CheckConnection(true);
			// A null Kontrola passes this test, so a stable with no check loaded is downloaded
			// without any question.
			if (connection && OtevrenaStaj != null && !(Kontrola?.JeStaraKontrola == false && Kontrola?.Uzavreno == true))
			{
				if (Kontrola != null && Kontrola.JeStaraKontrola)
				{
					var count = await PocetKontrolaPol();
					if (DialogResult.Ano != await App.DoLogQuestion("StahnoutZvirata", $"Byla nalezena stará kontrola obsahující několik záznamů ({count}) a tato akce data VYMAŽE! Opravdu pokračovat?"))
						return;
				}

				if (Kontrola != null)
				{
					var count = await PocetKontrolaPol();
					if (count > 0 && !Kontrola.JeStaraKontrola)
					{
						if (DialogResult.Ano != await App.DoLogQuestion("StahnoutZvirata", $"Rozpracovaná kontrola obsahuje několik záznamů ({count}), stáhnout nová data a sloučit?"))
							return;
					}
				}

				try
				{
					Working = true;

					var aZvirataVKontrole = new List<dbZvire>();

					App.DoLogDebug("StahnoutZvirata", $"Stahovani krav staje {OtevrenaStaj.ID}...");

					WorkingText = await MyFuncs.WaitText(cSyncStaj, 10, "StahnoutZvirata");

					var data = await App.Comm.DownloadZvirataAsync(OtevrenaStaj.ID.ToString(), QuadeTecCommon.MLTypZvirat.Kravy);

					// Returning here still runs the finally block, so Working is cleared.
					if (App.IsNewApkAvailable)
						return;

					// A lactation-day value of 0 is stored as null rather than zero.
					var aStazenaZvirata = data.Select(x => new dbZvire(x.cislo, x.zmena, OtevrenaStaj, x.obojek, x.nadoj, x.laktacniDny == 0 ? null : x.laktacniDny, false) { OverrideJeKrava = true }).ToList();

					WorkingText = await MyFuncs.WaitText("Ukládání dat...", 10, "StahnoutZvirata");

					var aKontrolaPol = await OtevrenaStaj.GetKontrolaPol(null, 0);

					// With no check loaded, an old check, or no check items, local send data is
					// wiped and the check reopened; an old check also clears the Hzop tables.
					if ((Kontrola?.JeStaraKontrola ?? true) || (aKontrolaPol?.Count ?? 0) == 0)
					{
						SQLdatabase.ClearTableType typMazat = SQLdatabase.ClearTableType.Odeslani;
						if (Kontrola?.JeStaraKontrola ?? false)
							typMazat |= SQLdatabase.ClearTableType.Hzop;

						await SQLdatabase.Current.ClearTablesAsync(OtevrenaStaj.ID, typMazat);
						await OtevritKontrolu();
					}
					else
					{
						// Keeps current animals that any check item pairs with, so the merge does
						// not orphan recorded items.
						aZvirataVKontrole.AddRange(Zvirata.Where(x => { return aKontrolaPol.Exists(y => y.SparovatZvire([x])); }));
					}

					if (aZvirataVKontrole.Count() > 0)
					{
                        // Kept animals are matched to downloaded ones by Cislo; only those absent
                        // from the download are added, with ID set to -1.
                        foreach (dbZvire zvire in aZvirataVKontrole.Where(z => !aStazenaZvirata.Exists(x => x.Cislo == z.Cislo)))
						{
							zvire.ID = -1;
							aStazenaZvirata.Add(zvire);
						}
					}

					// The whole animal table is cleared before the merged list is inserted, and
					// Kontrola is dropped so OtevritStaj loads it again.
					await SQLdatabase.Current.ClearTablesAsync(OtevrenaStaj.ID, SQLdatabase.ClearTableType.Zvirata);
					Kontrola = null;

					await SQLdatabase.Current.InsertAllAsync(aStazenaZvirata, true);

					OtevrenaStaj.DatumSync = DateTime.Now;
					OtevrenaStaj.DatumObo = null;
					OtevrenaStaj.OboZdroj = ObojkyZdroj.Server;
					OtevrenaStaj.DatumImportZHOP = null;
					await OtevrenaStaj.SaveAsync(false);
					OnPropertyChanged("OtevrenaStajLastSync");
					OnPropertyChanged("OtevrenaStajLastSyncColor");

					await OtevritStaj();
				}
				catch (Exception ex)
				{
					// Failures are only shown as a toast; the stable is not reopened then.
					App.DoLogError(ex, "StahnoutZvirata", "", LogMessageType.Toast);
				}
				finally
				{
					Working = false;
				}
			}
		}

    }
}

/*
 * SyncViewModel runs the synchronisation page. It downloads the stables and collection points into
 * the local SQLite store, uploads closed controls together with their HZOP changes and collar
 * data, uploads the crate logistics, and opens detail lists for the counters. Every action goes
 * through the Akce command. Akce raises the shared Working flag for the whole run, and its finally
 * block reloads the counters through GetStatistics. Because ReturnBack also checks Working,
 * navigation that starts inside Akce must pass AIgnoreWorking.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorteFen;
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTecCommon;

namespace QuadeTec.ViewModel;

public partial class SyncViewModel : cBaseViewModel
{
    /// <summary>
    /// Prefix for every progress text in WorkingText; the trailing newline puts the step
    /// description on its own line.
    /// </summary>
    private const string cSync = "Synchronizace, prosím čekejte...\n";
    /// <summary>
    /// The six counters below are shown under the page title. GetStatistics refills them from table
    /// counts. Download overwrites PocetStaji and PocetMist with the number of rows inserted, and
    /// Odeslat checks PocetNaOdeslani and PocetBedny before it sends anything.
    /// </summary>
    [ObservableProperty]
    int pocetStaji;
    [ObservableProperty]
    int pocetMist;
    [ObservableProperty]
    int pocetNeuzavrene;
    [ObservableProperty]
    int pocetNaOdeslani;
    [ObservableProperty]
    int pocetStazene;
    [ObservableProperty]
    int pocetBedny;

    /// <summary>
    /// Computed from App.Nastaveni, so it raises no change notification by itself; the download
    /// step raises it manually after saving a new time.
    /// </summary>
    public DateTime? LastSync => App.Nastaveni?.LastSync;

    /// <summary>
    /// Red when there are no settings or no sync time yet, or when MLConstants.JeStara reports the
    /// stored time as old for the argument 20; black otherwise.
    /// </summary>
    public Color LastSyncColor => App.Nastaveni == null || !App.Nastaveni.LastSync.HasValue ? Colors.Red :
            (MLConstants.JeStara(App.Nastaveni.LastSync, 20) ? Colors.Red : Colors.Black);

    /// <summary>
    /// AkceCommand can run only while IsReady holds, so every change of Working must make the
    /// command re-check that condition.
    /// </summary>
    protected override void WorkingChanged()
    {
        base.WorkingChanged();
        AkceCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Vyvolání akce
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsReady))]
    async Task Akce(string AName)
    {
        // Blocks a second action from starting while one is running, including a double tap that
        // reaches here before the button is disabled.
        if (Working)
            return;
        Working = true;
        try
        {
            switch (AName)
            {
                // Download path: the stables go through steps 1–4 and the collection points
                // through steps 5–6, with step as the total shown in the progress text.
                case "Stahnout":
                    {
                        int step = 6;
                        if (await App.CheckConnection(true, false))
                        {
                            string sTitle = "stájí";
                            try
                            {
                                WorkingText = await MyFuncs.WaitText(cSync + $"Krok 1/{step}: stahování stájí...", 10, "Akce");
                                // STÁJE
                                var aStajeServer = await App.Comm.DownloadStajeAsync(MLTypZvirat.Kravy, null);
                                // Stops before any local table is touched when the app reports a
                                // newer build; the finally block still refreshes the counters.
                                if (App.IsNewApkAvailable)
                                    return;
                                // The old stable rows are read before the tables are cleared, so
                                // that their sync dates can be copied onto the fresh rows in step
                                // 4.
                                var aStajePuvodni = await SQLdatabase.Current.GetTableAsync<dbStaj>();
                                await SQLdatabase.Current.ClearTablesAsync(null, SQLdatabase.ClearTableType.Ciselniky);

                                WorkingText = cSync + $"Krok 2/{step}: párování spojených stájí...";

                                // URČOVÁNÍ SPOJENÝCH STÁJÍ
                                var aSpojeneStaje = aStajeServer.Where(x => x.podstaje.ToStringDef("") != "");
                                foreach (var oSpojenaStaj in aSpojeneStaje)
                                {
                                    var aStaje = oSpojenaStaj.podstaje.Split(',');
                                    foreach (var sStaj in aStaje)
                                    {
                                        var oPodstaj = aStajeServer.FirstOrDefault(x => x.cislo == sStaj.ParseAsLong());
                                        if (oPodstaj != null)
                                            oPodstaj.spStaj = oSpojenaStaj.cislo;
                                    }
                                }

                                WorkingText = await MyFuncs.WaitText(cSync + $"Krok 3/{step}: ukládání stájí ({aStajeServer.Count})...", 10, "Akce");
                                // The number of inserted rows returned here becomes the stable
                                // counter straight away.
                                PocetStaji = await SQLdatabase.Current.InsertAllAsync(aStajeServer.Select(x => new dbStaj(x.cislo, x.nazev, x.podstaje, x.spStaj)).ToList());

                                WorkingText = await MyFuncs.WaitText(cSync + $"Krok 4/{step}: obnova informací synchronizace...", 10, "Akce");
                                var aStajeNove = await SQLdatabase.Current.GetTableAsync<dbStaj>();
                                // Only old stables that have a DatumSync pass their four dates on,
                                // matched to new rows by ID. Stables that no longer come from the
                                // server lose their dates.
                                if (aStajePuvodni.Count > 0) // pokud jsou nějaké vygenerované stáje synchronizované
                                    foreach (var oStaj in aStajePuvodni.Where(x => x.DatumSync.HasValue))
                                    {
                                        var oNovaStaj = aStajeNove.FirstOrDefault(x => x.ID == oStaj.ID);
                                        if (oNovaStaj != null)
                                        {
                                            oNovaStaj.DatumSync = oStaj.DatumSync;
                                            oNovaStaj.DatumObo = oStaj.DatumObo;
                                            oNovaStaj.DatumHZOP = oStaj.DatumHZOP;
                                            oNovaStaj.DatumImportZHOP = oStaj.DatumImportZHOP;
                                            await oNovaStaj.SaveAsync(false);
                                        }
                                    }

                                // sTitle names the current phase, so the error toast tells whether
                                // the stables or the collection points failed.
                                sTitle = "svozových míst";
                                WorkingText = await MyFuncs.WaitText(cSync + $"Krok 5/{step}: stahování svozových míst...", 10, "Akce");
                                // SVOZOVÁ MÍSTA
                                var aMistaServer = await App.Comm.DownloadSvozovaMistaAsync(null);
                                WorkingText = await MyFuncs.WaitText(cSync + $"Krok 6/{step}: ukládání svozových míst ({aMistaServer.Count})...", 10, "Akce");
                                PocetMist = await SQLdatabase.Current.InsertAllAsync(aMistaServer.Select(x => new dbSvozovaMista(x.Id, x.Cislo, x.Typ, x.Nazev)).ToList());

                                // LastSync is saved only after both lists have been stored; a
                                // failure in any earlier step leaves the previous time in place.
                                App.Nastaveni.LastSync = DateTime.Now;
                                await App.Nastaveni.SaveAsync(false);

                                // Refresh pokud se stahuje ze stránek
                                OnPropertyChanged(nameof(LastSync));
                                OnPropertyChanged(nameof(LastSyncColor));
                            }
                            catch (Exception ex)
                            {
                                // The return skips the sync time update, but the outer finally
                                // still reloads the counters and clears Working.
                                await DoLogError(ex, "StahnoutData", $"Nepodařilo se stáhnout seznam {sTitle}! ", LogMessageType.Toast);
                                return;
                            }
                        }
                        break;
                    }
                case "Odeslat":
                    {
                        if (await App.CheckConnection(true, true))
                        {
                            // Uses the counters from the last GetStatistics run, so this check
                            // depends on them being current.
                            if ((PocetNaOdeslani + PocetBedny) == 0)
                            {
                                DoLogError($"Akce.Odeslat", "Nejsou žádná data k odeslání!", LogMessageType.Toast);
                                return;
                            }
                            WorkingText = await MyFuncs.WaitText(cSync + "Načítám stáje k odeslání...", 10, "Akce");

                            {
                                // Only closed controls that are not yet marked as old are sent,
                                // one stable per server call.
                                var lKontrola = await GetKontrolyKOdeslani();
                                {
                                // odesílaní kontrol
                                int kontrolaIndex = 0;
                                foreach (var oKontrola in lKontrola)
                                {
                                    kontrolaIndex += 1;
                                    {
                                        WorkingText = await MyFuncs.WaitText(cSync + $"Stáj ({kontrolaIndex}/{lKontrola.Count}) - načítám KU, OBO a HZOP...", 10, "Akce");
                                    }
                                    var aZvirata = await SQLdatabase.Current.GetTableAsync<dbZvire>(x => x.RefStaj == oKontrola.RefStaj);
                                    {
                                        // Only HZOP rows with a non-zero StavInt are treated as
                                        // changes to send.
                                        var aHzopZmeny = await SQLdatabase.Current.GetTableAsync<dbHzop>(x => x.RefStaj == oKontrola.RefStaj && x.StavInt != 0);
                                        {
                                            var aKuPol = await SQLdatabase.Current.GetTableAsync<dbKontrolaPol>(x => x.RefStaj == oKontrola.RefStaj);
                                            {
                                                // převod
                                                int nKuPol = 0; // počítadlo KU
                                                foreach (var oKuPol in aKuPol)
                                                {
                                                    WorkingText = await MyFuncs.WaitText(cSync + $"Stáj ({kontrolaIndex}/{lKontrola.Count}) - zpracování KU ({++nKuPol}/{aKuPol.Count})...", 10, "Akce");
                                                    // Each KU row is paired with its animal from the
                                                    // stable. Among HZOP changes with code 25–39, a
                                                    // calving date and the same animal number, the
                                                    // latest DatOteleni is taken. Rows with no such
                                                    // change keep their current value.
                                                    oKuPol.SparovatZvire(aZvirata);
                                                    var aOteleni = aHzopZmeny.Where(x => x.Zmena >= 25 && x.Zmena <= 39 && x.DatOteleni.HasValue && oKuPol.ZvireCislo == x.ZvireCislo).ToList();
                                                    if (aOteleni.Any())
                                                        oKuPol.DatPoslednihoOteleni = aOteleni.Max(x => x.DatOteleni);
                                                }
                                                WorkingText = await MyFuncs.WaitText(cSync + $"Stáj ({kontrolaIndex}/{lKontrola.Count}) - sestavení KU...", 10, "Akce");
                                                // Rows are ordered by ZvireKontrolaProDB, and a
                                                // missing yield becomes 0 in each of the three milk
                                                // fields.
                                                var aSberData = aKuPol.OrderBy(x => x.ZvireKontrolaProDB).Select(x => new MLSberData(x.ZvireKontrolaProDB, x.Vzorkovnice.ParseAsNullableLong(), x.Nadoj1 ?? 0, x.Nadoj2 ?? 0, x.Nadoj3 ?? 0, null, x.DatVz1, x.DatVz2, x.DatVz3, x.Pozice, x.OboKontrola, x.DatPoslednihoOteleni)).ToList();
                                                WorkingText = await MyFuncs.WaitText(cSync + $"Stáj ({kontrolaIndex}/{lKontrola.Count}) - sestavení HZOP...", 10, "Akce");
                                                var aHZOP = aHzopZmeny.OrderBy(x => x.CisloProDB).Select(x => x.ToMLHzop()).ToList();
                                                WorkingText = await MyFuncs.WaitText(cSync + $"Stáj ({kontrolaIndex}/{lKontrola.Count}) - sestavení OBO...", 10, "Akce");
                                                List<MLKrava>? aOBO = null;
                                                // Collar data goes out only when at least one animal
                                                // has an Obojek; otherwise null is passed for the
                                                // OBO list.
                                                if (aZvirata.Any(x => x.Obojek.HasValue))
                                                {
                                                    aOBO = aZvirata.OrderBy(x => x.CisloProDB).Select(x => new MLKrava { cislo = x.Cislo, obojek = x.Obojek }).ToList();
                                                }
                                                try
                                                {
                                                    WorkingText = await MyFuncs.WaitText(cSync + $"Stáj ({kontrolaIndex}/{lKontrola.Count}) - odesílání dat...", 10, "Akce");
                                                    // přenos na WS
                                                    await App.Comm.SendKUDataAsync(oKontrola.RefStaj.ToString(), (DateTime)oKontrola.DatumKontroly, oKontrola.DenniDoba,
                                                            oKontrola.Interval, oKontrola.Bedny, aSberData, MLTypZvirat.Kravy, aHZOP, aOBO);
                                                    // po poslání se změní aby se nemohl poslat znova 
                                                    oKontrola.JeStaraKontrola = true;
                                                    // Marking the control as old removes it from
                                                    // GetKontrolyKOdeslani, and its HZOP rows are
                                                    // deleted, so a later run cannot send it again.
                                                    await oKontrola.SaveAsync(false);
                                                    await SQLdatabase.Current.ClearTablesAsync(oKontrola.RefStaj, SQLdatabase.ClearTableType.Hzop);
                                                    await SQLdatabase.Current.VacuumDatabase();
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Stops the whole upload: controls already sent stay
                                                    // marked, later stables are not tried, and the
                                                    // crates are not sent.
                                                    DoLogError(ex, "", "", LogMessageType.Toast);
                                                    return;
                                                }
                                            }
                                        }
                                    }
                                } }
                            }

                            try
                            {
                                WorkingText = await MyFuncs.WaitText(cSync + "Čištění sloučených stájí...", 10, "Akce");
                                // These are controls of member stables (RefSpojenaStaj set) that
                                // have not been sent yet. Their distinct RefSpojenaStaj values are
                                // the merged stables that are still open.
                                var aOdeslaneKontroly = await SQLdatabase.Current.GetTableAsync<dbKontrola>(x => x.RefSpojenaStaj != null && !x.JeStaraKontrola);
                                {
                                    var aOtevrene = aOdeslaneKontroly.Select(x => (long)x.RefSpojenaStaj).Distinct().ToList();
                                    // Deletes every merged stable control whose RefStaj is not
                                    // among the open merged stables, meaning none of its member
                                    // controls is still waiting.
                                    var aKontrolyKSmazani = await SQLdatabase.Current.GetTableAsync<dbKontrola>(x => x.JeSpojenaStaj && !aOtevrene.Contains(x.RefStaj));
                                    if (aKontrolyKSmazani?.Count > 0)
                                        foreach (var oKontrola in aKontrolyKSmazani)
                                            await SQLdatabase.Current.DeleteRecordAsync(oKontrola);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Cleanup errors are logged silently and the upload goes on to the
                                // crates.
                                DoLogErrorSilent(ex, "Akce.Odeslani-Sloucene", "");// nevadí když nějaké zůstane
                            }
                            {
                                // Odesílaní logistiky beden
                                WorkingText = await MyFuncs.WaitText(cSync + "Načítám logistiku beden...", 10, "Akce");
                                var aSvozPozadavky = await SQLdatabase.Current.GetTableAsync<dbSvozPozadavky>();
                                {
                                    // The crates are skipped when the table is empty. Otherwise
                                    // all requests are sent in one call, and the Logistika tables
                                    // are cleared only after that call succeeds.
                                    if (aSvozPozadavky.Count > 0)
                                    {
                                        WorkingText = await MyFuncs.WaitText(cSync + "Zpracování logistiky beden...", 10, "Akce");
                                        var aDataBedny = aSvozPozadavky.Select(x => x.AsMLSvozPozadavek()).ToList();
                                        try
                                        {
                                            WorkingText = await MyFuncs.WaitText(cSync + "Odesílání logistiky beden...", 10, "Akce");
                                            await App.Comm.SendSvozDataAsync(aDataBedny);
                                            await SQLdatabase.Current.ClearTablesAsync(null, SQLdatabase.ClearTableType.Logistika);
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failed crate upload returns before the "Odesláno."
                                            // toast, so that toast means every step finished.
                                            DoLogError(ex, "", "", LogMessageType.Toast);
                                            return;
                                        }
                                    }
                                }
                            }
                            // Reached even when there were no controls or crates to send in this
                            // step, because the earlier check also counted rows that may have been
                            // handled since.
                            DoLogInfo("Akce.Odeslani", "Odesláno.", "Informace", LogMessageType.Toast);
                            WorkingText = await MyFuncs.WaitText(cSync + "Načítám data...", 10, "Akce");
                        }
                        break;
                    }
                case "DetailBedny":
                    {
                        // The counter comes from the last statistics refresh.
                        if (PocetBedny == 0) 
                        {
                            DoLogError($"StahnoutData", "Žádná data k zobrazení!", LogMessageType.Toast);
                            return;
                        }

                        // The dictionary is also added into itself under "ParamsDict" before it is
                        // passed to the SvozyPrehled route.
                        alnenexXmlDictionary<string, object> param = new alnenexXmlDictionary<string, object>() { { "SvozModZobrazeni", SvozModZobrazeni.All } };
                        param.Add("ParamsDict", param);
                        await Shell.Current.GoToAsync("SvozyPrehled", true, param);
                        return;
                    }
                default:
                    // Zobrazení Detailu dat z přehledů Neuzavřená, Na odeslání, Stažená
                    {
                        // The action name is the counter name with a "Detail" prefix, for example
                        // "DetailNaOdeslani" becomes "NaOdeslani". Unknown names do nothing.
                        List<dbKontrola>? aKontroly = null;
                        string sTitle = "";
                        switch (AName.Replace("Detail", ""))
                        {
                            case "Neuzavrene":
                                aKontroly = await SQLdatabase.Current.GetTableAsync<dbKontrola>(x => !x.Uzavreno);
                                sTitle = "Neuzavřené";
                                break;
                            case "NaOdeslani":
                                aKontroly = await GetKontrolyKOdeslani();
                                sTitle = "K odeslání";
                                break;
                            case "Stazene":
                                aKontroly = await SQLdatabase.Current.GetTableAsync<dbKontrola>(x => x.JeStaraKontrola);
                                sTitle = "Stažené";
                                break;
                            default:
                                return;
                        }
                        if (aKontroly?.Count > 0)
                        {
                            var aStaje = await SQLdatabase.Current.GetTableAsync<dbStaj>();
                            // Each control is mapped to its stable through RefStaj == ID. A
                            // control whose stable is missing adds a null entry to the list.
                            var aList = aKontroly.Select(x => aStaje.FirstOrDefault(y => y.ID == x.RefStaj)).ToList();
                            // ReturnBack is called with AIgnoreWorking true, because Working is
                            // still set by this command and would otherwise block the return.
                            if (await Shell.Current.ShowPopupAsync(new dlgCustomVyber(aList, sTitle, null, null, true)) is dbStaj oStaj)
                                await ReturnBack(new alnenexXmlDictionary<string, object>() { { "Staj", oStaj } }, true);
                        }
                        else
                            DoLogError($"StahnoutData", "Žádná data k zobrazení!", LogMessageType.Toast);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any error not handled by a case ends here as a toast.
            DoLogError(ex, "", "", LogMessageType.Toast);
        }
        finally
        {
            // Runs on every exit, including the early returns, so the counters always match the
            // database after an action.
            await GetStatistics();
            Working = false;
        }
    }

    /// <summary>
    /// Closed controls not yet marked as old. This is the same filter as the PocetNaOdeslani count
    /// and the upload loop.
    /// </summary>
    internal static Task<List<dbKontrola>> GetKontrolyKOdeslani() => SQLdatabase.Current.GetTableAsync<dbKontrola>(x => x.Uzavreno && !x.JeStaraKontrola);

    /// <summary>
    /// GetStatistics is not awaited, so the constructor returns before the counts arrive, and the
    /// properties update later through change notification.
    /// </summary>
    public SyncViewModel()
    {
        // Počty položek pod titulkem stránky
        GetStatistics();
    }

    /// <summary>
    /// The plain override goes through the Working guard, so it is ignored while an action runs.
    /// </summary>
    public override async Task ReturnBack(alnenexXmlDictionary<string, object> AParameters = null)
    {
        await ReturnBack(AParameters, false);
    }
    /// <summary>
    /// AIgnoreWorking lets a caller that already holds Working navigate back. Working is cleared
    /// afterwards in either case.
    /// </summary>
    public async Task ReturnBack(alnenexXmlDictionary<string, object> AParameters, bool AIgnoreWorking)
    {
        if (Working && !AIgnoreWorking)
            return;
        Working = true;
        try
        {
            await base.ReturnBack(AParameters);
        }
        finally
        {
            Working = false;
        }
    }

    // Prohledá záznamy v databázi a zjistí informace o nich
    private async Task GetStatistics()
    {
        Working = true;
        try
        {
            // Statistika dat v databázi
            PocetStaji = await SQLdatabase.Current.GetRecordsCountAsync<dbStaj>();
            PocetMist = await SQLdatabase.Current.GetRecordsCountAsync<dbSvozovaMista>();

            PocetNeuzavrene = await SQLdatabase.Current.GetRecordsCountAsync<dbKontrola>("(Uzavreno = 0)");
            PocetNaOdeslani = await SQLdatabase.Current.GetRecordsCountAsync<dbKontrola>("(JeStaraKontrola = 0) and (Uzavreno <> 0)");
            PocetStazene = await SQLdatabase.Current.GetRecordsCountAsync<dbKontrola>("(JeStaraKontrola <> 0)");
            PocetBedny = await SQLdatabase.Current.GetRecordsCountAsync<dbSvozPozadavky>();
        }
        catch (Exception ex)
        {
            App.DoLogErrorSilent(ex, "", "");
        }
        finally
        {
            // This also clears Working when GetStatistics runs inside Akce's finally block, where
            // Akce then clears it again.
            Working = false;
        }
    }
}

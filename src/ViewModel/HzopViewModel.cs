/*
 * Keeps the HZOP records of one stable (Staj) in the local database and shows them in Data, sorted
 * and with cells coloured to flag conflicting rows. Records come in from a picked file or from the
 * server. Both paths share SaveAllHZOP, which replaces the stable's rows, stamps the stable and
 * reloads through LoadData. Rows are also edited one at a time through a popup, or accepted with
 * Odsouhlasit. The Working flag keeps the commands from running at the same time. Setting Staj
 * through navigation sets Razeni, and its change handler loads the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorteFen;
using ixvaRo;
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTecCommon;
using Newtonsoft.Json;

namespace QuadeTec.ViewModel;

[QueryProperty(nameof(Staj), nameof(Staj))]
public partial class HzopViewModel : cBaseViewModel
{
    [ObservableProperty]
    private dbStaj staj;

    /// <summary>
    /// Copied from Staj.DatumHZOP on each load, so it shows when the current rows were last
    /// imported.
    /// </summary>
    [ObservableProperty]
    private DateTime? datumNacteni;

    /// <summary>
    /// Bound list; LoadData swaps its BaseSource, while the commands add and remove single items.
    /// </summary>
    public FiltredObservableCollection<dbHzop> Data { get; } = new();

    /// <summary>
    /// True when the last load found no rows; both import commands then skip their "already loaded,
    /// load again?" confirmation.
    /// </summary>
    [ObservableProperty]
    private bool zobrazitBezDat;

    /// <summary>
    /// Index into RazeniSeznam. It starts at -1, so the first Staj assignment, which sets it to 0,
    /// is a real change and fires OnRazeniChanged.
    /// </summary>
    [ObservableProperty]
    private int razeni = -1;

    public string[] RazeniSeznam
    {
        get
        {
            // Order matches the Razeni branches in LoadData: 0, 1, and every other value.
            return new string[] { "Výchozí", "Dat. otelení", "Číslo krávy" };
        }
    }

    [RelayCommand]
    private async Task NahratData()
    {
        if (Working)
            return;

        Working = true;
        try
        {
            string question = "Načíst seznam změn HZOP ze SOUBORU?";
            // With data present the question is rebuilt, for example "Načíst seznam…" becomes
            // "Data již byla načtena, opravdu znovu n" + "ačíst seznam…", so the first letter
            // turns lowercase.
            if (!ZobrazitBezDat) question = "Data již byla načtena, opravdu znovu n" + question[1..];
            //prenacitani
            var ans = await DoLogWarning(nameof(NahratData), question, "Upozornění", "Ano", "Ne");
            //vystup
            if (ans != DialogResult.Ano) return;

            // A cancelled pick gives null, and the command then ends without changes.
            var oFile = await Microsoft.Maui.Storage.FilePicker.PickAsync(new() { PickerTitle = "Vyberte soubor HZOP" });
            if (oFile != null)
            {
                List<dbHzop> aHzop = [];
                try
                {
                    WorkingText = await MyFuncs.WaitText("Načítám soubor...", 10, nameof(NahratData));
                    DoLogDebug(nameof(NahratData), $"otviram a ctu soubor {oFile.FileName}");
                    var aImportFile = await File.ReadAllLinesAsync(oFile.FullPath);

                    bool bJinaStaj = false;
                    for (int iLine = 0; iLine < aImportFile.Length; iLine++)
                    {
                        WorkingText = await MyFuncs.WaitText($"Čtení dat ({iLine + 1}/{aImportFile.Length})...", 10, nameof(NahratData));
                        string sLine = aImportFile[iLine];
                        // Only lines exactly 54 characters long count as records; every other line
                        // is skipped without notice.
                        if (sLine.ToStringDef("").Length == 54)
                        {
                            // The line must begin with the stable ID. In a mixed file the matching
                            // lines are kept and the others dropped, and the error below appears
                            // only when nothing matched.
                            if (!sLine.StartsWith(Staj.ID.ToString()))
                                bJinaStaj = true;
                            else
                                aHzop.Add(new(Staj.ID, MLHzop.Create(sLine)));
                        }
                    }
                    if (aHzop.Count == 0)
                    {
                        if (bJinaStaj)
                            DoLogError(nameof(NahratData), "Soubor HZOP je určen pro jinou stáj!", LogMessageType.Toast);
                        else
                            DoLogError(nameof(NahratData), "Soubor neobsahuje žádná validní data!", LogMessageType.Toast);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Reading or parsing errors return before SaveAllHZOP, so the stored rows stay
                    // as they were.
                    DoLogError(ex, nameof(NahratData), "Nastala chyba při čtení spouboru: ", LogMessageType.Toast);
                    return;
                }
                await SaveAllHZOP(aHzop);
            }
        }
        catch (Exception ex)
        {
            // This catch mainly covers SaveAllHZOP: the user gets a toast, while the exception
            // goes to the silent log.
            DoLogError(nameof(NahratData), "Nastala chyba při ukládání HZOP!", LogMessageType.Toast);
            DoLogErrorSilent(ex, nameof(NahratData));
        }
        finally
        {
            Working = false;
        }
    }

    [RelayCommand]
    private async Task StahnoutData()
    {
        if (Working)
            return;

        Working = true;
        try
        {
            //prenacitani
            if (!ZobrazitBezDat && await DoLogWarning(nameof(StahnoutData), "Data již byla načtena, opravdu načíst seznam změn HZOP ze serveru znovu?", "Upozornění", "Ano", "Ne") != DialogResult.Ano)
                return;

            if (!await App.CheckConnection(true)) return;
            WorkingText = await MyFuncs.WaitText("Stahování HZOP ze serveru...", 10, nameof(StahnoutData));

            IEnumerable<dbHzop> aHzop = null;
            try
            {
                List<MLHzop> aHzopServer = await App.Comm.DownloadHzopAsync(Staj.ID.ToString(), MLTypZvirat.Kravy);
                // When the flag is set, the command stops here and the downloaded list is never
                // stored.
                if (App.IsNewApkAvailable)
                    return;
                //kontrola HZOP
                if (aHzopServer != null && aHzopServer.Count() == 0)
                {
                    DoLogError(nameof(StahnoutData), "Server nevrátil žádná data!", LogMessageType.Toast);
                    return;
                }
                // A null server list passes the empty check above; the query then throws
                // ArgumentNullException, which the catch below reports as a download failure.
                // ToList runs the query here, so constructor errors also land in that catch.
                aHzop = (from x in aHzopServer orderby x.DatOteleni, x.ZvireCislo select new dbHzop(Staj.ID, x)).ToList();
            }
            catch (Exception ex)
            {
                // Socket-level failures get the communication message; anything else gets the
                // generic download message.
                if (ex is alnenexSocketConnectionException || ex is SocketException)
                    DoLogError(ex, nameof(StahnoutData), "Nastala chyba při komunikaci: ", LogMessageType.Toast);
                else
                    DoLogError(ex, nameof(StahnoutData), "Nepodařilo se stáhnout data: ", LogMessageType.Toast);
                return;
            }
            //ulozeni dat
            await SaveAllHZOP(aHzop);
        }
        catch (Exception ex)
        {
            DoLogError(nameof(StahnoutData), "Nastala chyba při ukládání HZOP!", LogMessageType.Toast);
            DoLogErrorSilent(ex, nameof(StahnoutData));
        }
        finally
        {
            Working = false;
        }
    }

    /// <summary>
    /// ulozi data o HZOP
    /// </summary>
    /// <param name="AHzop">kolekce HZOP</param>
    private async Task SaveAllHZOP(IEnumerable<dbHzop> AHzop)
    {
        WorkingText = await MyFuncs.WaitText("Ukládání HZOP...", 10, nameof(SaveAllHZOP));
        // Clearing first makes the import a replacement of the stable's HZOP rows, not an append.
        await SQLdatabase.Current.ClearTablesAsync(Staj.ID, SQLdatabase.ClearTableType.Hzop);
        await SQLdatabase.Current.InsertAllAsync(AHzop, true);
        // The stable is stamped and saved before LoadData, so DatumNacteni shows the new time.
        Staj.DatumHZOP = DateTime.Now;
        await Staj.SaveAsync();
        await LoadData();
    }

    [RelayCommand]
    private async Task UpravitNovy(dbHzop AHzop)
    {
        if (Working)
            return;

        Working = true;
        try
        {
            DoLogDebug(nameof(UpravitNovy), "otviram dialog...");
            // A null AHzop opens the dialog for a new record.
            var oHzop = new cHzopDetailViewModel(AHzop);
            var oDialog = await Shell.Current.CurrentPage.ShowPopupAsync(new dlgHzopZadani(oHzop));
            //testujeme navratovou hodnotu
            DoLogDebug(nameof(UpravitNovy), "vyhodnoceni...");
            // A null result, such as a dismissed popup, leaves everything unchanged.
            if (oDialog != null)
            {
                // Treti deletes the row; any other non-null result saves the dialog values.
                if (oDialog.Equals(DialogResult.Treti))
                {
                    //mazani HZOP
                    DoLogDebug(nameof(UpravitNovy), $"vyrazeni {JsonConvert.SerializeObject(AHzop)}...");
                    if (await SQLdatabase.Current.DeleteRecordAsync(AHzop))
                    {
                        Data.Remove(AHzop);
                        // ADeleting keeps the removed row's numbers from pulling matching rows
                        // into the recolour set; only rows already coloured are rechecked.
                        PodbarvitData(null, AHzop, true);
                    }
                }
                else
                {
                    //uprava dat HZOP
                    if (AHzop == null)
                        AHzop = new dbHzop(Staj.ID);
                    else
                        Data.Remove(AHzop);
                    // Zmena is read with .Value, so the dialog must leave it set. Removing the
                    // item first and adding it back after the save puts the edited row at the end
                    // of Data.
                    AHzop.Zmena = oHzop.Zmena.Value;
                    AHzop.ZvireCislo = oHzop.Zvire.Replace(" ", "");
                    AHzop.DatOteleni = oHzop.DatOteleni;
                    AHzop.Pohlavi = oHzop.Pohlavi;
                    AHzop.Prubeh = oHzop.Prubeh;
                    AHzop.TeleCislo = oHzop.TeleCislo;
                    // Only a record still in the default state becomes Ok; an existing state is
                    // kept.
                    if (AHzop.Stav == default(StavHzop))
                        AHzop.Stav = StavHzop.Ok;
                    DoLogDebug(nameof(UpravitNovy), $"ukladani {JsonConvert.SerializeObject(AHzop)}...");
                    await AHzop.SaveAsync();
                    Data.Add(AHzop);
                    PodbarvitData(null, AHzop);
                }
            }
        }
        finally
        {
            Working = false;
        }
    }

    [RelayCommand]
    private async Task Odsouhlasit(dbHzop AHzop)
    {
        if (AHzop == null)
            return;

        DoLogDebug(nameof(Odsouhlasit), $"potvrzeni HZOP {JsonConvert.SerializeObject(AHzop)}");
        // For Zmena 20 or 21, a Prubeh that fails CheckPrubehHzop is replaced with 9 before the
        // row is accepted.
        if ((AHzop.Zmena == 20 || AHzop.Zmena == 21) && !QuadeTecCommon.MLConstants.CheckPrubehHzop(AHzop.Prubeh, MLTypZvirat.Kravy))
            AHzop.Prubeh = 9;
        AHzop.Stav = StavHzop.Ok;
        await AHzop.SaveAsync();
        // Remove and add move the row to the end of Data. Unlike UpravitNovy, this method does not
        // recolour.
        Data.Remove(AHzop);
        Data.Add(AHzop);
    }

    /// <summary>
    /// nastavi vsem data barvu pozadi
    /// </summary>
    /// <param name="AData">seznam dat k podbarveni</param>
    /// <param name="AHzop">pro urceni nastaveneho filtru</param>
    /// <param name="ADeleting">urcuje jestli se rusi objekt</param>
    private void PodbarvitData(List<dbHzop> AData, dbHzop AHzop = null, bool ADeleting = false)
    {
        DoLogDebug(nameof(PodbarvitData), "spusteni...");
        // With no list given but a record given, it recolours only a subset of BaseSource: rows
        // already coloured, plus rows that share the calf number or CisloProDB with AHzop, unless
        // deleting. For example, if A and B share a calf number and B is deleted, A is still
        // orange, so it is rechecked, counts 1 and turns transparent.
        if (AData == null && AHzop != null)
        {
            //filter na data co se maji prebarvit
            AData = [.. Data.BaseSource.ToList().Where(x => x.TelePozadi != Colors.Transparent || x.PohlaviPozadi != Colors.Transparent || x.ZmenaPozadi != Colors.Transparent
                || (!ADeleting && AHzop.ZvireCislo.ToStringDef("") != "" && (x.FormatovaneTeleCislo == AHzop.FormatovaneTeleCislo || x.CisloProDB == AHzop.CisloProDB)))];
            DoLogDebug(nameof(PodbarvitData), "filtrovani dokonceno...");
        }
        // A null list makes this comparison false, so nothing is coloured.
        if (AData?.Count() > 0)
        {
            foreach (dbHzop oItem in AData)
            {
                //nastaveni telete pozadi
                oItem.TelePozadi = Colors.Transparent;
                // Duplicate check on the calf number. It counts only rows inside AData, so it sees
                // the full list or the filtered subset. Zmena 70 rows and rows without a calf
                // number are never flagged.
                if (oItem.Zmena != 70 && oItem.TeleCislo.ToStringDef("") != "")
                {
                    if (AData.Count(x => x.FormatovaneTeleCislo == oItem.FormatovaneTeleCislo) > 1)
                        oItem.TelePozadi = Colors.Orange;
                }
                //nastaveni pohlavi pozadi
                oItem.PohlaviPozadi = Colors.Transparent;
                // Orange in two cases. In the first, the row has an animal number, Zmena 20 or 21
                // and Pohlavi below 10, and its CisloProDB has more than one 20/21 row. In the
                // second, Pohlavi lies in 11–39 or 51–59 and exactly one 20/21 row of the same
                // CisloProDB has Pohlavi in those ranges.
                if ((oItem.ZvireCislo.ToStringDef("") != "" && oItem.Zmena.IsInSetOfValues(20, 21) && oItem.Pohlavi < 10
                    && AData.Count(x => x.CisloProDB == oItem.CisloProDB && x.Zmena.IsInSetOfValues(20, 21)) > 1)
                    || (((oItem.Pohlavi > 10 && oItem.Pohlavi < 40) || (oItem.Pohlavi > 50 && oItem.Pohlavi < 60)) && AData.Count(x => x.CisloProDB == oItem.CisloProDB && x.Zmena.IsInSetOfValues(20, 21)
                        && ((x.Pohlavi > 10 && x.Pohlavi < 40) || (x.Pohlavi > 50 && x.Pohlavi < 60))) == 1))
                    oItem.PohlaviPozadi = Colors.Orange;//nejednoznacne pohlavi
                //nastaveni zmeny pozadi
                oItem.ZmenaPozadi = Colors.Transparent;
                // Red when another row of the same CisloProDB has Zmena 39. Otherwise orange when
                // that CisloProDB has more than one row with Zmena 51–58 or 72–76, or has a row
                // with 51–58 or 71–76 together with a 20/21 row.
                if (oItem.ZvireCislo.ToStringDef("") != "" && oItem.Zmena != 39 && AData.Any(x => x.CisloProDB == oItem.CisloProDB && x.Zmena == 39))
                    oItem.ZmenaPozadi = Colors.Red;
                else if (oItem.ZvireCislo.ToStringDef("") != "" && (AData.Count(x => x.CisloProDB == oItem.CisloProDB && ((x.Zmena > 50 && x.Zmena < 59) || (x.Zmena > 71 && x.Zmena < 77))) > 1
                    || (AData.Any(x => x.CisloProDB == oItem.CisloProDB && ((x.Zmena > 50 && x.Zmena < 59) || (x.Zmena > 70 && x.Zmena < 77))) && AData.Any(x => x.CisloProDB == oItem.CisloProDB && x.Zmena.IsInSetOfValues(20, 21)))))
                    oItem.ZmenaPozadi = Colors.Orange;
            }
        }
        DoLogDebug(nameof(PodbarvitData), "konec...");
    }

    private async Task LoadData()
    {
        // The previous flag is restored at the end, so a call from SaveAllHZOP leaves Working true
        // for the command that called it.
        bool bOldWorking = Working;
        Working = true;
        try
        {
            WorkingText = await MyFuncs.WaitText("Načítám data...", 10, nameof(LoadData));
            DoLogDebug(nameof(LoadData), WorkingText);
            DatumNacteni = Staj.DatumHZOP;
            //nacteni dat z tabulky
            var aData = (await SQLdatabase.Current.GetTableAsync<dbHzop>()).Where(x => x.RefStaj == Staj.ID).ToList();
            DoLogDebug(nameof(LoadData), $"razeni...");
            //razeni
            if (Razeni == 0)
                aData = (from x in aData orderby x.Stav != default(StavHzop), x.DatOteleni, x.ZvireCislo select x).ToList();
            else if (Razeni == 1)
                aData = (from x in aData orderby x.DatOteleni, x.ZvireCislo select x).ToList();
            else
                aData = (from x in aData orderby x.ZvireCislo, x.DatOteleni select x).ToList();
            //podbarveni
            PodbarvitData(aData);
            //zobrazeni dat
            DoLogDebug(nameof(LoadData), $"zobrazeni...");
            Data.BaseSource = aData;
            ZobrazitBezDat = aData.Count == 0;
            DoLogDebug(nameof(LoadData), $"hotovo.");
        }
        finally
        {
            Working = bOldWorking;
        }
    }

    partial void OnStajChanged(dbStaj value)
    {
        // Setting Razeni reloads only when the value changes; a later stable switch while Razeni
        // is already 0 does not reach OnRazeniChanged.
        Razeni = 0;
    }

    partial void OnRazeniChanged(int value)
    {
        // The load starts without being awaited, so the setter returns before the data is shown.
        _ = LoadData();
    }
}

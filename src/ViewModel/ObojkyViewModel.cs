/*
 * Manages the Obojek values of the animals of one FStaj, held in the shared FZvirata list.
 * RefreshView fills the bound summary properties, and it runs after each change. Vymaz deletes the
 * JeJenObojek records and clears Obojek in the database and in memory. Import reads a CSV of
 * Obojek numbers and animal numbers, matches them to FZvirata on a worker thread, then writes and
 * saves the changes. CancelAction only sets FCancelAction, which Import polls between steps.
 */
namespace QuadeTec.ViewModel;

using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorteFen;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using QuadeTec.Model;
using QuadeTec.Pages;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
///   ViewModel správy obojků.
/// </summary>
public partial class ObojkyViewModel : cBaseViewModel
{
    /// <summary>
    ///   stáj z databáze.
    /// </summary>
    protected dbStaj FStaj;
    /// <summary>
    ///   seznam zvířat stáje.
    /// </summary>
    protected List<dbZvire> FZvirata;

    [ObservableProperty]
    private bool servis = false;

    /// <summary>
    /// Number of animals whose Obojek text is non-empty; when zero, Vymaz does nothing.
    /// </summary>
    [ObservableProperty]
    private int pocetObo;

    [ObservableProperty]
    private ObojkyZdroj zdrojObo;

    [ObservableProperty]
    private string zmenaObo;

    /// <summary>
    /// Set by CancelAction and reset at the start of each Import. Import polls it while reading
    /// lines and in the analysis worker.
    /// </summary>
    private bool FCancelAction;

    /// <summary>
    /// Turned off while Vymaz runs, which has no cancel check of its own.
    /// </summary>
    [ObservableProperty]
    private bool canCancel = true;

    /// <summary>
    ///   Prázdný konstruktor pro odvozené třídy.
    /// </summary>
    protected ObojkyViewModel()
    {
    }

    /// <inheritdoc cref="ObojkyViewModel"/>
    public ObojkyViewModel(dbStaj AStaj, List<dbZvire> AZvirata)
        : this()
    {
        FStaj = AStaj;
        FZvirata = AZvirata;
        // Needs both fields set first, since RefreshView reads FStaj and FZvirata directly.
        RefreshView();
    }

    protected virtual void RefreshView()
    {
        ZdrojObo = FStaj.OboZdroj;
        // Prefers DatumObo and falls back to DatumSync, e.g. "05.03.2024 14:07". If both are null,
        // ZmenaObo is null.
        ZmenaObo = (FStaj.DatumObo ?? FStaj.DatumSync)?.ToString("dd.MM.yyyy HH:mm");
        PocetObo = FZvirata.Count(x => x.Obojek.ToStringDef("") != "");
    }


    /// <summary>
    ///   Přeruší probíhající operaci
    /// </summary>
    [RelayCommand]
    private void CancelAction()
    {
        FCancelAction = true;
    }

    /// <summary>
    /// zavře dialog beze změny
    /// </summary>
    /// <param name="APopup"></param>
    [RelayCommand]
    private void Exit(Popup APopup)
    {
        APopup.Close();
    }

    /// <summary>
    /// Vymaže všechny obojky
    /// </summary>
    /// <returns></returns>
    [RelayCommand]
    private async Task Vymaz()
    {
        CanCancel = false;
        Working = true;
        try
        {
            // Skips the question entirely when no animal has an Obojek.
            if (PocetObo > 0)
                if (await DoLogQuestion("Vymaz", "Opravdu chcete smazat všechny obojky?", "Dotaz", "Ano", "Ne") == DialogResult.Ano)
                {
                    int iCounter = 1;
                    // The query is deferred, so the Count() in the progress text re-runs the
                    // filter on every iteration.
                    var aJenObojky = FZvirata.Where(x => x.JeJenObojek)
                        ;
                    foreach (dbZvire oKrava in aJenObojky)
                    {
                        WorkingText = await MyFuncs.WaitText($"Mažu obojky bez krav ({iCounter++}/{aJenObojky.Count()})...");
                        var aKontrolaPol = await SQLdatabase.Current
                                .GetTableAsync<dbKontrolaPol>(x => x.RefStaj == FStaj.ID && x.OboCislo == oKrava.Obojek
                                                                                         && x.Vazba == 1 && !x.Uzavreno);
                        // Open control rows that still use this Obojek are only logged; the record
                        // is deleted anyway.
                        if (aKontrolaPol.Count != 0)
                            DoLogDebug("Vymaz", $"Obojek ({oKrava}) je pouzit v kontrole ({JsonConvert.SerializeObject(aKontrolaPol)})...");
                        await SQLdatabase.Current.DeleteRecordAsync(oKrava);
                    }

                    WorkingText = await MyFuncs.WaitText("Mažu obojky, prosím čekejte...");
                    // A single SQL update clears Obojek for every animal of the stable. The next
                    // line mirrors this in memory so that RefreshView counts zero.
                    await SQLdatabase.Current.ExecuteQueryAsync($"update Zvirata set Obojek = null where RefStaj = {FStaj.ID}");
                    FZvirata.ForEach(x => x.Obojek = null);
                    RefreshView();
                }
        }
        finally
        {
            // Runs even when the user answers "Ne" or a database call throws.
            Working = false;
            CanCancel = true;
        }
    }

    /// <summary>
    /// Zavře dialog s výsledkem dialogu pro zahájení editace
    /// </summary>
    /// <param name="APopup"></param>
    [RelayCommand]
    private void Editace(Popup APopup)
    {
        // Returns DialogResult.Treti to the code that opened the popup, instead of closing with no
        // result.
        APopup.Close(DialogResult.Treti);
    }


    /// <summary>
    /// Načte hromadně veškeré obojky ze souboru
    /// </summary>
    /// <returns></returns>
    [RelayCommand]
    private async Task Import()
    {
        Working = true;
        try
        {
            // Cleared here so that a cancel from an earlier run does not stop this one at once.
            FCancelAction = false;
            // načti data zprac
            var oFile = await FilePicker.PickAsync(new PickOptions { PickerTitle = "Vyberte soubor", FileTypes = MyFuncs.FilePickerFileTypeCSV });
            // The user dismissed the picker; the finally block still clears Working.
            if (oFile == null)
                return;

            WorkingText = await MyFuncs.WaitText("Načítám soubor...");
            DoLogDebug("Import", $"otviram a ctu soubor {oFile.FileName}");

            // Keyed by Obojek number, so only the first line for each number is kept.
            var aSeznam = new alnenexXmlDictionary<int, IdIdsNazevPair>();
            var aImportFile = await System.IO.File.ReadAllLinesAsync(oFile.FullPath);
            var sOddelovac = MyFuncs.UrciOddelovac(aImportFile);
            int iOboDupl = 0;
            for (int iLine = 0; iLine < aImportFile.Length; iLine++)
            {
                WorkingText = await MyFuncs.WaitText($"Čtení dat ({iLine + 1}/{aImportFile.Length})...");
                string sLine = aImportFile[iLine];
                if (sLine.ToStringDef("") == "")
                    continue;
                var aLine = sLine.Split(sOddelovac);
                if (aLine.Length < 2)
                    continue;
                int iObo = aLine[0].ParseAsInt(-1);
                string sKrava = MyFuncs.TrimCisloKravy(aLine[1]);
                // Drops lines whose first column is not a number, or whose animal number is
                // shorter than 6 characters after trimming. Only repeated Obojek numbers are
                // counted in iOboDupl.
                if (iObo == -1 || sKrava.Length < 6 || aSeznam.ContainsKey(iObo))
                {
                    if (aSeznam.ContainsKey(iObo))
                        iOboDupl++;
                    continue;
                }
                var oKrava = new IdIdsNazevPair
                {
                    ID = -1,
                    IDS = sKrava
                };
                // A number starting with a letter is reduced to its part after the first two
                // characters, without leading zeros, padded to 6. For example, "CZ000000042"
                // becomes "42" and then "000042".
                if (char.IsLetter(sKrava, 0))
                    oKrava.nazev = sKrava[2..].TrimStart('0').PadLeft(6, '0');
                aSeznam.Add(iObo, oKrava);
                // Returns without any message. The lines read so far are discarded.
                if (FCancelAction)
                    return;
            }

            if (aSeznam.Count == 0)
            {
                await DoLogError("Import", "Seznam nedosahuje žádná použitelná data!", LogMessageType.Dialog);
                return;
            }

            WorkingText = await MyFuncs.WaitText("Analyzuji data...");
            // Matching runs on the thread pool and reports back through the TaskCompletionSource.
            // Awaiting its task rethrows a worker exception, or throws on cancel, into the outer
            // catch.
            TaskCompletionSource<int> tcs = new();
            ThreadPool.QueueUserWorkItem(async o =>
            {
                try
                {
                    int iResult = 0;
                    int iCount = 0;
                    foreach (var oKrava in aSeznam.Values)
                    {
                        WorkingText = await MyFuncs.WaitText($"Analyzuji ({++iCount}/{aSeznam.Count})...");
                        // Uses nazev when set. A value longer than 6 characters is matched as a
                        // substring of Cislo, otherwise it must equal KodKusu exactly.
                        string sKrava = oKrava.nazev ?? oKrava.IDS;
                        dbZvire oZvire = null;
                        if (sKrava.Length > 6)
                            oZvire = FZvirata.FirstOrDefault(x => x.Cislo.Contains(sKrava));
                        else
                            oZvire = FZvirata.FirstOrDefault(x => x.KodKusu == sKrava);
                        if (oZvire != null)
                        {
                            // Unmatched entries keep ID -1, which later separates known from
                            // unknown animals.
                            oKrava.ID = oZvire.ID;
                            iResult++;
                        }
                        if (FCancelAction)
                        {
                            tcs.SetCanceled();
                            return;
                        }
                    }
                    tcs.SetResult(iResult);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });

            var iShoda = await tcs.Task;
            if (iShoda == 0)
            {
                await DoLogError("Import", "Seznam neobsahuje žádnou shodu čísel krav!", LogMessageType.Dialog);
                return;
            }

            // Asks only when fewer than half matched. For example, 3 of 10 gives 3 < 5 and shows
            // "30.0 %".
            if (iShoda < aSeznam.Count / 2f && await DoLogWarning("Import", $"Seznam obsahuje jen\r\n{1f * iShoda / aSeznam.Count:P1} shodných čísel krav!\r\nPokračovat?", "Upozornění", "Ano", "Ne") == DialogResult.Ne)
                return;

            // vymaz stávajících obojků
            WorkingText = await MyFuncs.WaitText("Výmaz stávajících obojků...");
            // Clears Obojek in memory for regular animals only. JeJenObojek records keep theirs so
            // they can be matched against the new numbers below.
            FZvirata.ForEach(x => x.Obojek = x.JeJenObojek ? x.Obojek : null);


            WorkingText = await MyFuncs.WaitText("Probíhá import...");
            int iPocetZmen = 0;
            foreach (KeyValuePair<int, IdIdsNazevPair> oKrava in aSeznam)
            {
                if (oKrava.Value.ID > 0)
                { // známá krava
                    var oZvire = FZvirata.First(x => x.ID == oKrava.Value.ID);
                    // A missing Obojek reads as -1, which is never a key, so such an animal always
                    // counts as a change.
                    if (oZvire.Obojek.GetValueOrDefault(-1) != oKrava.Key)
                    {   // změna obojku
                        DoLogDebug("Import", $"-> zapis ke ({oZvire.Cislo}) noveho obojku ({oKrava.Key})");
                        oZvire.Obojek = oKrava.Key;
                        // ToList is needed because the loop removes items from FZvirata, which the
                        // deferred query enumerates.
                        var aJenObojky = FZvirata.Where(x => x.JeJenObojek && x.Obojek == oKrava.Key);
                        foreach (var oObo in aJenObojky.ToList())
                        {
                            await SQLdatabase.Current.DeleteRecordAsync(oObo);
                            FZvirata.Remove(oObo);
                        }
                        iPocetZmen++;
                    }
                }
                else
                    DoLogErrorSilent("Import", $"-> zvire nenalezeno: OBO={oKrava.Key},cislo={oKrava.Value.IDS}/{oKrava.Value.nazev}");
            }
            WorkingText = await MyFuncs.WaitText("Ukládání...");
            // Saves and stamps DatumObo and OboZdroj only when at least one Obojek changed.
            // Otherwise the in-memory clearing above is not saved.
            if (iPocetZmen > 0)
            {
                FStaj.DatumObo = DateTime.Now;
                FStaj.OboZdroj = ObojkyZdroj.Flash;
                await SQLdatabase.Current.SaveAllAsync(FZvirata);
                await FStaj.SaveAsync();
            }

            // Adds unmatched entries and skipped duplicate lines. For example, 2 unmatched plus 1
            // duplicate gives 3.
            int iNotFound = aSeznam.Count(x => x.Value.ID == -1) + iOboDupl;
            string sDuplicity = "";
            if (iOboDupl > 0)
                sDuplicity = $"  duplicity OBO: {iOboDupl}{Environment.NewLine}";
            if (iNotFound > 0)
                await DoLogWarning("Import", $@"Import obojků: {aSeznam.Count}{Environment.NewLine}  zapsáno: {iPocetZmen}/{iShoda}{Environment.NewLine}{sDuplicity}  nenalezeno: {iNotFound}!", "Upozornění", "OK");
            else
                await DoLogInfo("Import", $"Import obojků ({aSeznam.Count}) proběhl úspěšně (zapsáno {iPocetZmen}).", "Informace", LogMessageType.Dialog);
            RefreshView();
        }
        catch (Exception ex)
        {
            // A cancel reaches here as an exception from the awaited task. The flag stops it from
            // showing as an error dialog.
            if (!FCancelAction)
                await DoLogError(ex, "Import", "", LogMessageType.Dialog);
        }
        finally
        {
            Working = false;
        }
    }
}

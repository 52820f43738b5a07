/*
 * Drives a two-step screen that writes ObojekHledani into the Obojek of one animal from FZvirata.
 * Confirming ObojekHledani locks that field, unlocks the animal search and narrows SeznamObojku to
 * records already holding that number. Typing in ZvireHledani restarts a 400 ms one-shot timer
 * whose handler filters SeznamZvirat on the main thread. ZvirePotvrdit picks or creates the
 * animal, releases the previous holder through Vyradit, saves the animal, stamps FStaj, and then
 * returns to the first step. The Working flag marks a running refresh, filter or confirmation, so
 * handlers and repeated confirmations are skipped meanwhile.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using CommunityToolkit.Maui;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using TorteFen;
using QuadeTec.Pages;
using QuadeTec.Model;

namespace QuadeTec.ViewModel;

public partial class ObojkyEditViewModel : ObojkyViewModel
{
    #region PROPERTIES

    /// <summary>
    /// Razeni indexes this list, and the selected item's ID picks the case in RefreshView, so IDs
    /// must match the four switch cases; any other ID leaves SeznamObojku unfiltered.
    /// </summary>
    public ObservableCollection<IdIdsPair> RazeniSeznam { get; } = new ObservableCollection<IdIdsPair>
    {
        new IdIdsPair(0, "↓ Obojek"),
        new IdIdsPair(1, "↑ Obojek"),
        new IdIdsPair(2, "↓ Kráva"),
        new IdIdsPair(3, "↑ Kráva")
    };

    [ObservableProperty]
    private int razeni;
    public FiltredObservableCollection<dbZvire> SeznamObojku { get; } = new FiltredObservableCollection<dbZvire>();
    /// <summary>
    /// Each change re-evaluates CanExecuteVyradit, so VyraditCommand is enabled only while an entry
    /// is selected.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(VyraditCommand))]
    [ObservableProperty]
    private dbZvire vyberObojku;
    [ObservableProperty]
    private int? obojekHledani;
    [ObservableProperty]
    private bool obojekEnable = true;
    [ObservableProperty]
    private string zvireHledani;
    public FiltredObservableCollection<dbZvire> SeznamZvirat { get; } = new FiltredObservableCollection<dbZvire>();
    /// <summary>
    /// ResetView focuses this entry after each finished or abandoned assignment; while it is null
    /// the focus step is skipped.
    /// </summary>
    public Entry FObojek = null;
    [ObservableProperty]
    private bool zvireEnable;
    [ObservableProperty]
    private bool hledaniZobrazitData;
    private System.Timers.Timer FFilterTimer;

    #endregion

    public ObojkyEditViewModel()
    {
        FFilterTimer = new System.Timers.Timer(400);
        FFilterTimer.Enabled = false;
        // With AutoReset off, each Start fires Elapsed once, and Enabled stays true only while a
        // countdown is pending, which ZvirePotvrdit reads as unfinished typing.
        FFilterTimer.AutoReset = false;
        // Elapsed is raised off the UI thread, so the handler is posted to the main thread because
        // it changes bound collections and properties.
        FFilterTimer.Elapsed += (s, e) => MainThread.BeginInvokeOnMainThread(() => FFilterTimer_Elapsed(s, e));
    }

    #region METHODS

    protected override void ParamsDictChanged(alnenexXmlDictionary<string, object> AValue)
    {
        base.ParamsDictChanged(AValue);

        // Both keys must hold values of exactly these types, or the casts throw.
        FStaj = (dbStaj)AValue["Staj"];
        FZvirata = (List<dbZvire>)AValue["Zvirata"];

        RefreshView();
    }

    protected override void RefreshView()
    {
        base.RefreshView();
        Working = true;
        try
        {
            // Base sources are set only on the first refresh; later calls only reapply the filter
            // and order.
            if (SeznamZvirat.BaseSource == null)
                SeznamZvirat.BaseSource = FZvirata;
            if (SeznamObojku.BaseSource == null)
                SeznamObojku.BaseSource = FZvirata.Where(x => x.Obojek != null);

            // Clearing the selection also disables VyraditCommand, since the re-filtered list may
            // no longer contain the old item.
            VyberObojku = null;

            DoLogDebug("RefreshView", "razeni...");
            // With ObojekHledani null, every entry that has an Obojek passes; otherwise only
            // entries with exactly that number pass. IDs 0 and 1 key on Obojek and IDs 2 and 3 key
            // on Cislo, and each pair differs only in the final flag; Razeni 3, for example, uses
            // Cislo with true.
            switch (RazeniSeznam[Razeni].ID)
            {
                case 0:
                    SeznamObojku.Filter(x => ObojekHledani == null || x.Obojek == ObojekHledani, 0, y => y.Obojek, false);
                    break;
                case 1:
                    SeznamObojku.Filter(x => ObojekHledani == null || x.Obojek == ObojekHledani, 0, y => y.Obojek, true);
                    break;
                case 2:
                    SeznamObojku.Filter(x => ObojekHledani == null || x.Obojek == ObojekHledani, 0, y => y.Cislo, false);
                    break;
                case 3:
                    SeznamObojku.Filter(x => ObojekHledani == null || x.Obojek == ObojekHledani, 0, y => y.Cislo, true);
                    break;
            }
        }
        finally
        {
            Working = false;
        }
    }

    partial void OnRazeniChanged(int value)
    {
        // Skipped while Working, so a change raised during another operation does not start a
        // nested refresh.
        if (!Working)
            RefreshView();
    }

    partial void OnZvireHledaniChanged(string value)
    {
        // Stop then Start restarts the countdown; with keystrokes 100 ms apart, the filter runs
        // once, 400 ms after the last key. ResetView's null assignment also restarts it.
        FFilterTimer.Stop();
        FFilterTimer.Start();
    }

    private void FFilterTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        Working = true;
        try
        {
            DoLogDebug("FFilterTimer_Elapsed", "Zmena vyhledavani...");
            HledaniZobrazitData = false;
            // An empty search only hides the results; SeznamZvirat keeps its previous filter.
            var sFilter = ZvireHledani.ToStringDef();
            if (sFilter.Length > 0)
            {
                DoLogDebug("FFilterTimer_Elapsed", "Vyhledavam " + sFilter + "...");
                SeznamZvirat.Filter(x => x.KodKusu.ToStringDef().Contains(sFilter), 25);
                DoLogDebug("FFilterTimer_Elapsed", $"Vyhledano ({SeznamZvirat.Count})...");
                // ZvirePotvrdit relies on this flag to know that SeznamZvirat[0] exists.
                HledaniZobrazitData = SeznamZvirat.Count > 0;
                DoLogDebug("FFilterTimer_Elapsed", "Zobrazuji data...");

            }
        }
        finally
        {
            Working = false;
        }
    }

    async private Task ZapsatZmenu()
    {
        // Every saved change stamps FStaj with the current time and the Rucni source before saving
        // it.
        FStaj.DatumObo = DateTime.Now;
        FStaj.OboZdroj = ObojkyZdroj.Rucni;
        await FStaj.SaveAsync(false);
    }

    [RelayCommand(CanExecute = nameof(CanExecuteVyradit))]
    async private Task Vyradit()
    {
        if (VyberObojku != null)
        {
            // A JeJenObojek record is deleted outright; any other animal keeps its record and
            // loses only its Obojek, and the change is stamped on FStaj.
            if (VyberObojku.JeJenObojek)
                await SQLdatabase.Current.DeleteRecordAsync(VyberObojku);
            else
            {
                VyberObojku.Obojek = null;
                await VyberObojku.SaveAsync(false);
                await ZapsatZmenu();
            }
            SeznamObojku.Remove(VyberObojku);
            VyberObojku = null;
        }
    }

    private bool CanExecuteVyradit
    {
        get
        {
            return VyberObojku != null;
        }
    }

    public void CancelOrExit()
    {
        // ObojekEnable false means the second step is active, so cancelling returns to the Obojek
        // field instead of leaving the page.
        if (!ObojekEnable)
        {
            //Zpatky na obojek!
            ResetView();
            RefreshView();
        }
        else
            ReturnBack(null);
    }

    [RelayCommand]
    private void ObojekPotvrdit()
    {
        // An empty value is ignored; otherwise the refresh narrows SeznamObojku to that number,
        // which ZvirePotvrdit later treats as the current holder.
        if (ObojekHledani.ToStringDef() == "")
            return;
        ZvireEnable = true;
        ObojekEnable = false;
        RefreshView();
    }

    [RelayCommand]
    async private Task ZvirePotvrdit(object AData)
    {
        //Potvrdim, že jsme načetli kravu.
        if (Working)
            return;
        //jedna se o klik na ENTER (CR - 13nebo 10)
        if (AData == null)
            if (FFilterTimer.Enabled)
            {
                //Stisknut ENTER.
                FFilterTimer.Stop();
                FFilterTimer_Elapsed(null, null);//Nejdriv je potreba nahodit filtr!
            }
        Working = true;
        try
        {
            dbZvire oZvire = null;
            // oZvire comes from one of three places: an item passed from the list, the first
            // search hit, or a hand-typed number that is validated and then matched or created.
            if ((AData != null) && (AData is dbZvire))
            {
                //Uz to mam vyfiltrovano! Stavame se do hledani!!!
                oZvire = (dbZvire)AData;
            }
            else
                if (ZvireHledani.ToStringDef() != "")
            {
                if (HledaniZobrazitData)
                {
                    //Jelikoz nemame radkove hledani, reknu prvni nalezene!
                    oZvire = SeznamZvirat[0];
                    DoLogDebug("ZvirePotvrdit", "Vyhledane = " + oZvire.Cislo + "...");
                }
                else
                {
                    //Mam vytvorit novou kravu se zadanym cislem (test, zda ma spravny format!)
                    var oKrava = new QuadeTecCommon.MLCisloKravy(ZvireHledani, QuadeTecCommon.MLTypZvirat.Kravy);
                    // An invalid number ends the command with a toast; the finally block still
                    // clears Working.
                    if (!oKrava.JeSpravnyFormat)
                    {
                        DoLogError("ZvirePotvrdit", "Chybný formát čísla!", LogMessageType.Toast);
                        return;
                    }
                    //Mam 'pouhopouhe' cislo. Overim jeste duplicitu!
                    dbZvire oDup = FZvirata.FirstOrDefault(x => x.CisloProDB == oKrava.GetCeleCisloProDB());
                    // A new animal is created only when no record has this number, FStaj is not
                    // JeSpojena and the user answers Ano; it is added to FZvirata so later
                    // searches find it.
                    if (oDup == null && !FStaj.JeSpojena
                        && await DoLogQuestion("ZvirePotvrdit", "Kráva '" + oKrava.CeleCislo + "' neexistuje! Založit?", "Dotaz", "Ano", "Ne") == DialogResult.Ano)
                    {
                        //Pouze pokud neni stajska trida spojena s centralou, pak se kravy nezaklada.
                        oZvire = new dbZvire(oKrava.GetCeleCisloProDB(), "H99", FStaj);
                        DoLogDebug("ZvirePotvrdit", "Zakladam nove (" + oZvire.Cislo + ")...");
                        FZvirata.Add(oZvire);
                    }
                    else if (oDup?.Obojek == ObojekHledani)
                    {
                        //Ma stejny obojek!
                        DoLogInfo("ZvirePotvrdit", "Stejná kráva, stejný obojek.", "Informace", LogMessageType.Toast);
                        // oZvire stays null here, so nothing below is saved. If no record was
                        // found or created, oDup is null, and unless ObojekHledani is null too,
                        // control reaches the last branch, again with oZvire null.
                        ResetView();
                        //Vrátit na fokus číslo obojku.
                    }
                    else
                    {
                        //na změnu jejího obojku se ptám níže (jen jednou).
                        oZvire = oDup;
                    }
                }
            }
            if (oZvire != null)
            {
                // Any answer other than Ano to this question or the next one returns without
                // changes.
                if (oZvire.Obojek.HasValue)
                    if (await DoLogQuestion("ZvirePotvrdit", $"Kráva {oZvire.FormatovaneCislo} má již přiřazen obojek {oZvire.Obojek}! Změnit?", "Dotaz", "Ano", "Ne") != DialogResult.Ano)
                        return;
                // Only the first record already carrying ObojekHledani is released, and a warning
                // is shown first when that record is not JeJenObojek.
                if (SeznamObojku.Count > 0)
                {
                    if (!SeznamObojku[0].JeJenObojek)
                        if (await DoLogWarning("ZvirePotvrdit", $"Obojek ({ObojekHledani}) má již přiřazena {SeznamObojku[0].KodZeme} {SeznamObojku[0].FormatovaneCislo}! Opravdu přepsat?", "Upozornění", "Ano", "Ne") != DialogResult.Ano)
                            return;
                    DoLogDebug("ZvirePotvrdit", $"mazu OBO:{ObojekHledani} z {SeznamObojku[0]}");
                    VyberObojku = SeznamObojku[0];
                    // Called directly, which bypasses CanExecute, but VyberObojku was set just
                    // above.
                    await Vyradit();
                }
                DoLogDebug("ZvirePotvrdit", $"Ukladam OBO:{ObojekHledani} => {Newtonsoft.Json.JsonConvert.SerializeObject(oZvire)}...");
                oZvire.Obojek = ObojekHledani;
                await oZvire.SaveAsync(false);
                await ZapsatZmenu();

                // The check against BaseSource keeps the animal from being listed twice.
                if (!SeznamObojku.BaseSource.Any(x => x.Equals(oZvire)))
                    SeznamObojku.Add(oZvire);
                // Back in the first step, ObojekHledani is null, so the refresh shows every entry
                // with an Obojek again.
                ResetView();
                RefreshView();
            }
        }
        finally
        {
            Working = false;
        }
    }

    private void ResetView()
    {
        ObojekHledani = null;
        ZvireHledani = null;
        ObojekEnable = true;
        ZvireEnable = false;
        if (FObojek != null)
            FObojek.Focus();
    }

    #endregion
}

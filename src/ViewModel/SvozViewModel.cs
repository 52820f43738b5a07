/*
 * Runs a collection-request screen whose behaviour depends on a display mode. ParamsDictChanged
 * receives the mode and an optional pre-downloaded list. Changing the mode or the selected place
 * reloads data. LoadData builds Svoz's base source once, either from the downloaded list in
 * SvozyPrehled mode or from the local request table, and RefreshForm then filters it by the
 * selected place and updates the count. Pridat checks input for the current mode and saves a new
 * request, Vyradit deletes one on the server or locally, and NacistKod routes a scanned code into
 * place selection or Pridat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Maui.Views;
using TorteFen;
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTecCommon;

namespace QuadeTec.ViewModel;

public partial class SvozViewModel : cBaseViewModel
{
    /// <summary>
    /// Set only from the "SvozObjednane" parameter or by re-downloading after a server deletion;
    /// read only in SvozyPrehled mode.
    /// </summary>
    private List<MLSvozData> FObjednaneSvozy;
    /// <summary>
    /// Stays null until a mode that shows places or SvozyPrehled loads it, then is kept sorted by
    /// Nazev for later calls.
    /// </summary>
    private List<dbSvozovaMista> FMista;

    [ObservableProperty]
    private string bedna;

    /// <summary>
    /// A new mode reloads data through OnModZobrazeniChanged and re-evaluates every dependent flag
    /// and Pridat's CanExecute.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Caption), nameof(ZobrazitPanelEditace), nameof(ZobrazitSvozoveMisto), nameof(ZobrazitDatum), nameof(ZobrazitBednu), nameof(ZobrazitPopisMista), nameof(ZobrazitDataTyp), nameof(PovolitEditaci))]
    [NotifyCanExecuteChangedFor(nameof(PridatCommand))]
    private SvozModZobrazeni modZobrazeni;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PovolitEditaci))]
    [NotifyCanExecuteChangedFor(nameof(PridatCommand))]
    private dbSvozovaMista vybraneMisto;

    [ObservableProperty]
    private DateTime datum = DateTime.Today;

    [ObservableProperty]
    private int pocetZaznamu;

    [ObservableProperty]
    private bool zobrazitBezDat = true;

    public string Caption => ModZobrazeni.GetDescription();

    public bool ZobrazitPanelEditace => !ModZobrazeni.IsInSetOfValues(SvozModZobrazeni.SvozyPrehled, SvozModZobrazeni.All);

    public bool ZobrazitSvozoveMisto => ModZobrazeni.IsInSetOfValues(SvozModZobrazeni.BednyVylozit, SvozModZobrazeni.SvozyObjednat);

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, SvozyPrehled always enables editing; in
    /// BednyVylozit with no place chosen the result is false.
    /// </summary>
    public bool PovolitEditaci => ZobrazitPanelEditace && (!ZobrazitSvozoveMisto || VybraneMisto != null)
                                                       || ModZobrazeni == SvozModZobrazeni.SvozyPrehled;

    public bool ZobrazitDataTyp => ModZobrazeni == SvozModZobrazeni.All;

    public bool ZobrazitDatum => ModZobrazeni == SvozModZobrazeni.SvozyObjednat;

    public bool ZobrazitBednu => ModZobrazeni.IsInSetOfValues(SvozModZobrazeni.BednyNalozit, SvozModZobrazeni.BednyVylozit);

    public bool ZobrazitPopisMista => ModZobrazeni == SvozModZobrazeni.SvozyPrehled;

    public FiltredObservableCollection<dbSvozPozadavky> Svoz { get; } = new();

    public SvozViewModel()
    {
    }

    /// <summary>
    /// LoadData is started here without being awaited.
    /// </summary>
    partial void OnModZobrazeniChanged(SvozModZobrazeni value)
    {
        LoadData();
    }

    partial void OnVybraneMistoChanged(dbSvozovaMista value)
    {
        LoadData();
    }

    /// <summary>
    /// The "SvozModZobrazeni" key must be present, since it is read by indexer.
    /// </summary>
    protected override void ParamsDictChanged(alnenexXmlDictionary<string, object> AValue)
    {
        base.ParamsDictChanged(AValue);

        if (AValue.ContainsKey("SvozObjednane"))
            FObjednaneSvozy = (List<MLSvozData>)AValue["SvozObjednane"];
        ModZobrazeni = (SvozModZobrazeni)AValue["SvozModZobrazeni"];

        // Assigning an unchanged mode does not raise OnModZobrazeniChanged, so this call ensures a
        // load in that case too.
        LoadData();
    }

    private async Task LoadData()
    {
        Working = true;
        try
        {
            // Places are fetched only when they are needed for selection or for naming overview
            // rows.
            if (FMista == null && (ZobrazitSvozoveMisto || ModZobrazeni == SvozModZobrazeni.SvozyPrehled))
            {
                var list = await SQLdatabase.Current.GetTableAsync<dbSvozovaMista>();
                FMista = list.OrderBy(x => x.Nazev).ToList();
            }

            // The base source is built once; later calls only re-filter, and Vyradit clears it to
            // force a rebuild.
            if (Svoz.BaseSource == null)
            {
                if (ModZobrazeni == SvozModZobrazeni.SvozyPrehled)
                    Svoz.BaseSource = FObjednaneSvozy.Select(x => new dbSvozPozadavky(x, FMista.FirstOrDefault(y => y.Cislo == x.CisloMista)?.Nazev));
                else
                    Svoz.BaseSource = await SQLdatabase.Current.GetTableAsync<dbSvozPozadavky>(x => ModZobrazeni == SvozModZobrazeni.All || x.TypPozadavku == (int)ModZobrazeni);
            }

            RefreshForm();
        }
        catch (Exception ex)
        {
            await DoLogError(ex, nameof(LoadData));
        }
        finally
        {
            Working = false;
        }
    }

    private void RefreshForm()
    {
        // With places shown and none selected, only rows whose CisloMista equals null pass. The
        // key joins the type with Zmeneno as yyMMdd, so type 2 gives "2" followed by six digits.
        Svoz.Filter(x => !ZobrazitSvozoveMisto || x.CisloMista == VybraneMisto?.Cislo, 0, y => $"{y.TypPozadavku}{y.Zmeneno:yyMMdd}");
        PocetZaznamu = Svoz.Count;
        ZobrazitBezDat = PocetZaznamu == 0;
    }

    [RelayCommand]
    private async Task VybratMisto()
    {
        if (Working) return;
        Working = true;
        try
        {
            // The popup returns null when dismissed; only a place result is accepted.
            object res = await Shell.Current.ShowPopupAsync(new dlgCustomVyber(FMista, "Svozové místo"));

            if (res != null)
            {
                if (res is dbSvozovaMista oMisto)
                {
                    VybraneMisto = oMisto;
                    await LoadData();
                }
            }
        }
        finally
        {
            Working = false;
        }
    }

    [RelayCommand(CanExecute = nameof(PovolitEditaci))]
    private async Task Pridat()
    {
        // Only the first failing check sets err, checked in order: place, then date or crate.
        if (Working || !ZobrazitPanelEditace) return;
        Working = true;
        try
        {
            string err = "";
            if (ZobrazitSvozoveMisto && VybraneMisto == null)
                err = "Není vybráno svozové místo!";
            else if (ZobrazitDatum)
            {
                // Today itself is accepted; only earlier days are rejected.
                if (Datum < DateTime.Today)
                    err = "Datum nemůže být v minulosti!";
                else if (Svoz.Any(x => x.DatumPozadavku == Datum))
                    err = "Na tento den již existuje požadavek!";
            }
            else if (ZobrazitBednu)
            {
                if (!MLConstants.CheckKodBedny(Bedna))
                    err = "Chybný kód bedny!";
                else if (Svoz.Any(x => x.CisloBedny == Bedna))
                    err = "Bedna již byla načtena!";
                else if (Svoz.BaseSource.Any(x => x.CisloBedny == Bedna))
                    err = $"Bedna je již vložena na jiné umístění ({Svoz.BaseSource.First(x => x.CisloBedny == Bedna).CisloMista})!";
            }
            // On any message a toast and failure sound are given and nothing is saved.
            if (err != "")
            {
                DoLogError(nameof(Pridat), err, LogMessageType.Toast);
                App.PlaySound(false);
                return;
            }

            dbSvozPozadavky oPoz;
            // Date mode always has a place here. The crate modes may pass a null place, as
            // BednyNalozit shows no place selector.
            if (ZobrazitDatum)
                oPoz = new dbSvozPozadavky(VybraneMisto.Cislo, Datum);
            else
                oPoz = new dbSvozPozadavky(Bedna, VybraneMisto?.Cislo);

            // The save comes before Add, so a failed save leaves the list unchanged.
            await oPoz.SaveAsync(false);
            Svoz.Add(oPoz);
            App.PlaySound(true);
            RefreshForm();
        }
        catch (Exception ex)
        {
            await DoLogError(ex, nameof(Pridat));
            App.PlaySound(false);
        }
        finally
        {
            Working = false;
        }
    }

    [RelayCommand]
    private async Task Vyradit(dbSvozPozadavky APozadavek)
    {
        if (Working || !PovolitEditaci) return;
        Working = true;
        try
        {
            if (ModZobrazeni == SvozModZobrazeni.SvozyPrehled)
            {
                // In the overview, the request is cancelled on the server and the list is
                // re-downloaded and rebuilt from scratch.
                if (await DoLogQuestion(nameof(Vyradit), $"Opravdu zrušit svoz z '{APozadavek.PopisMista}' na {APozadavek.DatumPozadavku:dd.MM.yyyy}?") == DialogResult.Ano)
                {
                    try
                    {
                        await App.Comm.DeletePozadavekNaSvozAsync(APozadavek.CisloMista, APozadavek.DatumPozadavku.Value);
                        FObjednaneSvozy = await App.Comm.DownloadPozadavkyNaSvozAsync();
                        Svoz.BaseSource = null;
                        await LoadData();
                    }
                    catch (Exception e)
                    {
                        // Server errors are only logged, and the form is refreshed either way.
                        DoLogError(e, nameof(Vyradit));
                    }
                    RefreshForm();
                }
            }
            else
            {
                if (await DoLogQuestion(nameof(Vyradit), $"Opravdu odebrat {(ModZobrazeni == SvozModZobrazeni.SvozyObjednat ? $"termín ({APozadavek.DatumPozadavku:dd.MM.yyyy})?" : $"bednu ({APozadavek.CisloBedny})?")}") == DialogResult.Ano)
                {
                    // Other modes delete the local record and drop it from the list.
                    await SQLdatabase.Current.DeleteRecordAsync(APozadavek);
                    Svoz.Remove(APozadavek);
                    RefreshForm();
                }
            }
        }
        finally
        {
            Working = false;
        }
    }

    public void NacistKod(string AKod)
    {
        DoLogDebug(nameof(NacistKod), $"Nacteni CK ({AKod})...");
        if (ZobrazitSvozoveMisto && VybraneMisto == null)
        {
            // While a place is still needed, the scan is matched against Cislo and is never
            // treated as a crate code.
            VybraneMisto = FMista.FirstOrDefault(x => x.Cislo == AKod);
            App.PlaySound(VybraneMisto != null);
            return;
        }
        if (ZobrazitBednu)
        {
            Bedna = AKod.Trim();
            // Pridat runs without being awaited and applies its own Working guard.
            Pridat();
        }
    }
}

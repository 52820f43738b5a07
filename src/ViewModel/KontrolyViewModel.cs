/*
 * Loads dbKontrolaPol records for OtevrenaStaj, pairs them with the dbZvire list passed in, and
 * shows them in KontrolyData in one of four views chosen by VybranaZalozka. The views are: records
 * for the current PoradiVzorku, dbZvire items without a paired record, dbPrepisy rows, and all
 * records with duplicate colouring. ParamsDictChanged takes the inputs and then, on a thread-pool
 * thread, loads or adopts the records, fills FKontrolaZvirata, sets FDataLoaded and picks the
 * first view. RefreshKontrolaData rebuilds the list from Filter, Razeni and the BezHzop, Dupl and
 * Chyby flags; it is guarded by the shared Working flag and abandoned through FSearchCanceled.
 * Filter edits are debounced by a 400 ms one-shot timer, while view and sort changes refresh at
 * once, and commands edit GetNadoj values, add code records, move records to another RefStaj,
 * delete records, export CSV and send data through App.Comm.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using TorteFen;
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTecCommon;
using Newtonsoft.Json;

namespace QuadeTec.ViewModel
{
  public partial class KontrolyViewModel : cBaseViewModel
  {
    #region Constructors

    /// <summary>
    /// Only the debounce timer is set up here; data arrive later through ParamsDictChanged.
    /// </summary>
    public KontrolyViewModel()
    {
      FFilterTimer = new System.Timers.Timer(400);
      FFilterTimer.Enabled = false;
      // With AutoReset off the timer fires once per Start, so the Stop/Start pair in
      // OnFilterChanged restarts the full 400 ms wait on every edit.
      FFilterTimer.AutoReset = false;
      FFilterTimer.Elapsed += FFilterTimer_Elapsed;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Only forwards to the base implementation.
    /// </summary>
    public override Task ReturnBack(alnenexXmlDictionary<string, object>? AParameters = null)
    {
      return base.ReturnBack(AParameters);
    }

    #endregion

    #region Protected Methods

    /// <summary>
    /// "Staj" and "Zvirata" are read without a ContainsKey check, so callers must always supply
    /// them; "Kontrola", "Vzorek" and "KontrolaPol" are optional.
    /// </summary>
    protected override void ParamsDictChanged(alnenexXmlDictionary<string, object> AValue)
    {
      base.ParamsDictChanged(AValue);

      OtevrenaStaj = (dbStaj)AValue["Staj"];
      JeSpojena = OtevrenaStaj.JeSpojena;
      Zvirata = (List<dbZvire>)AValue["Zvirata"];

      if (AValue.ContainsKey("Kontrola"))
      {
        Kontrola = (dbKontrola)AValue["Kontrola"];
        // readOnly starts true, so without a "Kontrola" entry every editing command stays blocked;
        // with one, editing is allowed only while Uzavreno is false.
        ReadOnly = Kontrola.Uzavreno;
      }

      if (AValue.ContainsKey("Vzorek"))
      {
        PoradiVzorku = (int)AValue["Vzorek"];
      }

      // A passed record list forces read-only mode whatever Kontrola.Uzavreno says, and later
      // makes view 3 the starting view instead of view 0.
      if (AValue.ContainsKey("KontrolaPol"))
      {
        FKontrolaPol = (List<dbKontrolaPol>)AValue["KontrolaPol"];
        //pro vzdalenou pomoc jen pro cteni
        JeVzdalenaPomoc = true;
        ReadOnly = true;
      }

      // Loading and pairing run off the UI thread; Working is held the whole time, so any
      // RefreshKontrolaData triggered meanwhile returns at once and the finally block below does
      // the real refresh.
      ThreadPool.QueueUserWorkItem(async o =>
      {
        Working = true;
        try
        {
          // A null or empty passed list falls back to the database load, but JeVzdalenaPomoc and
          // ReadOnly stay true if the "KontrolaPol" key was present.
          if ((FKontrolaPol?.Count ?? 0) == 0)
          {
            //kontrolu ne vzdalene pomoci nacti z databaze
            DoLogDebug(nameof(ParamsDictChanged), "nacitani KontrolaPol...");
            FKontrolaPol = await OtevrenaStaj.GetKontrolaPol();
            DoLogDebug(nameof(ParamsDictChanged), $"KontrolaPol nacteno ({FKontrolaPol.Count}), parovani zvirat ({Zvirata.Count})...");
          }
          else
          {
            //kontrolu z vzdalene pomoci prevezmi
            DoLogDebug(nameof(ParamsDictChanged), $"KontrolaPol predano ({FKontrolaPol.Count}), parovani zvirat ({Zvirata.Count})...");
          }

          // Every record gets PoradiView set to the current sample; only records that
          // SparovatZvire pairs add their ZvireKontrolaProDB to FKontrolaZvirata, which view 1
          // uses to hide dbZvire items that already have a record.
          FKontrolaZvirata = new();
          Int32 iCount = 0;
          foreach (dbKontrolaPol oItem in FKontrolaPol)
          {
            oItem.PoradiView = PoradiVzorku;
            if (oItem.SparovatZvire(Zvirata))
            {
              FKontrolaZvirata.Add(oItem.ZvireKontrolaProDB);
              iCount++;
            }
          }
          DoLogDebug(nameof(ParamsDictChanged), $"KontrolaPol sparovano ({iCount})...");

          // Set before the view is chosen, because RefreshKontrolaData returns early until this
          // flag is true.
          FDataLoaded = true;
          // The view is chosen only while it is still -1. Setting it raises
          // OnVybranaZalozkaChanged, whose refresh returns early because Working is still true
          // here, so the refresh in finally is what fills the list.
          if (VybranaZalozka < 0)
          {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
              return VybranaZalozka = (JeVzdalenaPomoc ? 3 : 0);
            });
          }
        }
        catch (Exception ex)
        {
          // Failures are only logged; finally still clears Working and refreshes, and that refresh
          // returns at once if FDataLoaded was never set.
          DoLogErrorSilent(ex);
        }
        finally
        {
          Working = false;
          // Runs with AJustSearch false, so any filter text is cleared on first display.
          await MainThread.InvokeOnMainThreadAsync(async () =>
          {
            await RefreshKontrolaData();
          });
        }
      });
    }

    #endregion

    #region Public Properties

    public dbStaj OtevrenaStaj { get; set; }

    public dbKontrola Kontrola { get; set; }

    public List<dbZvire> Zvirata { get; set; }

    /// <summary>
    /// Indexes SeznamNazvu by view and fills the {0} placeholder with PoradiVzorku, e.g. view 2
    /// with sample 3 gives "Přepisy - 3. odběr"; -1 or any other value gives the fixed title.
    /// </summary>
    public string NazevFormu
    {
      get
      {
        if (VybranaZalozka >= 0 && VybranaZalozka <= 3)
        {
          return String.Format(SeznamNazvu[VybranaZalozka], PoradiVzorku);
        }

        return "Kontroly";
      }
    }

    /// <summary>
    /// Read-only mode overrides the per-view hints, with the suffix only outside JeVzdalenaPomoc
    /// mode. View 2 and unknown views give an empty string, and view 3 adds the second line only
    /// when JeSpojena is set, matching where VybratPolozku allows a RefStaj change.
    /// </summary>
    public string StatusHintText
    {
      get
      {
        if (ReadOnly)
        {
          return "Jen pro čtení" + (JeVzdalenaPomoc ? "" : " - uzavřená stáj");
        }

        switch (VybranaZalozka)
        {
          case 0: //Přehled
            return "Klepnutím oprav";
          case 1: //Nedojené
            return "Klepnutím vyřaď";
          case 3: //Souhrn
            if (OtevrenaStaj.JeSpojena)
            {
              return "Přejetím → smaž" + Environment.NewLine + "Klepnutím zm. stáj";
            }

            return "Přejetím → smaž";
        }

        return "";
      }
    }

    /// <summary>
    /// The visibility flags depend only on VybranaZalozka and are re-announced through the
    /// NotifyPropertyChangedFor attributes on vybranaZalozka.
    /// </summary>
    public bool FiltrHZOPVisible 
    { 
      get
      {
        return VybranaZalozka.IsInSetOfValues(0, 3);
      }
    }

    public bool FiltrDUPLVisible
    {
      get
      {
        return VybranaZalozka == 0;
      }
    }

    public bool ExportVisible
    {
      get
      {
        return VybranaZalozka == 3;
      }
    }

    /// <summary>
    /// Shown only on view 3 and never while already displaying data passed in through
    /// "KontrolaPol".
    /// </summary>
    public bool VzdalenaPomocVisible
    {
      get
      {
        return ExportVisible && !JeVzdalenaPomoc;
      }
    }

    /// <summary>
    /// True by default so every edit command is refused until ParamsDictChanged sees an open
    /// Kontrola.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusHintText))]
    private Boolean readOnly = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VzdalenaPomocVisible))]
    private Boolean jeVzdalenaPomoc = false;

    /// <summary>
    /// The three flag properties raise no change notification of their own; each setter starts a
    /// refresh with AJustSearch true, so the filter text is kept, and the returned task is not
    /// awaited.
    /// </summary>
    public Boolean BezHzop
    {
      get
      {
        return FBezHzop;
      }
      set
      {
        FBezHzop = value;
        RefreshKontrolaData(true);
      }
    }

    /// <summary>
    /// Used only on view 0 in RefreshKontrolaData.
    /// </summary>
    public Boolean Dupl
    {
      get
      {
        return FDupl;
      }
      set
      {
        FDupl = value;
        RefreshKontrolaData(true);
      }
    }

    /// <summary>
    /// Used only on view 3 in RefreshKontrolaData.
    /// </summary>
    public Boolean Chyby
    {
      get
      {
        return FChyby;
      }
      set
      {
        FChyby = value;
        RefreshKontrolaData(true);
      }
    }

    /// <summary>
    /// Each change goes through OnFilterChanged, which abandons a running refresh and restarts the
    /// debounce timer.
    /// </summary>
    [ObservableProperty]
    private string filter;

    /// <summary>
    /// Null while a refresh is building the list, then set to the item count in that refresh's
    /// finally block.
    /// </summary>
    [ObservableProperty]
    private Int32? pocetZaznamu;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NazevFormu))]
    private int poradiVzorku;

    /// <summary>
    /// -1 means no view chosen yet; ParamsDictChanged then sets 0 or 3, and every change rebuilds
    /// RazeniSeznam in OnVybranaZalozkaChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NazevFormu))]
    [NotifyPropertyChangedFor(nameof(StatusHintText))]
    [NotifyPropertyChangedFor(nameof(FiltrHZOPVisible))]
    [NotifyPropertyChangedFor(nameof(FiltrDUPLVisible))]
    [NotifyPropertyChangedFor(nameof(ExportVisible))]
    [NotifyPropertyChangedFor(nameof(VzdalenaPomocVisible))]
    private Int32 vybranaZalozka = -1;

    /// <summary>
    /// The six base entries with IDs 0–5 are kept for every view. OnVybranaZalozkaChanged removes
    /// entries with ID above 9 and appends view-specific ones, so Razeni is a position in this list
    /// and the refresh reads RazeniSeznam[Razeni].ID.
    /// </summary>
    public ObservableCollection<IdIdsPair> RazeniSeznam { get; } = new ObservableCollection<IdIdsPair>()
    {
      new IdIdsPair(0, "↓ Kráva"),
      new IdIdsPair(1, "↑ Kráva"),
      new IdIdsPair(2, "↓ Obojek"),
      new IdIdsPair(3, "↑ Obojek"),
      new IdIdsPair(4, "↓ Změna"),
      new IdIdsPair(5, "↑ Změna"),
    };

    /// <summary>
    /// Reset to 0 on each view change, so ID 0 is the default sort.
    /// </summary>
    [ObservableProperty]
    private Int32 razeni;


    /// <summary>
    /// Holds dbKontrolaPol on views 0 and 3, dbZvire on view 1 and dbPrepisy on view 2, as assigned
    /// to BaseSource by RefreshKontrolaData.
    /// </summary>
    public FiltredObservableCollection<cBaseSqlTable> KontrolyData { get; } = new FiltredObservableCollection<cBaseSqlTable>();

    #endregion

    #region CommandProperties

    /// <summary>
    ///   Aktualizuje data kontroly.
    /// </summary>
    /// <param name="AJustSearch">Jiné hledání nebo první zobrazení dat</param>
    [RelayCommand]
    private async Task RefreshKontrolaData(Boolean AJustSearch = false)
    {
      // A skipped call is not queued; only a later trigger repeats the refresh.
      if (Working || !FDataLoaded)
      {
        return;
      }

      Working = true;
      try
      {
        // Cleared here so that only filter or view changes arriving during this run make it stop.
        FSearchCanceled = false;
        // A full refresh clears the filter. Setting Filter runs OnFilterChanged, which sets
        // FSearchCanceled again, so this run stops at its first cancel check and the timer refresh
        // 400 ms later builds the list with the empty filter.
        if (!AJustSearch && Filter.ToStringDef("") != "")
        {
          DoLogDebug(nameof(RefreshKontrolaData), "reset filtru...");
          Filter = "";
        }

        // The old list and count are cleared first, and App.Wait pauses 100 ms before the new list
        // is built.
        KontrolyData.BaseSource = null;
        PocetZaznamu = null;
        await App.Wait(100);

        IEnumerable<dbKontrolaPol>? oKontrola;
        switch (VybranaZalozka)
        {
          case 1://Nedojené
            DoLogDebug(nameof(RefreshKontrolaData), "filtrovani nedojenych...");
            // View 1 takes dbZvire items that are not JeJenObojek and whose CisloProDB has no
            // paired record; the filter matches a substring of KodKusu or the exact Obojek text.
            // The query is deferred until ToList below.
            var oKrava = Zvirata.Where(x => !x.JeJenObojek && !FKontrolaZvirata.Contains(x.CisloProDB)).Where(x => Filter.ToStringDef("") == "" || x.KodKusu.Contains(Filter) || x.Obojek.ToStringDef("") == Filter);

            if (FSearchCanceled) { return; }

            DoLogDebug(nameof(RefreshKontrolaData), "razeni nedojenych...");
            switch (RazeniSeznam[Razeni].ID)
            {
              case 0:
                // The first key ranks JeJenObojek items 0, JeBazenovyVzorek items 1 and the rest
                // 2; JeJenObojek items are already filtered out on this view, so only the
                // JeBazenovyVzorek split has an effect.
                oKrava = oKrava.OrderBy(x => x.JeJenObojek ? 0 : x.JeBazenovyVzorek ? 1 : 2).ThenBy(x => x.Cislo);
                break;
              case 1:
                oKrava = oKrava.OrderBy(x => x.JeJenObojek ? 0 : x.JeBazenovyVzorek ? 1 : 2).ThenByDescending(x => x.Cislo);
                break;
              case 2:
                oKrava = oKrava.OrderBy(x => x.Obojek);
                break;
              case 3:
                oKrava = oKrava.OrderByDescending(x => x.Obojek);
                break;
              case 4:
                oKrava = oKrava.OrderBy(x => x.LastZmena).ThenBy(x => x.Cislo);
                break;
              case 5:
                oKrava = oKrava.OrderByDescending(x => x.LastZmena).ThenBy(x => x.Cislo);
                break;
              default:
                break;
            }

            DoLogDebug(nameof(RefreshKontrolaData), "zobrazovani nedojenych...");
            if (FSearchCanceled) { return; }
            KontrolyData.BaseSource = oKrava.ToList();
            break;

          case 2://Přepisy
            // dbPrepisy rows are loaded once and cached in FPrepisy; edits and deletes reset it to
            // null so the next visit reloads. A JeSpojena OtevrenaStaj matches on RefSpojenaStaj,
            // any other on RefStaj, both limited to the current PoradiVzorku.
            if (FPrepisy == null)
            {
              DoLogDebug(nameof(RefreshKontrolaData), "nacitani prepisu...");
              if (OtevrenaStaj.JeSpojena)
              {
                FPrepisy = await SQLdatabase.Current.GetTableAsync<dbPrepisy>(x => x.RefSpojenaStaj == OtevrenaStaj.ID && x.PoradiVzorku == PoradiVzorku);
              }
              else
              {
                FPrepisy = await SQLdatabase.Current.GetTableAsync<dbPrepisy>(x => x.RefStaj == OtevrenaStaj.ID && x.PoradiVzorku == PoradiVzorku);
              }
              DoLogDebug(nameof(RefreshKontrolaData), "nacteno...");
            }

            if (FSearchCanceled) { return; }

            DoLogDebug(nameof(RefreshKontrolaData), "filtrovani prepisu...");
            // The filter matches substrings of KodKusu or Vzorkovnice or the exact OboCislo; this
            // view has only sort IDs 0–5, each with DatOld or ZvireCislo as tie-breaker.
            var oData = FPrepisy?.Where(x => Filter.ToStringDef("") == "" || x.KodKusu.Contains(Filter) || x.OboCislo.ToStringDef("") == Filter || x.Vzorkovnice.Contains(Filter));

            if (FSearchCanceled) { return; }

            DoLogDebug(nameof(RefreshKontrolaData), "razeni prepisu...");
            switch (RazeniSeznam[Razeni].ID)
            {
              case 0:
                oData = oData.OrderBy(x => x.ZvireCislo).ThenBy(x => x.DatOld);
                break;
              case 1:
                oData = oData.OrderByDescending(x => x.ZvireCislo).ThenBy(x => x.DatOld);
                break;
              case 2:
                oData = oData.OrderBy(x => x.OboCislo).ThenBy(x => x.DatOld);
                break;
              case 3:
                oData = oData.OrderByDescending(x => x.OboCislo).ThenBy(x => x.DatOld);
                break;
              case 4:
                oData = oData.OrderBy(x => x.DatOld).ThenBy(x => x.ZvireCislo);
                break;
              case 5:
                oData = oData.OrderByDescending(x => x.DatOld).ThenBy(x => x.ZvireCislo);
                break;
            }

            DoLogDebug(nameof(RefreshKontrolaData), "zobrazovani prepisu...");
            if (FSearchCanceled) { return; }
            KontrolyData.BaseSource = oData.ToList();
            break;
          default:
            DoLogDebug(nameof(RefreshKontrolaData), "filtrovani dat...");
            // Views 0 and 3 share this branch; JeVeFiltru also drops, on view 0, records not
            // processed for the current sample.
            oKontrola = FKontrolaPol.Where(JeVeFiltru);

            if (FSearchCanceled) { return; }

            //probrani duplicit
            if (VybranaZalozka == 3)
            {
              // On view 3 a ZvireKontrola or Vzorkovnice value that occurs more than once among
              // the filtered records colours that cell in every such record; e.g. two records with
              // Vzorkovnice "12" both get the duplicate colour. Blank values never count, and
              // duplicates are counted only within the current filter result.
              var aDublZvirata = oKontrola.Where(x => x.ZvireKontrola.ToStringDef("") != "").GroupBy(x => x.ZvireKontrola).Where(x => x.Count() > 1).Select(x => x.Key).ToList();
              var aDublVzorky = oKontrola.Where(x => x.Vzorkovnice.ToStringDef("") != "").GroupBy(x => x.Vzorkovnice).Where(x => x.Count() > 1).Select(x => x.Key).ToList();
              foreach (var oItem in oKontrola.ToList())
              {
                oItem.ZvireCisloBack = App.Kontrola_GetBackColor(oItem.ZvireKontrola.IsInSetOfValues(aDublZvirata));
                oItem.VzorkovniceBack = App.Kontrola_GetBackColor(oItem.Vzorkovnice.IsInSetOfValues(aDublVzorky));
              }
            }

            // An empty filter result skips the extra filters and the sort and goes straight to the
            // assignment below.
            if (oKontrola != null && oKontrola.Count() > 0)
            {
              DoLogDebug(nameof(RefreshKontrolaData), "rozsirene filtrovani dat...");
              //probrani duplicit
              if (VybranaZalozka == 0 && Dupl)
              {
                // Dupl on view 0 keeps only records whose ZvireKontrola or Vzorkovnice is shared
                // with another filtered record, the same test view 3 uses for colouring.
                var aDublZvirata = oKontrola.Where(x => x.ZvireKontrola.ToStringDef("") != "").GroupBy(x => x.ZvireKontrola).Where(x => x.Count() > 1).Select(x => x.Key).ToList();
                var aDublVzorky = oKontrola.Where(x => x.Vzorkovnice.ToStringDef("") != "").GroupBy(x => x.Vzorkovnice).Where(x => x.Count() > 1).Select(x => x.Key).ToList();

                oKontrola = oKontrola.Where(x => aDublZvirata.Contains(x.ZvireKontrola) || aDublVzorky.Contains(x.Vzorkovnice)).ToList();
              }

              //probrani chybnych kontrol
              if (VybranaZalozka == 3 && Chyby)
              {
                // Chyby on view 3 keeps every record with a back colour other than
                // Colors.Transparent. Any other record is kept only when it is not JeVyrazena and
                // not JeBazenovyVzorek, and shows JeNizkyNadojProtiMinule, a LastZmena containing
                // "40" or equal to "30" with NadojCelkem above 0, or LastZmena "!!!".
                oKontrola = oKontrola.Where(x => 
                {
                  if (x.ZvireCisloBack == Colors.Transparent && x.VzorkovniceBack == Colors.Transparent)
                  {
                    return !x.JeVyrazena() && !x.JeBazenovyVzorek && (x.JeNizkyNadojProtiMinule || ((x.LastZmena.Contains("40") || x.LastZmena == "30") && x.NadojCelkem > 0) || (x.LastZmena == "!!!"));
                  }
                  else
                  {
                    return true;
                  }
                }).ToList();
              }

              //probrani bez HZOP
              if (BezHzop)
              {
                // BezHzop applies on both views of this branch and keeps only records for which
                // JeChybnaZmena returns true.
                oKontrola = oKontrola.Where(x => x.JeChybnaZmena()).ToList();
              }

              if (FSearchCanceled) { return; }

              DoLogDebug(nameof(RefreshKontrolaData), "razeni dat...");
              // IDs 10–31 are offered only on views 0 and 3. 14/15 sort by GetNadoj for the
              // current sample, and 26/27 by the absolute gap between NadojOld and NadojCelkem
              // with nulls as 0; e.g. 20.5 and 18.0 give 2.5.
              switch (RazeniSeznam[Razeni].ID)
              {
                case 0:
                  oKontrola = oKontrola.OrderBy(x => x.ZvireJenObojek ? 0 : x.JeBazenovyVzorek ? 1 : 2).ThenBy(x => x.ZvireKontrola);
                  break;
                case 1:
                  oKontrola = oKontrola.OrderBy(x => x.ZvireJenObojek ? 0 : x.JeBazenovyVzorek ? 1 : 2).ThenByDescending(x => x.ZvireKontrola);
                  break;
                case 2:
                  oKontrola = oKontrola.OrderBy(x => x.OboKontrola);
                  break;
                case 3:
                  oKontrola = oKontrola.OrderByDescending(x => x.OboKontrola);
                  break;
                case 4:
                  oKontrola = oKontrola.OrderBy(x => x.LastZmena).ThenBy(x => x.ZvireKontrola);
                  break;
                case 5:
                  oKontrola = oKontrola.OrderByDescending(x => x.LastZmena).ThenBy(x => x.ZvireKontrola);
                  break;
                case 10:
                  oKontrola = oKontrola.OrderBy(x => x.Pozice);
                  break;
                case 11:
                  oKontrola = oKontrola.OrderByDescending(x => x.Pozice);
                  break;
                case 12:
                  oKontrola = oKontrola.OrderBy(x => x.Vzorkovnice);
                  break;
                case 13:
                  oKontrola = oKontrola.OrderByDescending(x => x.Vzorkovnice);
                  break;
                case 14:
                  oKontrola = oKontrola.OrderBy(x => x.GetNadoj(PoradiVzorku)).ThenBy(x => x.ZvireKontrola);
                  break;
                case 15:
                  oKontrola = oKontrola.OrderByDescending(x => x.GetNadoj(PoradiVzorku)).ThenBy(x => x.ZvireKontrola);
                  break;
                case 16:
                  oKontrola = oKontrola.OrderBy(x => x.NadojOld).ThenBy(x => x.ZvireKontrola);
                  break;
                case 17:
                  oKontrola = oKontrola.OrderByDescending(x => x.NadojOld).ThenBy(x => x.ZvireKontrola);
                  break;
                case 18:
                  oKontrola = oKontrola.OrderBy(x => x.NadojCelkem).ThenBy(x => x.ZvireKontrola);
                  break;
                case 19:
                  oKontrola = oKontrola.OrderByDescending(x => x.NadojCelkem).ThenBy(x => x.ZvireKontrola);
                  break;
                case 20:
                  oKontrola = oKontrola.OrderBy(x => x.Nadoj1).ThenBy(x => x.ZvireKontrola);
                  break;
                case 21:
                  oKontrola = oKontrola.OrderByDescending(x => x.Nadoj1).ThenBy(x => x.ZvireKontrola);
                  break;
                case 22:
                  oKontrola = oKontrola.OrderBy(x => x.Nadoj2).ThenBy(x => x.ZvireKontrola);
                  break;
                case 23:
                  oKontrola = oKontrola.OrderByDescending(x => x.Nadoj2).ThenBy(x => x.ZvireKontrola);
                  break;
                case 24:
                  oKontrola = oKontrola.OrderBy(x => x.Nadoj3).ThenBy(x => x.ZvireKontrola);
                  break;
                case 25:
                  oKontrola = oKontrola.OrderByDescending(x => x.Nadoj3).ThenBy(x => x.ZvireKontrola);
                  break;
                case 26:
                  oKontrola = oKontrola.OrderBy(x => Math.Abs((x.NadojOld ?? 0) - (x.NadojCelkem ?? 0))).ThenBy(x => x.ZvireKontrola);
                  break;
                case 27:
                  oKontrola = oKontrola.OrderByDescending(x => Math.Abs((x.NadojOld ?? 0) - (x.NadojCelkem ?? 0))).ThenBy(x => x.ZvireKontrola);
                  break;
                case 30:
                  oKontrola = oKontrola.OrderBy(x => x.RefStaj).ThenBy(x => x.ZvireKontrola);
                  break;
                case 31:
                  oKontrola = oKontrola.OrderByDescending(x => x.RefStaj).ThenBy(x => x.ZvireKontrola);
                  break;
                default:
                  break;
              }

              DoLogDebug(nameof(RefreshKontrolaData), "zobrazovani dat...");
            }

            if (FSearchCanceled) { return; }
            // The deferred query is run here; an empty result becomes an empty list.
            KontrolyData.BaseSource = oKontrola.ToList();
            break;
        }
      }
      catch(Exception ex)
      {
        DoLogErrorSilent(ex, "");
      }
      finally
      {
        // The count is taken from whatever KontrolyData holds, including a cleared list after an
        // abandoned or failed run.
        Working = false;
        DoLogDebug(nameof(RefreshKontrolaData), "pocet zaznamu...");
        PocetZaznamu = KontrolyData?.Count ?? 0;
      }
    }

    /// <summary>
    /// Ignored while busy, read-only, on view 2, or on view 3 when OtevrenaStaj is not JeSpojena,
    /// matching the hints in StatusHintText.
    /// </summary>
    [RelayCommand]
    private async Task VybratPolozku(cBaseSqlTable AArgs)
    {
      if (Working || AArgs is null || ReadOnly || VybranaZalozka == 2 || (VybranaZalozka == 3 && !OtevrenaStaj.JeSpojena))
      {
        return;
      }

      Working = true;
      try
      {
        if (VybranaZalozka == 0)
        {
          // View 0 starts at the tapped row and walks forward through KontrolyData with one dialog
          // per record, saving each; the walk ends after the last row, on a button result or when
          // the dialog returns null.
          Int32 iPos = KontrolyData.IndexOf(AArgs);
          while (iPos < KontrolyData.Count())
          {
            Boolean bPokracovat = true;
            dbKontrolaPol oKont = (dbKontrolaPol)KontrolyData[iPos];
            double? dblValue;
            while (true)
            {
              // A stored value below zero puts the dialog into code mode with a different label;
              // the dialog always gets the absolute value, so -5 is shown as 5.
              dblValue = oKont.GetNadoj(PoradiVzorku);
              Boolean bVyrazeni = dblValue < 0;
              String sLabel = "Nádoj ";
              if (bVyrazeni)
              {
                sLabel = "Kód vyřazení ";
              }

              var oResult = await CustomDialog.DoubleQuestion(sLabel + oKont.ZvireKontrola, "Další", "Storno", "Uložit", Math.Abs(dblValue ?? 0), !bVyrazeni);
              // A null result leaves at once, without saving the record now on screen.
              if (oResult is null)
              {
                return;
              }

              // A tuple means a button was pressed: its text is still parsed and saved, but the
              // walk stops after this record. A plain string is a typed entry and moves on to the
              // next row.
              if (oResult is Tuple<DialogResult, String> oTupleResult)
              {
                //stiskl tlacitko pokracovat nebo storno
                bPokracovat = false;
                dblValue = oTupleResult.Item2.ParseAsNullableDouble();
              }
              else
              {
                //zadal hodnotu
                dblValue = oResult.ParseAsNullableDouble();
              }

              // Empty or zero input asks for confirmation; on confirm the null or 0 is saved,
              // otherwise the same dialog repeats.
              if ((dblValue ?? 0) == 0)
              {//nenadojena - povolen prechod k dalsi moznosti
                if (await DoLogWarning(nameof(VybratPolozku), sLabel + "není zadán, uložit?", "Upozornění") == DialogResult.Ano)
                {
                  break;
                }
              }
              else
              { 
                // The mode comes from the stored value, not the input, so a record holding a code
                // stays in code mode; a code CheckVyrazovaciKod rejects shows an error and repeats
                // the dialog.
                if (bVyrazeni)
                {//zadal kod vyrazeni
                  if (!MLConstants.CheckVyrazovaciKod((Int32)dblValue!.Value, MLTypZvirat.Kravy))
                  {
                    await DoLogError(nameof(VybratPolozku), "Chybný kód vyřazení!", LogMessageType.Dialog);
                    continue;
                  }
                  else if (dbZvire.JeVyrazovaciZnakProVymazObojku((Int32)dblValue!.Value))
                  {//vyrazovaci znak pro vymazani obojku
                    // For codes JeVyrazovaciZnakProVymazObojku accepts, Vazba is zeroed,
                    // ZvireCislo is taken from ZvireKontrola, and the matching dbZvire gets its
                    // Obojek cleared and saved.
                    oKont.Vazba = 0;
                    oKont.ZvireCislo = oKont.ZvireKontrola;//aby se prepsalo aktualni cislo na pripadnou tetovaci znacku a potom vycistil obojek
                    //pokus o nalezeni uz existujici krave
                    dbZvire? oKrava = Zvirata.FirstOrDefault(x => x.Equals(oKont.ZvireKontrola));
                    if (oKrava is not null)
                    {
                      DoLogDebug(nameof(VybratPolozku), $"detekovan vyrazovaci znak ({dblValue}) -> krave ({oKont.ZvireKontrola}) mazu obojek ({oKrava.Obojek})...");
                      oKrava.Obojek = null;
                      await oKrava.SaveAsync(false);
                    }
                  }

                  // Codes are stored negated and truncated, e.g. input 12.7 is stored as -12,
                  // which is how the next dialog recognises code mode.
                  dblValue = -((Int32)dblValue!.Value);
                  break;
                }
                else if (MLConstants.JeNadojEkuOK(dblValue!.Value, MLTypZvirat.Kravy))
                {//zadal platnou hodnotu
                  break;
                }
                else
                {//zadal neplatnou hodnotu
                  await DoLogError(nameof(VybratPolozku), "Chybné zadání!", LogMessageType.Dialog);
                  continue;
                }
              }
            }

            //ulozeni zadane hodnoty
            oKont.SetNadoj(PoradiVzorku, dblValue);
            await oKont.SaveAsync(false);

            //refresh
            KontrolyData.NotifyItemChanged(oKont);
            // Cleared so view 2 reloads its dbPrepisy rows after this edit.
            FPrepisy = null;

            if (!bPokracovat)
            {//stiskl tlacitko storno
              break;
            }

            iPos++;
          }
        }
        else if (VybranaZalozka == 1)
        {
          // View 1 adds a record for a dbZvire that has none, storing the negated code as its
          // value for the current sample with the processing flag off.
          dbZvire? oZvire = (dbZvire)AArgs;
          Int32? iVyraz = (await CustomDialog.DoubleQuestion("Vyřadit " + oZvire.Cislo, "Ano", "Ne", null)).ParseAsNullableInt();
          if (iVyraz is null)
          {
            return;
          }

          // An invalid code only shows a toast; nothing is created or saved.
          if (!MLConstants.CheckVyrazovaciKod((Int32)iVyraz!, MLTypZvirat.Kravy))
          {
            DoLogError(nameof(VybratPolozku) + ".Vyradit", "Chybný vyřazovací kód!", LogMessageType.Toast);
            return;
          }

          dbKontrolaPol oKont = new dbKontrolaPol();
          {
            oKont.RefStaj = oZvire.RefStaj;
            oKont.RefSpojenaStaj = oZvire.RefSpojenaStaj;
            oKont.ZvireCislo = oZvire.Cislo;
            oKont.Vazba = 0;
            oKont.SparovatZvire(new List<dbZvire>() { oZvire });
          }
          oKont.SetNadoj(PoradiVzorku, -(Int32)iVyraz);
          oKont.SetZpracovani(PoradiVzorku, false);
          if (await oKont.SaveAsync(false))
          {
            // Only after a successful save is the record added to FKontrolaPol and its number to
            // FKontrolaZvirata, and the item removed from view 1, so a refresh does not show it
            // there again.
            FKontrolaPol?.Add(oKont);
            FKontrolaZvirata.Add(oZvire.CisloProDB);

            KontrolyData.Remove(oZvire, false);
          }
        }
        else if (VybranaZalozka == 3)
        {
          // View 3 moves the record to a RefStaj picked from OtevrenaStaj.GetStaje(); only an
          // Int64 selection is acted on.
          dbKontrolaPol oKont = (dbKontrolaPol)AArgs;
          Object? oVyber = await Shell.Current.ShowPopupAsync(new dlgCustomVyber(OtevrenaStaj.GetStaje().OfType<Object>(), oKont.ZvireKontrola + " - Stáj", ASelectedItem: oKont.RefStaj));
          if (oVyber is not null && oVyber is Int64 iStaj)
          {
            DoLogDebug($"{nameof(VybratPolozku)}.Presun", $"presun kontroly Z:{oKont.ZvireKontrola} do staje S:{iStaj}...");

            //presun vsech HZOP kontrol s danym cislem
            List<dbHzop>? aHzop = await SQLdatabase.Current.GetTableAsync<dbHzop>(x => x.ZvireCislo == oKont.ZvireKontrolaProDB && x.RefStaj == oKont.RefStaj);
            // Every dbHzop row with this number in the source RefStaj is moved to the new one.
            if (aHzop?.Count > 0)
            {
              foreach (dbHzop oItem in aHzop)
              {
                DoLogDebug($"{nameof(VybratPolozku)}.Presun", $"presun HZOP: {JsonConvert.SerializeObject(oItem)}...");
                oItem.RefStaj = iStaj;
                await oItem.SaveAsync(false);
              }
            }

            //presun krav spoluvlastnenych ze stej zdrojove staje
            List<dbZvire> aZvirata = Zvirata.Where(x => x.CisloProDB == oKont.ZvireKontrolaProDB).ToList();
            // When several dbZvire items share the number and none is in the target RefStaj, the
            // one in the source is moved. If one is already in the target, the source copies are
            // deleted and nothing is moved; e.g. items in RefStaj 1 and 2, record moved 1→2, the
            // copy in 1 is deleted.
            if (aZvirata.Count > 1)
            {
              Boolean bAkt = aZvirata.Count(x => x.RefStaj == iStaj) == 0;
              aZvirata = aZvirata.Where(x => x.RefStaj == oKont.RefStaj).ToList();

              DoLogDebug($"{nameof(VybratPolozku)}.Presun", $"vice krav - presun: {bAkt}");

              if (!bAkt && aZvirata.Any())
              {
                foreach (dbZvire oItemZvire in aZvirata)
                {
                  await oItemZvire.Delete();
                }
                aZvirata.Clear();
              }
            }

            //presun prave uvazovaneho zvirete
            if (aZvirata.Count > 0)
            {
              DoLogDebug($"{nameof(VybratPolozku)}.Presun", $"presun kravy: {JsonConvert.SerializeObject(aZvirata[0])}...");

              aZvirata[0].RefStaj = iStaj;
              await aZvirata[0].SaveAsync(false);
            }

            //presun kontroly
            oKont.RefStaj = iStaj;
            // The record itself moves last; the list is only notified of the change, not rebuilt.
            await oKont.SaveAsync(false);

            //refresh
            KontrolyData.NotifyItemChanged(oKont);
          }
        }
      }
      finally
      {
        Working = false;
      }
    }

    /// <summary>
    /// Guarded by Working and ReadOnly only, so it runs on any view whose list offers it.
    /// </summary>
    [RelayCommand]
    private async Task SmazatPolozku(dbKontrolaPol AKontrola)
    {
      if (Working || ReadOnly)
      {
        return;
      }

      Working = true;
      try
      {
        if (await DoLogQuestion(nameof(VybratPolozku) + ".Smazat", "Opravdu chcete odstranit provedenou kontrolu u '" + AKontrola.ZvireKontrola + "'?", "Dotaz") != DialogResult.Ano)
        {
          return;
        }

        // After a successful delete, ZapsatPrepis(i, true) runs for each sample 1–3 whose
        // GetZpracovani flag is set.
        if (await SQLdatabase.Current.DeleteRecordAsync(AKontrola))
        {
          for (Int32 i = 1; i < 4; i++)
          {
            if (AKontrola.GetZpracovani(i))
            {
              await AKontrola.ZapsatPrepis(i, true);
            }
          }
          FKontrolaPol.Remove(AKontrola);
          // The number leaves FKontrolaZvirata only when no other record for it remains, so view 1
          // shows the dbZvire again only in that case.
          if (FKontrolaPol.Count(x => x.ZvireKontrolaProDB == AKontrola.ZvireKontrolaProDB) == 0)
          {
            FKontrolaZvirata.Remove(AKontrola.ZvireKontrolaProDB);
          }
          FPrepisy = null;
        }
      }
      finally
      {
        Working = false;
        // Runs even when the user declined or the delete failed, keeping the filter text.
        RefreshKontrolaData(true);
      }
    }

    [RelayCommand]
    private async Task Export()
    {
      // Exports every record in FKontrolaPol, ignoring the current view, filter and sort.
      Working = true;
      try
      {
        //pridani hlavicky
        DateTime dtExp = DateTime.Now;
        Int64 iStaj = OtevrenaStaj?.ID ?? 0;
        String sKoop = (OtevrenaStaj.DatumKoop is null ? "" : $", KOOP: {OtevrenaStaj.DatumKoop:dd.MM.yyyy HH:mm:ss}");
        // The first line carries the OtevrenaStaj ID, export time, Kontrola.Bedny or "-", and the
        // KOOP time only when DatumKoop is set.
        StringBuilder oData = new StringBuilder($"QuadeTec export kontroly stáje {iStaj} ({dtExp:dd.MM.yyyy HH:mm:ss}, bedny: {Kontrola?.Bedny ?? "-"}){sKoop}" + "\n");
        oData.AppendLine("Obojek;Číslo;1.nádoj;2.nádoj;3.nádoj;1.odběr;2.odběr;3.odběr;Pozice;Vzorkovnice;Změna;Laktační dny;Celkový nádoj;Minule;Stáj");

        //pridani jednotlivych kontrol vsech zvirat
        foreach (dbKontrolaPol oItem in FKontrolaPol)
        {
          // Fifteen fields in the same order as the column line; values use N1 and the current
          // culture, and Pozice is zero-padded to three digits, e.g. 7 becomes "007".
          oData.AppendLine(new String[15]
          {
            oItem.OboKontrola?.ToString(),
            oItem.ZvireKontrolaProDB,
            oItem.Nadoj1?.ToString("N1"),
            oItem.Nadoj2?.ToString("N1"),
            oItem.Nadoj3?.ToString("N1"),
            oItem.DatVz1?.ToString("dd.MM.yyyy HH:mm:ss"),
            oItem.DatVz2?.ToString("dd.MM.yyyy HH:mm:ss"),
            oItem.DatVz3?.ToString("dd.MM.yyyy HH:mm:ss"),
            oItem.Pozice?.ToString("D3"),
            oItem.Vzorkovnice,
            oItem.LastZmena,
            oItem.LaktacniDny.ToStringDef(""),
            oItem.NadojCelkem?.ToString("N1"),
            oItem.NadojOld?.ToString("N1"),
            oItem.RefStaj.ToString()
          }.JoinToString(";"));
        }

        // The name is built from the OtevrenaStaj ID and the export time as yyyyMMdd-HHmmss, so
        // two exports in the same second share one name.
        String sFile = $"{iStaj}_{dtExp:yyyyMMdd-HHmmss}.csv";
        String sDir = App.GetExternalPath(true);
        String sStor = "na SD kartu ";
        // The message mentions the SD card unless the path contains "emulated".
        if (sDir.Contains("emulated"))
        {
          sStor = "";
        }
        await File.WriteAllTextAsync(Path.Combine(sDir, sFile), oData.ToString(), Encoding.UTF8);
        await DoLogInfo(nameof(Export), $"Data byla exportována do složky QuadeTec {sStor}jako '{sFile}'.", "Informace", LogMessageType.Dialog);
      }
      catch (Exception ex)
      {
        DoLogError(ex, "");
      }
      finally
      {
        Working = false;
      }
    }

    [RelayCommand]
    private async Task VzdalenaPomoc()
    {
      // Does not take Working; it sends Zvirata and all of FKontrolaPol under a name built from
      // the OtevrenaStaj ID and two App.Nastaveni values, and send errors are shown in a dialog.
      if (await DoLogQuestion(nameof(VzdalenaPomoc), "Odeslat data kontroly na vzdálenou pomoc?", "Dotaz") == DialogResult.Ano)
      {
        try
        {
          await App.Comm.Help_SendRequest(App.Help_Tables2Data(Zvirata, FKontrolaPol), App.Help_Filename(OtevrenaStaj.ID, App.Nastaveni.MLOpravnenka, App.Nastaveni.MLTechnik));
          await DoLogInfo(nameof(VzdalenaPomoc), "Data byla odeslána, kontaktujte pracovníka vzdálené pomoci.", "Informace", LogMessageType.Dialog);
        } 
        catch(Exception ex)
        {
          await DoLogError(ex, nameof(VzdalenaPomoc), "Data se nepodařilo odeslat s chybou: ", LogMessageType.Dialog);
        }
      }
    }
    #endregion

    #region Private Properties

    /// <summary>
    ///   Nacitane kontroly vsech pouzitych zvirat.
    /// </summary>
    private List<dbKontrolaPol> FKontrolaPol;

    /// <summary>
    ///   Seznam zvirat, ke kterym je provedena kontrola.
    /// </summary>
    private List<String> FKontrolaZvirata;

    /// <summary>
    /// The three flags start off, so the first display applies none of the extra filters.
    /// </summary>
    private Boolean FBezHzop = false;

    private Boolean FDupl = false;

    private Boolean FChyby = false;

    /// <summary>
    ///   Nacitane prepisy.
    /// </summary>
    private IEnumerable<dbPrepisy> FPrepisy;

    /// <summary>
    /// Indexed by VybranaZalozka in NazevFormu; entries 0 and 2 take the sample number.
    /// </summary>
    private String[] SeznamNazvu = new String[]
    {
      "Přehled - {0}. odběr",
      "Nedojené",
      "Přepisy - {0}. odběr",
      "Souhrn všech odběrů"
    };

    /// <summary>
    /// Set once ParamsDictChanged finishes loading and pairing; RefreshKontrolaData does nothing
    /// before that.
    /// </summary>
    private Boolean FDataLoaded = false;

    /// <summary>
    /// Set by filter and view changes and cleared at the start of each refresh, which checks it
    /// between steps and returns before assigning BaseSource.
    /// </summary>
    private Boolean FSearchCanceled = false;

    private System.Timers.Timer FFilterTimer;

    #endregion

    #region Private methods

    /// <summary>
    /// Elapsed runs on a pool thread, so the refresh is sent to the main thread with AJustSearch
    /// true to keep the typed filter.
    /// </summary>
    private void FFilterTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      MainThread.BeginInvokeOnMainThread(() => RefreshKontrolaData(true));
    }

    /// <summary>
    /// With filter text, a record matches on a substring of ZvireKontrola or Vzorkovnice, the exact
    /// OboKontrola text, or, outside view 0 when JeSpojena is set, a substring of RefStaj. On view
    /// 0 a record must also have GetZpracovani true for the current sample; without filter text
    /// only that view-0 check applies.
    /// </summary>
    private Boolean JeVeFiltru(dbKontrolaPol AKontrola)
    {
      if (Filter.ToStringDef("") != "")
      {
        if (AKontrola?.ZvireKontrola?.Contains(Filter) == true || AKontrola?.OboKontrola.ToStringDef("") == Filter || AKontrola?.Vzorkovnice?.Contains(Filter) == true || (VybranaZalozka != 0 && JeSpojena && AKontrola?.RefStaj.ToString().Contains(Filter) == true))
        {
          if (VybranaZalozka == 0)
          {
            return AKontrola.GetZpracovani(PoradiVzorku);
          }
          else
          {
            return true;
          }
        }
      }
      else
      {
        if (VybranaZalozka == 0)
        {
          return AKontrola.GetZpracovani(PoradiVzorku);
        }
        else
        {
          return true;
        }
      }

      return false;
    }
    #endregion

    #region OnPropertyChanged

    /// <summary>
    /// Copied from OtevrenaStaj.JeSpojena in ParamsDictChanged; JeVeFiltru uses it to allow RefStaj
    /// matching.
    /// </summary>
    [ObservableProperty]
    private Boolean jeSpojena = false;

    /// <summary>
    ///   Probiha zmena seznamu razeni, refresh dat listu se neprovadi.
    /// </summary>
    private Boolean FRazeniChanging = false;

    /// <summary>
    /// Each edit abandons a running refresh and restarts the 400 ms wait, so quick typing gives one
    /// refresh after the last keystroke.
    /// </summary>
    partial void OnFilterChanged(string value)
    {
      FSearchCanceled = true;
      FFilterTimer.Stop();
      FFilterTimer.Start();
    }

    /// <summary>
    /// Abandons a running refresh and rebuilds the view-specific sort entries, with FRazeniChanging
    /// suppressing the refresh that changing Razeni would start; one full refresh runs in finally,
    /// which clears the filter.
    /// </summary>
    partial void OnVybranaZalozkaChanged(int value)
    {
      FSearchCanceled = true;
      FRazeniChanging = true;
      try
      {
        // Reset before entries are removed so Razeni never points past the shortened list.
        Razeni = 0;
        // Walks backwards so RemoveAt does not shift entries not yet checked.
        for (var i = RazeniSeznam.Count; i > 0; i--)
        {
          if (RazeniSeznam[i - 1].ID > 9)
          {
            RazeniSeznam.RemoveAt(i - 1);
          }
        }

        // Views 0 and 3 get position and Vzorkovnice sorts; view 0 adds the current-sample value,
        // and view 3 the old, total, per-sample and difference sorts plus RefStaj sorts only when
        // OtevrenaStaj is JeSpojena.
        if (VybranaZalozka.IsInSetOfValues(0, 3))
        {
          RazeniSeznam.Add(new IdIdsPair(10, "↓ Pozice"));
          RazeniSeznam.Add(new IdIdsPair(11, "↑ Pozice"));
          RazeniSeznam.Add(new IdIdsPair(12, "↓ Vzorek"));
          RazeniSeznam.Add(new IdIdsPair(13, "↑ Vzorek"));
          if (VybranaZalozka == 0)
          {
            RazeniSeznam.Add(new IdIdsPair(14, "↓ Nádoj"));
            RazeniSeznam.Add(new IdIdsPair(15, "↑ Nádoj"));
          }
          else
          {
            RazeniSeznam.Add(new IdIdsPair(16, "↓ Min.nádoj"));
            RazeniSeznam.Add(new IdIdsPair(17, "↑ Min.nádoj"));
            RazeniSeznam.Add(new IdIdsPair(18, "↓ Nádoj"));
            RazeniSeznam.Add(new IdIdsPair(19, "↑ Nádoj"));
            RazeniSeznam.Add(new IdIdsPair(20, "↓ 1.nádoj"));
            RazeniSeznam.Add(new IdIdsPair(21, "↑ 1.nádoj"));
            RazeniSeznam.Add(new IdIdsPair(22, "↓ 2.nádoj"));
            RazeniSeznam.Add(new IdIdsPair(23, "↑ 2.nádoj"));
            RazeniSeznam.Add(new IdIdsPair(24, "↓ 3.nádoj"));
            RazeniSeznam.Add(new IdIdsPair(25, "↑ 3.nádoj"));
            RazeniSeznam.Add(new IdIdsPair(26, "↓ Abs. rozdíl nádojů"));
            RazeniSeznam.Add(new IdIdsPair(27, "↑ Abs. rozdíl nádojů"));
            if (OtevrenaStaj.JeSpojena)
            {
              RazeniSeznam.Add(new IdIdsPair(30, "↓ Stáj"));
              RazeniSeznam.Add(new IdIdsPair(31, "↑ Stáj"));
            }
          }
        }
      }
      finally
      { 
        FRazeniChanging = false;
        RefreshKontrolaData(); 
      }
    }

    /// <summary>
    /// A sort change refreshes with AJustSearch false, so it also clears the filter, except while
    /// OnVybranaZalozkaChanged is rebuilding the list.
    /// </summary>
    partial void OnRazeniChanged(int value)
    {
      if (!FRazeniChanging)
      {
        RefreshKontrolaData();
      }
    }
    #endregion
  }
}

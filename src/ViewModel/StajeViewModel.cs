/*
 * A popup view model that lists dbStaj records from the local database, sorted by Nazev, and
 * returns the one the user picks. Changes to Filter or VybranaZalozka restart a one-shot timer,
 * and its callback rebuilds the visible list. Tab 3 builds the list only from records matching
 * files returned by Help_List. Vybrat checks joined records, then disposes the timer and list,
 * sets FClosing and closes FPopup with the chosen record.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorteFen;
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeTec.Model;
using QuadeTec.Pages;
using System.Threading.Tasks;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuadeTec.ViewModel;

public partial class StajeViewModel : cBaseViewModel
{
	/// <summary>
	/// One-shot debounce timer: each restart moves the next filter pass 750 or 100 ms later.
	/// </summary>
	private System.Timers.Timer FFilterTimer;
	public dlgVyberStaj FPopup;

    [ObservableProperty]
    private string filter;
    [ObservableProperty]
    private bool povolitPodporu;
    /// <summary>
    /// Once set, property changes and timer callbacks are ignored, so nothing touches the disposed
    /// timer or list.
    /// </summary>
    private bool FClosing = false;

    /// <summary>
    /// The full loaded list; tabs other than 3 filter this, and tab 3 looks records up in it by ID.
    /// </summary>
    private IEnumerable<dbStaj> FStaje;
    public FiltredObservableCollection<dbStaj> Staje { get; } = new FiltredObservableCollection<dbStaj>();

    [ObservableProperty]
    private int vybranaZalozka = 1;
    [ObservableProperty]
    private bool jsouData = true;

    public StajeViewModel()
    {
        FFilterTimer = new System.Timers.Timer(750);
        FFilterTimer.Enabled = false;
        // With AutoReset off, the callback runs once per Start, and OnPropertyChanged restarts it.
        FFilterTimer.AutoReset = false;
        FFilterTimer.Elapsed += FFilterTimer_Elapsed;
        Init();
    }
    private async Task Init()
    {
        FStaje = (await SQLdatabase.Current.GetTableAsync<dbStaj>())
            .OrderBy(x => x.Nazev)
            .ToList();
        Staje.BaseSource = FStaje;
        // Set only when both settings equal these exact values; with no settings it stays false.
        PovolitPodporu = App.Nastaveni?.MLOpravnenka == 999 && App.Nastaveni?.MLTechnik == 2;
    }
    private async void FFilterTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        App.DoLogDebug("FFilterTimer_Elapsed", $"start...");
        if (FClosing)
            return;
        // If another pass is running or loading has not finished, the timer is restarted and this
        // pass is retried later.
        if (Working || Staje?.BaseSource == null)
        {
            FFilterTimer?.Start();
            return;
        }
        Working = true;
        try
        {
            // A null Filter becomes an empty string, which matches every record.
            var sFilter = (Filter.ToStringDef("")).ToLowerInvariant().RemoveDiacritics();
            if (VybranaZalozka == 3)
            {
                App.DoLogDebug("FFilterTimer_Elapsed", $"vzdalena pomoc...");
                WorkingText = await MyFuncs.WaitText("Stahování seznamu...", logedMethod: "FFilterTimer_Elapsed");
                Staje.BaseSource = new List<dbStaj>();
                var result = await App.Comm.Help_List();
                if (App.IsNewApkAvailable)
                    return;
                if (result?.Count > 0)
                {
                    foreach (var file in result)
                    {
                        var fileInfo = App.Help_ParseFilename(file);
                        // Files whose parsed ID matches no loaded record are skipped.
                        if (FStaje.Any(x => x.ID == fileInfo.Item1))
                        {
                            var staj = FStaje.First(x => x.ID == fileInfo.Item1);
                            staj.FParsedFileName = fileInfo;
                            staj.FHelpFileName = file;
                            Staje.Add(staj);
                        }
                    }
                }
                // The searched text is ID, newline, then the name in lowercase without diacritics.
                // ID 42 named "Úvoz" gives "42\nuvoz", so "uv" and "42" match, but "2u" does not
                // match across the newline.
                Staje.Filter((x) => (x.ID.ToString() + Environment.NewLine + x.Nazev.ToLowerInvariant().RemoveDiacritics()).Contains(sFilter), orderBy: x => x.Nazev);
            }
            else
            {
                App.DoLogDebug("FFilterTimer_Elapsed", $"staje...");
                Staje.BaseSource = FStaje;
                // Tab 2 shows only records with JeSpojena set; tabs 0 and 1 show only those
                // without it.
                Staje.Filter((x) => x.JeSpojena == (VybranaZalozka == 2) && (x.ID.ToString() + Environment.NewLine + x.Nazev.ToLowerInvariant().RemoveDiacritics()).Contains(sFilter));
            }
            App.DoLogDebug("FFilterTimer_Elapsed", $"odfiltrovano...");
            JsouData = Staje.Count > 0;
        }
        catch (Exception ex)
        {
            DoLogError(ex, "FFilterTimer_Elapsed");
        }
        finally
        {
            Working = false;
        }
        // This runs after the finally block, so Working is already false; otherwise Vybrat would
        // return at once.
        if (Staje?.Count == 1 && Filter.ToStringDef("") != "")
            Vybrat(Staje?.First());
    }

	[CommunityToolkit.Mvvm.Input.RelayCommand]
	private async Task Vybrat(dbStaj AStaj)
	{
        App.DoLogDebug("Vybrat", $"start...");
        if (Working)
            return;
		try
		{
            App.DoLogDebug("Vybrat", $"vyber staje {AStaj?.ID ?? -1}...");
            // Picking from tab 0 marks the record so that the old version is downloaded.
            AStaj.FStahnoutStarou = VybranaZalozka == 0;
            FFilterTimer.Stop();
			if (VybranaZalozka != 3 && AStaj.JeSpojena)
            {
                foreach(long iStaj in AStaj.GetStaje())
                {
                    DateTime dtNyni = DateTime.Now;
                    dbStaj oStaj = await SQLdatabase.Current.GetRecordAsync<dbStaj>(iStaj);
                    // A record missing from the database counts as never synced, so it also stops
                    // the opening here.
                    if ((dtNyni - (oStaj?.DatumSync ?? DateTime.MinValue)).TotalDays > 7)
                    {
                        await this.DoLogError("Vybrat", $"Před otevřením spojených stájí pro sběr vzorků ke kontrole je třeba připravit stáje ({iStaj}) jednotlivě!", LogMessageType.Dialog);
                        return;
                    }

                    // One closed check of any joined record that is not an old check also blocks
                    // opening the whole group.
                    if (await SQLdatabase.Current.GetRecordsCountAsync<dbKontrola>($"(RefStaj = {iStaj}) and (Uzavreno <> 0) and (JeStaraKontrola = 0)") > 0)
                    {
						await this.DoLogError("Vybrat", $"Spojené stáje nelze otevřít, kontrola min jedné stáje ({iStaj}) je uzavřena!", LogMessageType.Dialog);
						return;
                    }
                }
            }
            App.DoLogDebug("Vybrat", $"dispose...");
            FFilterTimer.Stop();
            FFilterTimer?.DisposeAndNull();
            Staje?.DisposeAndNull();
            // This is set after disposal, so later OnPropertyChanged calls and timer callbacks
            // return early.
            FClosing = true;
            App.DoLogDebug("Vybrat", $"close...");
            FPopup?.Close(AStaj);
        }
		catch (Exception ex)
		{
            await DoLogError(ex, "Vybrat");
		}
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        App.DoLogDebug("OnPropertyChanged", $"start...");
        // After closing, even base change notifications are skipped.
        if (FClosing)
            return;
        App.DoLogDebug("OnPropertyChanged", $"started...");
        base.OnPropertyChanged(e);
        try
        {
            if (e.PropertyName == nameof(Filter))
            {
                FFilterTimer.Stop();
                FFilterTimer.Interval = 750;
                FFilterTimer.Start();
            }
            else if (e.PropertyName == nameof(VybranaZalozka))
            {
                // A tab switch uses a 100 ms delay so the list updates almost at once.
                FFilterTimer.Stop();
                FFilterTimer.Interval = 100;
                FFilterTimer.Start();
            }
        }
        catch { }
    }
}

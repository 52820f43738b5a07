/*
 * OtevritDetail takes a page or dialog name and prepares whatever that name needs. Depending on
 * the name, it checks state, shows popups, downloads data or rewrites database tables. It then
 * either returns or navigates with Shell to a route built from PageParams. The branches are tested
 * one after another against APageName. dlgSvoz and dlgObojky rename APageName so that the final
 * GoToAsync opens a different route. Dojirna and dlgImportNadoju call OtevritDetail again to reuse
 * another branch. All branches share OtevrenaStaj, Kontrola and Zvirata, and the finally block
 * resets Working and FLoadingKoop on every exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TorteFen;
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTecCommon;
using Newtonsoft.Json;

namespace QuadeTec.ViewModel {
    public partial class MainViewModel : cBaseViewModel {

        /// <summary>
        /// Forwards a scanned code to the crate view model's PridatBednuCommand. The barcode
        /// handler registered in the dlgBedny branch calls it for as long as that popup is open.
        /// </summary>
        private void BednyViewModel_ScanCode(BednyViewModel ABind, string AKod) => ABind.PridatBednuCommand.Execute(AKod);

        /// <summary>
        /// The RelayCommand attribute generates an async command around this method that takes the
        /// page name as its parameter.
        /// </summary>
        [RelayCommand]
        public async Task OtevritDetail(string APageName) {

            App.DoLogDebug(nameof(OtevritDetail), APageName);

            try {
                // Working is set before any branch runs; the finally block clears it again,
                // including on each early return and on exceptions.
                Working = true;

                // Each branch adds its own entries to this dictionary. Before the final
                // navigation, the dictionary is also added to itself under "ParamsDict".
                var PageParams = new alnenexXmlDictionary<string, object>();

                //Samostatné stránky bez parametru
                if (APageName.ToStringDef("") == "") {
                    // A name that ToStringDef maps to an empty string ends the call without
                    // navigating.
                    return;
                }

                if (APageName == "Konfigurace") {
                    // A failed password check cancels. On success no later branch matches
                    // "Konfigurace", so control reaches the generic navigation at the end.
                    if (!await CustomDialog.CheckPassword("Heslo pro konfiguraci"))
                        return;
                }

                if (APageName == "Dojirna") {

                    WorkingText = await MyFuncs.WaitText("Kontrola dat...");

                    //Datum poslední synchronizace starší 5 dní
                    if (OtevrenaStaj.DatumSync.JeStara(5)) {

                        var vysl = await App.DoLogQuestion(nameof(OtevritDetail), $"Seznam zvířat byl stažen před více než 5 dny a nemusí být aktuální. Pokračovat se zastaralým seznamem?");

                        if (vysl == DialogResult.Ne)
                            return;
                    }
                    // The duplicate check's result is ignored here. The same call in the
                    // cooperation merge further down does use its boolean.
                    await ZkontrolovatDuplicity();
                    // Kontrola is saved before the joined-stable rows are read from the database
                    // below.
                    await Kontrola.SaveAsync();

                    // For a joined stable, every dbKontrola with RefSpojenaStaj equal to the
                    // opened stable's ID is loaded once. Each sub-stable from GetStaje is then
                    // matched against these rows by RefStaj.
                    if(Kontrola.JeSpojenaStaj) {
                        var vetaKontroly = await SQLdatabase.Current.GetTableAsync<dbKontrola>(
                            x => x.RefSpojenaStaj == OtevrenaStaj.ID);
                        foreach (var iStaj in OtevrenaStaj.GetStaje()) {
                            dbKontrola oKontrola = vetaKontroly.FirstOrDefault(x => x.RefStaj == iStaj);
                            if (oKontrola != null) {

                                // A sub-stable whose row is closed or marked JeStaraKontrola stops
                                // the whole opening with a dialog. Sub-stables without any row get
                                // one created through UlozitSpojenouKontrolu instead.
                                if (oKontrola.Uzavreno || oKontrola.JeStaraKontrola) {
                                    var msg = $"Dílčí kontrola stáje '{iStaj}' je již uzavřena, nelze pokračovat!";
                                    // The old-control message replaces the closed message whenever
                                    // JeStaraKontrola is set, even if Uzavreno is also true.
                                    if (oKontrola.JeStaraKontrola)
                                        msg = $"Dílčí stáj '{iStaj}' má starou, již odeslanou kontrolu! Nejprve otevřete tuto stáj a stáhněte seznam zvířat!";
                                    await DoLogError(nameof(OtevritDetail), msg, LogMessageType.Dialog);
                                    return;
                                }
                            }
                            else
                                await UlozitSpojenouKontrolu(iStaj);

                        }
                    }

                    WorkingText = await MyFuncs.WaitText("Kontrola beden...");

                    // With no crates loaded, this re-enters the method with "dlgBedny" to show the
                    // crate popup. Kontrola is then reloaded, and the count is checked a second
                    // time just below.
                    if (Kontrola.SeznamBeden.Count == 0)
                        await OtevritDetail("dlgBedny");

                    if (Kontrola.SeznamBeden.Count == 0) {
                        DoLogError(nameof(OtevritDetail), "Nejsou načteny žádné bedny.", LogMessageType.Toast);
                        return;
                    }

                    WorkingText = await MyFuncs.WaitText("Otvírám sběr...");

                    // These keys go to the Dojirna route as Shell query parameters; BezRad,
                    // BezNadoju and BezVzorku pass the current switch values.
                    PageParams.Add("Staj", OtevrenaStaj);
                    PageParams.Add("Vzorek", PoradiVzorku);
                    PageParams.Add("Kontrola", Kontrola);
                    PageParams.Add("Zvirata", Zvirata);
                    PageParams.Add("BezRad", BezRad);
                    PageParams.Add("BezNadoju", BezNadoju);
                    PageParams.Add("BezVzorku", BezVzorku);

                    // Only when BezRad is false, the opened stable and a DojirnaNastaveni of
                    // BezNadoju, BezVzorku and PoradiVzorku are stored in App.Nastaveni as JSON
                    // strings. They are saved before navigation starts.
                    if (!BezRad) {
                        App.Nastaveni.StajBackup = JsonConvert.SerializeObject(OtevrenaStaj);
                        App.Nastaveni.DojirnaNastaveniBackup = JsonConvert.SerializeObject(new DojirnaNastaveni(BezNadoju, BezVzorku, PoradiVzorku));
                        await App.Nastaveni.SaveAsync();
                    }
                }

                //Ostatní
                if (APageName == "Kontroly") {
                    // Kontroly and HZOP need an open Kontrola; it is saved so the target page
                    // works with the persisted state.
                    if (Kontrola == null) {
                        await App.DoLogError(nameof(OtevritDetail), "Není otevřena žádná kontola!",
                            LogMessageType.Toast);
                        return;
                    }

                    await Kontrola.SaveAsync();

                    PageParams.Add("Staj", OtevrenaStaj);
                    PageParams.Add("Vzorek", PoradiVzorku);
                    PageParams.Add("Kontrola", Kontrola);
                    PageParams.Add("Zvirata", Zvirata);
                }

                if (APageName == "HZOP") {
                    if (Kontrola == null) {
                        await App.DoLogError(nameof(OtevritDetail), "Není otevřena žádná kontola!",
                            LogMessageType.Toast);
                        return;
                    }

                    await Kontrola.SaveAsync();

                    // HZOP receives only the stable and then falls through to the generic
                    // navigation.
                    PageParams.Add("Staj", OtevrenaStaj);
                }

                // This branch never navigates to a "dlgVyberStaj" route. Every path ends in a
                // return, apart from the help-file path, which navigates to "Kontroly" itself.
                if(APageName == "dlgVyberStaj") {

                    // Without any dbStaj rows there is nothing to pick, so the popup is not shown.
                    if (await SQLdatabase.Current.GetRecordsCountAsync<dbStaj>() == 0) {
                        await App.DoLogError(nameof(OtevritDetail), "Nejsou k dispozici žádné stáje, nejprve proveďte stažení číselníků!", LogMessageType.Toast);
                        return;
                    }

                    var res = await Shell.Current.CurrentPage.ShowPopupAsync(new QuadeTec.Pages.dlgVyberStaj(new StajeViewModel()));
                    // Any popup result that is not a dbStaj, including a closed popup, ends the
                    // branch with no change.
                    if (res is dbStaj staj) {
                        // FLoading is raised before OtevrenaStaj is assigned. The loop below then
                        // waits until FLoading turns false again.
                        FLoading = true;
                        OtevrenaStaj = staj;

                        int iPoc = 0;
                        // The loop polls once per second. iPoc is raised before each wait and
                        // tested after it, so the error appears after the 16th one-second wait
                        // (about 16 s) if FLoading is still true.
                        while (FLoading) {
                            iPoc++;
                            // A thread-pool work item sleeps one second and then completes the
                            // TaskCompletionSource. Awaiting it delays this method without
                            // blocking the calling thread.
                            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                            ThreadPool.QueueUserWorkItem(x => {
                                Thread.Sleep(1000);
                                tcs.TrySetResult(true);
                            });

                            await tcs.Task;
                            if (iPoc > 15) {
                                DoLogError(nameof(OtevritDetail), "Něco se nepovedlo, zkuste to znovu.", LogMessageType.Toast);
                                return;
                            }
                        }

                        // FStahnoutStarou selects the path that downloads an earlier control from
                        // the server. Otherwise, the branch only acts when the stable carries a
                        // help file name.
                        if (staj.FStahnoutStarou) {
                            // Samples already counted in a control that is not an old one block
                            // the download. For example, PocetVzorku1 = 3 with JeStaraKontrola
                            // false shows the dialog and returns.
                            if ((PocetVzorku1 + PocetVzorku2 + PocetVzorku3) > 0 && !Kontrola.JeStaraKontrola) {
                                DoLogError(nameof(OtevritDetail), "Nalezena neodeslaná kontrola stáje! Nejprve odešlete data!", LogMessageType.Dialog);
                                return;
                            }

                            if (Kontrola.JeStaraKontrola) {
                                // Replacing an existing old control needs an explicit
                                // DialogResult.Ano, because the tables are cleared below.
                                if (await DoLogWarning(nameof(OtevritDetail), "Byla nalezena stará kontrola obsahující několik záznamů a tato akce data VYMAŽE! Opravdu pokračovat?") != DialogResult.Ano)
                                    return;
                            }

                            List<DateTime> jedineDatumyKontrol = null;
                            try {
                                WorkingText = await MyFuncs.WaitText("Stahuji seznam starých kontrol...");
                                // The server returns the control dates for this stable ID and
                                // MLTypZvirat.Kravy. After each server call, IsNewApkAvailable
                                // ends the method silently.
                                jedineDatumyKontrol = await App.Comm.DownloadKUListAsync(OtevrenaStaj.ID.ToString(), MLTypZvirat.Kravy);
                                if (App.IsNewApkAvailable)
                                    return;

                                // A null or empty date list ends the branch with an info message;
                                // nothing has been deleted at this point.
                                if (jedineDatumyKontrol == null || jedineDatumyKontrol.Count == 0) {
                                    DoLogInfo(nameof(OtevritDetail), "Nebyla nalezana žádná předchozí kontrola.");
                                    return;
                                }

                                // Dates are offered as dd.MM.yyyy strings, and a cancelled choice
                                // returns null. The chosen text is parsed back on the next line,
                                // so datKontroly carries no time of day.
                                var vybraneDatum = await Shell.Current.ShowPopupAsync(new dlgCustomVyber(jedineDatumyKontrol.Select(x => x.ToString("dd.MM.yyyy")), $"Starší {OtevrenaStaj.ID}"));
                                if (vybraneDatum == null)
                                    return;

                                var datKontroly = vybraneDatum.ParseAsDateTime().Value;
                                WorkingText = await MyFuncs.WaitText("Stahuji data staré kontroly...");
                                // The result's Item1 is a keyed header with BEDNY, DENDOBA and
                                // INTERVAL. Item2 holds the per-animal records used below.
                                var res1 = await App.Comm.DownloadKUAsync(OtevrenaStaj.ID.ToString(), datKontroly, MLTypZvirat.Kravy);
                                if (App.IsNewApkAvailable)
                                    return;

                                //smaž staré záznamy kontrol pro danou stáj
                                WorkingText = await MyFuncs.WaitText("Připravuji tabulky pro obnovu dat...");
                                // The flags are combined so that one call clears the Kontrola,
                                // KontrolaPol, Zvirata and Hzop tables for this stable ID. The
                                // in-memory Zvirata list is emptied on the next line to match.
                                await SQLdatabase.Current.ClearTablesAsync(OtevrenaStaj.ID, SQLdatabase.ClearTableType.Kontrola | SQLdatabase.ClearTableType.KontrolaPol | SQLdatabase.ClearTableType.Zvirata | SQLdatabase.ClearTableType.Hzop);
                                Zvirata.Clear();
                                List<dbKontrolaPol> aKontrolaPol = new List<dbKontrolaPol>();
                                // OtevritKontrolu runs after the tables are cleared; the header
                                // values below are written to the Kontrola it leaves in place.
                                await OtevritKontrolu();
                                WorkingText = await MyFuncs.WaitText("Obnovuji data staré kontroly...");

                                // BEDNY is optional and only copied when present. DENDOBA and
                                // INTERVAL are read without a key check, so a missing key ends in
                                // the catch block below.
                                if (res1.Item1.ContainsKey("BEDNY"))
                                    Kontrola.Bedny = res1.Item1["BEDNY"];
                                Kontrola.DenniDoba = res1.Item1["DENDOBA"].ParseAsInt(-1);
                                Kontrola.Interval = res1.Item1["INTERVAL"].ParseAsInt(-1);
                                Kontrola.DatumKontroly = datKontroly;
                                // The restored control is marked both old and closed. The sample
                                // check at the start of this branch and the joined-stable check in
                                // Dojirna both read these flags.
                                Kontrola.JeStaraKontrola = true;
                                Kontrola.Uzavreno = true;
                                await Kontrola.SaveAsync();
                                // Each downloaded record yields one dbZvire built from its krava
                                // number and one dbKontrolaPol. BezVzorku is true when the record
                                // has no vzorek, and every row's DatSave is the control date.
                                foreach (var oSber in res1.Item2) {
                                    Zvirata.Add(new dbZvire(oSber.krava, null, OtevrenaStaj, null, null, null, false));
                                    aKontrolaPol.Add(new dbKontrolaPol {
                                        ZvireCislo = oSber.krava, OboCislo = oSber.obojek, RefStaj = OtevrenaStaj.ID,
                                        RefSpojenaStaj = OtevrenaStaj.IdSpojene, Nadoj1 = oSber.nadoj, Nadoj2 = oSber.nadoj2,
                                        Nadoj3 = oSber.nadoj3, Vzorkovnice = oSber.vzorek?.ToString(), Pozice = oSber.pozice,
                                        BezVzorku = oSber.vzorek.ToStringDef("") == "", DatVz1 = oSber.datum, DatVz2 = oSber.datum2, DatVz3 = oSber.datum3, DatSave = datKontroly
                                    });
                                }

                                // DatumSync takes the control date, so the Dojirna age check
                                // measures from that date rather than from today.
                                OtevrenaStaj.DatumSync = datKontroly;

                                WorkingText = await MyFuncs.WaitText("Ukládám data...");
                                // Animals and control rows are saved first, then the stable;
                                // OtevritStaj afterwards reloads the view from the stored data.
                                await SQLdatabase.Current.SaveAllAsync(Zvirata, true);
                                await SQLdatabase.Current.SaveAllAsync(aKontrolaPol, true);
                                await OtevrenaStaj.SaveAsync();

                                WorkingText = await MyFuncs.WaitText("Otevírám stáj...");
                                await OtevritStaj();

                                // The second sentence is appended only when the control is at
                                // least 20 whole days from today in either direction. For example,
                                // a control dated 25 days ago adds it. Replace turns the first
                                // part's exclamation mark into a space before the rest is joined
                                // on.
                                await DoLogWarning(nameof(OtevritDetail), $"Byla načtena data kontroly provedené {datKontroly:dd.MM.yyyy} na stáji {OtevrenaStaj.ID}. Seznam krav byl sestaven z dat kontroly a neobsahuje tak některé údaje (Změna, ...)! " + (Math.Abs((DateTime.Today - datKontroly).TotalDays) >= 20 ? "Kontrola je starší než 20 dní a nelze ji otevřít!".Replace("!", " ") + "a při příštím spuštění aplikace budou její data vymazána!" : ""), "Upozornění", "OK", null);

                            }
                            catch (Exception ex) {
                                // Any failure from the list download onward lands here. This
                                // includes a failed parse or a missing header key, and tables
                                // already cleared at that point stay cleared.
                                DoLogError(ex, "OtevritDetail.StazeniStareKontroly", "Data se nepodařilo stáhnout! ");
                            }
                        }
                        else {
                            //Stahnout helpfile ze serveru
                            if (staj.FHelpFileName.ToStringDef("") != "") {
                                OtevrenaStaj = staj;

                                WorkingText = await MyFuncs.WaitText("Stahování souboru vzdálené pomoci...");

                                var data = default(string);
                                try {
                                    // A download error is logged silently and leaves data null,
                                    // and the empty check below then handles that null.
                                    data = await App.Comm.Help_Download(staj.FHelpFileName);
                                }
                                catch (Exception ex) {
                                    DoLogErrorSilent(ex, nameof(OtevritDetail), "");
                                }
                                if (App.IsNewApkAvailable)
                                    return;

                                if (data.ToStringDef("") == "") {
                                    DoLogError(nameof(OtevritDetail), "Soubor se nepodařilo stáhnout, nebo je soubor poškozen!", LogMessageType.Toast);
                                    // On a failed download the stable selection is undone by
                                    // resetting OtevrenaStaj to null.
                                    OtevrenaStaj = null;
                                }
                                else {
                                    try {
                                        // Help_Data2Tables splits the downloaded text into an
                                        // animal table (Item1) and control rows (Item2).
                                        // Navigation to "Kontroly" happens right here, because
                                        // this branch returns afterwards.
                                        var oTabulky = App.Help_Data2Tables(data);
                                        PageParams.Add("Staj", OtevrenaStaj);
                                        PageParams.Add("Zvirata", oTabulky.Item1);
                                        PageParams.Add("KontrolaPol", oTabulky.Item2);
                                        PageParams.Add("ParamsDict", PageParams);

                                        await Shell.Current.GoToAsync("Kontroly", true, PageParams);
                                    }
                                    catch (Exception ex) {
                                        DoLogErrorSilent(ex, nameof(OtevritDetail), "");
                                        DoLogError(nameof(OtevritDetail), "Nepodařilo se načíst data ze souboru, asi poškozený soubor?!", LogMessageType.Toast);
                                        // A parse or navigation failure also resets OtevrenaStaj,
                                        // after the silent log and the toast.
                                        OtevrenaStaj = null;
                                    }
                                }
                            }
                        }
                    }
                    return;
                }

                if (APageName == "dlgBedny") {
                    if (Kontrola == null) {
                        await App.DoLogError(nameof(OtevritDetail), "Není otevřena žádná kontola!", LogMessageType.Toast);
                        return;
                    }

                    // Kontrola is saved before BednyViewModel receives it, so the popup starts
                    // from the persisted state.
                    await Kontrola.SaveAsync();

                    var oBind = new BednyViewModel(Kontrola);

                    // The registration uses oBind as recipient and lives only while the popup is
                    // open. Every BarcodeMessage received in that time adds its Value through
                    // BednyViewModel_ScanCode.
                    WeakReferenceMessenger.Default.Register<BarcodeMessage>(oBind,
                        new MessageHandler<object, BarcodeMessage>((r, m) =>
                        { BednyViewModel_ScanCode(oBind, m.Value); }));

                    await Shell.Current.CurrentPage.ShowPopupAsync(new QuadeTec.Pages.dlgBedny(oBind));

                    // Unregistering after the popup closes stops scans from reaching a view model
                    // that is no longer shown.
                    WeakReferenceMessenger.Default.Unregister<BarcodeMessage>(oBind);

                    // Kontrola is reloaded after the popup. The Dojirna branch re-reads
                    // SeznamBeden.Count as soon as this nested call returns.
                    await OtevritKontrolu();
                    return;
                }

                if (APageName == "dlgSvoz") {
                    var res1 = await Shell.Current.CurrentPage.ShowPopupAsync(new dlgSvoz());
                    // A null popup result cancels. Any other result switches the route to
                    // SvozyPrehled and only chooses the display mode.
                    if (res1 is null)
                        return;

                    APageName = "SvozyPrehled";
                    var modZobrazeni = SvozModZobrazeni.All;
                    // A non-string result or an unknown string keeps SvozModZobrazeni.All.
                    if (res1 is string resSvoz) {
                        switch (resSvoz) {
                            case "BednyVylozit":
                                modZobrazeni = SvozModZobrazeni.BednyVylozit;
                                break;
                            case "BednyNalozit":
                                modZobrazeni = SvozModZobrazeni.BednyNalozit;
                                break;
                            case "SvozyObjednat":
                                modZobrazeni = SvozModZobrazeni.SvozyObjednat;
                                break;
                            case "SvozyPrehled":
                                modZobrazeni = SvozModZobrazeni.SvozyPrehled;
                                try {
                                    // Only the SvozyPrehled mode downloads the ordered collections
                                    // first. An empty or null list, or a download error, ends the
                                    // call without navigating.
                                    var svozObjednane = await App.Comm.DownloadPozadavkyNaSvozAsync();
                                    if (App.IsNewApkAvailable)
                                        return;
                                    if(svozObjednane == null || svozObjednane.Count == 0) {
                                        await DoLogInfo(nameof(OtevritDetail), "Nebyl nalezen žádný objednaný svoz!");
                                        return;
                                    }
                                    PageParams.Add("SvozObjednane", svozObjednane);
                                }
                                catch (Exception ex) {
                                    await DoLogError(ex, nameof(OtevritDetail), "Nepodařilo se stáhnout data!");
                                    return;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    PageParams.Add("SvozModZobrazeni", modZobrazeni);
                }

                if(APageName == "dlgObojky") {
                    // With no animals the collar dialog is not shown at all.
                    if (ZvirataCount == 0)
                        return;

                    var res = await Shell.Current.CurrentPage.ShowPopupAsync(new QuadeTec.Pages.dlgObojky(new ObojkyViewModel(OtevrenaStaj, Zvirata)));
                    // Only DialogResult.Treti leads on to the ObojkyEditace route with the stable
                    // and animals. Any other result reloads the stable and returns.
                    switch (res) {
                        case DialogResult.Treti:
                            APageName = "ObojkyEditace";
                            PageParams.Add("Staj", OtevrenaStaj);
                            PageParams.Add("Zvirata", Zvirata);
                            break;

                        default:
                            await OtevritStaj();
                            return;
                    }
                }

                //Musí být až po všech dialozích o načítání vstupnách
                if (APageName == "dlgImportNadoju") {

                    // This branch returns in every case and never navigates to a route of its own
                    // name.
                    if (Kontrola == null) {
                        await App.DoLogError(nameof(OtevritDetail), "Není otevřena žádná kontola!", LogMessageType.Toast);
                        return;
                    }
                    if (ZvirataCount == 0) {
                        return;
                    }

                    await Kontrola.SaveAsync();

                    var res = await Shell.Current.CurrentPage.ShowPopupAsync(new dlgImportNadoju());
                    if (res != null) {
                        // The popup result is expected as a Tuple of string, bool and int. Item1
                        // chooses the action, and ImportNadoju receives Item3 first and Item2
                        // second.
                        var val = res as Tuple<string, bool, int>;
                        if (val != null) {
                            switch (val.Item1) {
                                case "Import":
                                    await ImportNadoju(val.Item3, val.Item2);
                                    break;
                                case "Vymaz":
                                    if (await DoLogQuestion(nameof(OtevritDetail), "Opravdu chcete vynulovat všechny nádoje?") == DialogResult.Ano) {
                                        // All three yields are nulled for rows matching the
                                        // stable's KontrolaPol condition. Rows whose yield sum,
                                        // with nulls counted as 0, is negative are kept. For
                                        // example, Nadoj1 = -1 with the others null is kept, while
                                        // Nadoj1 = 12.5 with Nadoj2 null is cleared.
                                        await SQLdatabase.Current.ExecuteQueryAsync($"update KontrolaPol set Nadoj1 = null, Nadoj2 = null, Nadoj3 = null where {OtevrenaStaj.GetKontrolaPolSqlWhere()} and not (coalesce(Nadoj1, 0) + coalesce(Nadoj2, 0) + coalesce(Nadoj3, 0) < 0)");
                                    }

                                    //překreslit hodnoty
                                    await OtevritDetail(nameof(dlgImportNadoju));
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    return;
                }

                //Musí být až po všech dialozích o načítání vstupnách
                if (APageName == "dlgKooperace") {
                    // No opened stable counts as joined, so null OtevrenaStaj, a joined stable or
                    // a closed Kontrola all end the branch before any download.
                    if ((OtevrenaStaj?.JeSpojena ?? true) || Kontrola.Uzavreno)
                        return;
                    WorkingText = await MyFuncs.WaitText("Stahuji informace o kooperacích...");

                    List<MLKoop> koops = null;
                    try {
                        // A failed cooperation list download shows a toast and returns before the
                        // dialog.
                        koops = await App.Comm.Koop_Seznam(OtevrenaStaj.ID.ToString(), MLTypZvirat.Kravy);
                    }
                    catch (Exception ex) {
                        await DoLogError(ex, $"{nameof(OtevritDetail)}.Koop", "", LogMessageType.Toast);
                        return;
                    }

                    var koopDialog = new dlgKooperace(OtevrenaStaj.ID, koops);

                    if (App.IsNewApkAvailable)
                        return;

                    var res = await Shell.Current.CurrentPage.ShowPopupAsync(koopDialog);
                    // An int result of 1 uploads local data; 2 downloads cooperation data and
                    // merges it. Unless a case returns early, the stable is reloaded after the
                    // switch.
                    if (res != null && res is int) {
                        switch ((int)res) {
                            case 1:
                                WorkingText = await MyFuncs.WaitText("Načítám data k odeslání...");
                                string novaSlova = "";
                                // novaSlova is set when rows exist before the date filter. This
                                // lets the later message tell "no rows at all" apart from "no rows
                                // newer than DatumKoop".
                                var polozky = await OtevrenaStaj.GetKontrolaPol();
                                if (polozky?.Count > 0)
                                    novaSlova = "nová ";

                                // A row is kept when the latest of DatVz1 to DatVz3, with nulls as
                                // MinValue, is after DatumKoop (null also as MinValue). For
                                // example, DatVz1 at 10:00 and DatumKoop at 09:00 is kept. A row
                                // with no dates and a null DatumKoop is dropped, since MinValue >
                                // MinValue is false.
                                polozky = polozky
                                    .Where(x => new[] { x.DatVz1 ?? DateTime.MinValue, x.DatVz2 ?? DateTime.MinValue, x.DatVz3 ?? DateTime.MinValue }.Max() > (OtevrenaStaj.DatumKoop ?? DateTime.MinValue)).ToList();

                                // Only HZOP rows with a nonzero StavInt are considered. They are
                                // then filtered by DatSave against the same DatumKoop limit.
                                List<dbHzop> Hzop = await SQLdatabase.Current.GetTableAsync<dbHzop>(x => x.RefStaj == OtevrenaStaj.ID && x.StavInt != 0);
                                if (Hzop?.Count > 0)
                                    novaSlova = "nová ";
                                Hzop = Hzop.Where(x => x.DatSave > (OtevrenaStaj.DatumKoop ?? DateTime.MinValue)).ToList();

                                List<dbPrepisy> Prepisy;
                                // Prepisy are read by RefSpojenaStaj for a joined stable and by
                                // RefStaj otherwise, with no date filter.
                                if (OtevrenaStaj.JeSpojena)
                                    Prepisy = await SQLdatabase.Current.GetTableAsync<dbPrepisy>(x => x.RefSpojenaStaj == OtevrenaStaj.ID);
                                else
                                    Prepisy = await SQLdatabase.Current.GetTableAsync<dbPrepisy>(x => x.RefStaj == OtevrenaStaj.ID);

                                // With neither new rows nor new HZOP nothing is sent. With HZOP
                                // only, the user must confirm with DialogResult.Ano.
                                if ((polozky?.Count ?? 0) < 1 && (Hzop?.Count ?? 0) < 1) {
                                    await App.DoLogError($"{nameof(OtevritDetail)}.Koop", $"Nejsou žádná {novaSlova}data k odeslání kooperace!", LogMessageType.Toast);
                                    return;
                                }
                                else {
                                    if ((polozky?.Count ?? 0) < 1) {
                                        if (await App.DoLogQuestion($"{nameof(OtevritDetail)}.Koop", $"Nejsou odebrány žádné vzorky, bude odesláno pouze HZOP! Pokračovat?") != DialogResult.Ano)
                                            return;
                                    }
                                }
                                // Each row is paired with its animal. When HZOP rows apply to it
                                // via PlatiPro, DatPoslednihoOteleni is set to the earliest of
                                // their DatOteleni.
                                for (var i = 0; i < (polozky?.Count ?? 0); i++) {
                                    var pol = polozky[i];

                                    WorkingText = await MyFuncs.WaitText($"Zpracovávám položky kontroly ({i + 1}/{polozky.Count})...");
                                    pol.SparovatZvire(Zvirata);
                                    var aHzopPol = Hzop.Where(x => x.PlatiPro(pol));
                                    if (aHzopPol.Any()) {
                                        pol.DatPoslednihoOteleni = aHzopPol.Min(x => x.DatOteleni);
                                    }
                                }

                                WorkingText = await MyFuncs.WaitText("Sestavuji přepisy...");
                                //sestavit přepsaný hzop
                                var pHzop = Prepisy.Select(x => x.ToMLPrepis()).ToList();

                                WorkingText = await MyFuncs.WaitText("Sestavuji HZOP...");
                                // HZOP is sent ordered by CisloProDB. Null yields in the rows
                                // below become 0 through GetValueOrDefault.
                                var nHzop = Hzop.OrderBy(x => x.CisloProDB).Select(x => x.ToMLHzop()).ToList();

                                WorkingText = await MyFuncs.WaitText("Sestavuji kontrolu...");
                                var nPolozky = polozky.Select(x => new QuadeTecCommon.MLSberData(x.ZvireKontrolaProDB, x.Vzorkovnice.ParseAsNullableLong(), x.Nadoj1.GetValueOrDefault(), x.Nadoj2.GetValueOrDefault(), x.Nadoj3.GetValueOrDefault(), null, x.DatVz1, x.DatVz2, x.DatVz3, x.Pozice, null, null)).ToList();

                                WorkingText = await MyFuncs.WaitText("Odesílám data...");
                                try {
                                    // A failed connection check returns before sending, so local
                                    // data and DatumKoop stay untouched.
                                    if (!await App.CheckConnection(true, true))
                                        return;
                                    // The local cooperation tables are cleared only after
                                    // Koop_Odeslat succeeds, along with emptying Bedny and
                                    // resetting DatumKoop to null. If the send throws, everything
                                    // stays as it was and a retry sends the same rows again.
                                    await App.Comm.Koop_Odeslat(OtevrenaStaj.ID.ToString(), Kontrola.Bedny, nPolozky, nHzop, pHzop, MLTypZvirat.Kravy);
                                    await SQLdatabase.Current.ClearTablesAsync(OtevrenaStaj.ID, SQLdatabase.ClearTableType.Kooperace);
                                    Kontrola.Bedny = "";
                                    await Kontrola.SaveAsync();
                                    OtevrenaStaj.DatumKoop = null;
                                    await OtevrenaStaj.SaveAsync();
                                    DoLogInfo($"{nameof(OtevritDetail)}.Koop", "Odeslání dat kooperace proběhlo úspěšně.");
                                }
                                catch (Exception ex) {
                                    await DoLogError(ex, $"{nameof(OtevritDetail)}.Koop", "Data se nepodařilo odeslat! ", LogMessageType.Dialog);
                                }

                                break;
                            case 2:
                                // FLoadingKoop stays raised during the download and merge; the
                                // finally block lowers it on every exit.
                                FLoadingKoop = true;
                                WorkingText = await MyFuncs.WaitText("Načítám data kontrol...");
                                polozky = await OtevrenaStaj.GetKontrolaPol(null, 0, true);
                                // Any local row with Pozice above 2000 triggers a confirmation,
                                // and anything but DialogResult.Ano cancels before the download.
                                if (polozky.Any(x => x.Pozice > 2000)) {
                                    if (await DoLogQuestion($"{nameof(OtevritDetail)}.Koop", "Kontrola již obsahuje data kooperací, která budou stažením přepsána! Pokračovat?") != DialogResult.Ano)
                                        return;
                                }

                                WorkingText = await MyFuncs.WaitText("Stahuji data...");
                                // Item1 is a semicolon-separated crate list, Item2 the sample
                                // records, Item3 HZOP rows and Item4 Prepisy.
                                Tuple<string, List<QuadeTecCommon.MLSberData>, List<QuadeTecCommon.MLHzop>, List<QuadeTecCommon.MLPrepis>> res1 = null;
                                int errCount = 0;
                                try {
                                    res1 = await App.Comm.Koop_Prijmout(OtevrenaStaj.ID.ToString(), MLTypZvirat.Kravy);
                                }
                                catch (Exception ex) {
                                    await DoLogError(ex, $"{nameof(OtevritDetail)}.Koop", "Data se nepodařilo stáhnout! ", LogMessageType.Dialog);
                                    return;
                                }

                                if (res1 != null) {
                                    WorkingText = await MyFuncs.WaitText("Slučuji bedny...");
                                    // Received crates are merged rather than replaced. For
                                    // example, "A;B" with A already listed adds only B.
                                    foreach (var bedna in res1.Item1.Split(';')) {
                                        if (!Kontrola.SeznamBeden.Contains(bedna))
                                            Kontrola.PridatBednu(bedna);
                                    }
                                    await Kontrola.SaveAsync();
                                    if ((res1.Item3?.Count ?? 0) > 0) {
                                        WorkingText = await MyFuncs.WaitText("Zpracování HZOP...");
                                        // The stable's HZOP table is replaced only when the
                                        // download contains HZOP rows. Each received row is stored
                                        // with StavHzop.Ok before PrenosHzop runs.
                                        await SQLdatabase.Current.ClearTablesAsync(OtevrenaStaj.ID, SQLdatabase.ClearTableType.Hzop);
                                        Hzop = res1.Item3.Select(x => new dbHzop(OtevrenaStaj.ID, x) { Stav = StavHzop.Ok }).ToList();
                                        await SQLdatabase.Current.SaveAllAsync(Hzop, true);

                                        await PrenosHzop();
                                    }

                                    if ((res1.Item4?.Count ?? 0) > 0) {
                                        WorkingText = await MyFuncs.WaitText("Zpracování přepisů...");
                                        // Received Prepisy are saved without clearing the existing
                                        // ones first.
                                        Prepisy = res1.Item4.Select(x => dbPrepisy.FromMLPrepis(x, OtevrenaStaj)).ToList();
                                        await SQLdatabase.Current.SaveAllAsync(Prepisy, true);
                                    }

                                    var obo = default(int?);

                                    var pol2add = new List<dbKontrolaPol>();
                                    // One timestamp is used for every merged row's DatSave and for
                                    // the new DatumKoop.
                                    var dnesDatum = DateTime.Now;

                                    int iPoradi = 0;

                                    foreach (QuadeTecCommon.MLSberData oSber in res1.Item2) {
                                        try {
                                            // iPoradi is incremented after it is read, so the
                                            // first progress text shows 0 of the record count.
                                            WorkingText = await MyFuncs.WaitText($"Slučuji vzorky ({iPoradi++}/{res1.Item2.Count})...");
                                            obo = null;

                                            // A krava value starting with "OBO" stands for a
                                            // collar: "OBO17" gives collar 17. A collar-only
                                            // dbZvire is saved when no loaded animal has that
                                            // Obojek.
                                            if (oSber.krava.StartsWith("OBO")) {
                                                DoLogDebug($"{nameof(OtevritDetail)}.Koop", $"pridani noveho 'jen' obojku: {oSber.krava}");
                                                obo = oSber.krava.Replace("OBO", "").ParseAsInt(-1);
                                                if (!Zvirata.Any(x => x.Obojek == obo)) {
                                                    await new dbZvire(OtevrenaStaj, obo.Value).SaveAsync();
                                                }
                                            }
                                            else if (Zvirata.Count(x => x.CisloProDB == oSber.krava) == 0) {
                                                DoLogDebug($"{nameof(OtevritDetail)}.Koop", $"pridani nove kravy: {oSber.krava}");
                                                await new dbZvire(oSber.krava, "H99", OtevrenaStaj, null, null, null, true).SaveAsync();
                                            }

                                            DoLogDebug($"{nameof(OtevritDetail)}.Koop", $"sestaveni nove polozky: {JsonConvert.SerializeObject(oSber)}");
                                            // Vazba is 1 for collar records and 0 otherwise. Every
                                            // received row is stored with BezVzorku false and the
                                            // shared timestamp.
                                            pol2add.Add(new dbKontrolaPol {
                                                ZvireCislo = oSber.krava, RefStaj = OtevrenaStaj.ID,
                                                RefSpojenaStaj = OtevrenaStaj.IdSpojene, Nadoj1 = oSber.nadoj, Nadoj2 = oSber.nadoj2,
                                                Nadoj3 = oSber.nadoj3, Vzorkovnice = oSber.vzorek?.ToString(), Pozice = oSber.pozice,
                                                BezVzorku = false, DatVz1 = oSber.datum, DatVz2 = oSber.datum2, DatVz3 = oSber.datum3,
                                                DatSave = dnesDatum, OboCislo = obo, Vazba = obo == null ? 0 : 1
                                            });

                                            // A local row for the same animal is removed from both
                                            // the list and the database, so the received row
                                            // replaces it.
                                            var pol2del = polozky.FirstOrDefault(x => x.ZvireKontrolaProDB == oSber.krava);
                                            if (pol2del != null) {
                                                DoLogDebug($"{nameof(OtevritDetail)}.Koop", $"mazani stareho zaznamu z pozice {oSber.pozice}: {JsonConvert.SerializeObject(pol2del)}");
                                                polozky.Remove(pol2del);
                                                await SQLdatabase.Current.DeleteRecordAsync(pol2del);
                                            }
                                        }
                                        catch (Exception ex) {
                                            DoLogErrorSilent(ex, $"{nameof(OtevritDetail)}.Koop", "");
                                            errCount++;
                                        }
                                    }

                                    // Local rows that no received record replaced are stamped with
                                    // the current time and saved again together with the new rows.
                                    if (polozky.Count > 0) {
                                        polozky.ForEach(x => x.DatSave = DateTime.Now);
                                        pol2add.AddRange(polozky);
                                    }

                                    WorkingText = await MyFuncs.WaitText("Ukládání dat...");

                                    await SQLdatabase.Current.SaveAllAsync(pol2add, true);
                                    // DatumKoop marks the merge time; the next upload only sends
                                    // rows whose sample dates are later than it.
                                    OtevrenaStaj.DatumKoop = dnesDatum;
                                    await OtevrenaStaj.SaveAsync();

                                    // Any per-record error shows a count and skips the success
                                    // message. Otherwise success is reported only when
                                    // ZkontrolovatDuplicity returns false.
                                    if (errCount > 0) {
                                        await DoLogError($"{nameof(OtevritDetail)}.Koop", $"Při slučování došlo k několika ({errCount}) chybám! Zkuste stažení opakovat, popř. kontaktujte technickou podporu.", LogMessageType.Dialog);
                                    }
                                    else {
                                        if(!await ZkontrolovatDuplicity()) {
                                            DoLogInfo($"{nameof(OtevritDetail)}.Koop", "Stažení a sloučení dat kooperace proběhlo úspěšně.");
                                        }
                                    }
                                }

                                break;
                            default:
                                break;
                        }
                    }

                    //překreslit hodnoty
                    await OtevritStaj();
                    return;
                }

                // PageParams is serialized for the debug log before it contains itself.
                // Newtonsoft's default reference-loop handling would throw on the self-reference
                // added on the next line.
                App.DoLogDebug(nameof(OtevritDetail), $"{APageName} => Pars: {JsonConvert.SerializeObject(PageParams)}");
                PageParams.Add("ParamsDict", PageParams);

                // Every name not consumed by a returning branch ends here, including the routes
                // set by dlgSvoz and dlgObojky.
                await Shell.Current.GoToAsync(APageName, true, PageParams);
            }
            catch (Exception ex) {
                // An exception from any branch is logged silently and also shown as a toast; no
                // branch state is rolled back.
                DoLogErrorSilent(ex, nameof(OtevritDetail), "");
                await DoLogError(ex, nameof(OtevritDetail), "", LogMessageType.Toast);
            }
            finally {
                // Both flags are reset here, whatever branch ran and however it ended.
                Working = false;
                FLoadingKoop = false;
            }
        }
    }
}

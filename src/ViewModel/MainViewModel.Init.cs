/*
 * Runs the main view model's one-time startup and loads the selected stable and its inspection.
 * Init waits for other work to finish, then asks for storage and install permissions and quits if
 * either is refused. It sends crash logs, moves an old database file, then initializes, prunes and
 * backs up the database, with a recovery path for a corrupt file. It then builds App.Comm and
 * offers to resume a saved stable session before Refresh computes JsouDataSync. OtevritStaj loads
 * the animals for OtevrenaStaj and calls OtevritKontrolu for the inspection and sample counts;
 * Working and FInitFinished are shared flags that keep Init from running twice.
 */
using CommunityToolkit.Maui.ApplicationModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Microsoft.Maui.Platform;
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTecCommon;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using static QuadeTec.Pages.MainPage;
using static QuadeTecCommon.MLComm;
using static SQLite.SQLite3;

namespace QuadeTec.ViewModel
{
    public partial class MainViewModel : cBaseViewModel
    {
        public async Task Init()
        {
            // Polls once a second while other work holds Working; the check runs before the
            // increment, so after 32 waits with Working still set, Init returns without setting
            // FInitFinished.
            int waitCount = 0;
            while (Working)
            {
                await App.Wait(1000);
                if (waitCount++ > 30) { return; }
            }
            // FInitFinished is set in the finally below, so any later call returns here, including
            // after a run that ended by quitting.
            if (FInitFinished) { return; }
            // Working is set before the try so that the finally clears it on every exit path,
            // including the quit branches.
            Working = true;
            try
            {
                WorkingText = await MyFuncs.WaitText("Kontrola oprávnění...", 10, nameof(Init));
                // Both permissions are required: if either is refused, an error dialog is shown
                // and the app quits.
                if (await MyFuncs.CheckAndRequestPermission<MyFuncs.ManageStoragePerms>("Aplikace vyžaduje oprávnění pro čtení a zápis úložiště pro export a import nádojů/obojků a pro uložení hlavní databáze. Prosím povolte oprávnění.") != PermissionStatus.Granted)
                {
                    await DoLogError(nameof(Init), "Aplikace nemá povoleno čtení a zápis do úložiště pro přístup k databázi!", LogMessageType.Dialog);
                    Application.Current.Quit();
                    return;
                }
                if (await MyFuncs.CheckAndRequestPermission<MyFuncs.InstallPerms>("Aplikace vyžaduje oprávnění k instalaci balíčků, aby se mohla sama aktualizovat ze serveru. Prosím povolte oprávnění.") != PermissionStatus.Granted)
                {
                    await DoLogError(nameof(Init), "Aplikace nemá povoleno instalaci balíčků pro aktualizaci!", LogMessageType.Dialog);
                    Application.Current.Quit();
                    return;
                }
                // The vibrate permission is requested, but its result is not checked.
                await MyFuncs.CheckAndRequestPermission<Permissions.Vibrate>();
                // A listing or sending failure is swallowed so that crash-log upload never blocks
                // startup.
                try
                {
                    if (System.IO.Directory.GetFiles(TorteFen.Logger.logDir).Any(x => x.ToLower().EndsWith(".err")))
                    {
                        WorkingText = await MyFuncs.WaitText("Odesílání protokolů o pádu aplikace...", 10, nameof(Init));
                        await App.SendLogs(ALogsType: App.LogTypes.Crash);
                    }
                }
                catch { }
                // Moves the database file only when the old path exists and the new one does not,
                // so an existing database at the new path is never overwritten; if the move fails,
                // the app quits.
                string old = System.IO.Path.Combine(App.GetExternalPath(false), "QuadeTec.db3");
                if (System.IO.Path.Exists(old) && !System.IO.Path.Exists(Constants.DatabaseFilePath))
                {
                    try
                    {
                        if (!System.IO.Path.Exists(Constants.DatabasePath)) { System.IO.Directory.CreateDirectory(Constants.DatabasePath); }
                        System.IO.File.Move(old, Constants.DatabaseFilePath);
                    }
                    catch (Exception ex)
                    {
                        await DoLogError(ex, nameof(Init), "Nepodařilo se přesunout databázi do nového umístění, restartujte prosím aplikaci. ", LogMessageType.Dialog);
                        Application.Current.Quit();
                        return;
                    }
                }
                List<dbKontrola> aStareKontroly ;
                try
                {
                    WorkingText = await MyFuncs.WaitText("Inicializace DB...", 10, nameof(Init));
                    await App.InitDatabase();
                    // Raises change notifications so that bindings re-read these two properties
                    // after the database has been initialized.
                    OnPropertyChanged(nameof(OpravnenkaTechnik));
                    OnPropertyChanged(nameof(JeTestovaci));
                    try
                    {
                        WorkingText = await MyFuncs.WaitText("Čištění DB...", 10, nameof(Init));
                        // Only rows with JeStaraKontrola set and a DatumKontroly strictly before
                        // today minus 14 days are selected; a row dated exactly 14 days ago is
                        // kept.
                        DateTime dDate = DateTime.Today.AddDays(-14);
                        aStareKontroly = await SQLdatabase.Current.GetTableAsync<dbKontrola>(x => x.JeStaraKontrola && x.DatumKontroly < dDate);
                        if (aStareKontroly.Count > 0)
                        {
                            foreach (dbKontrola oKontrola in aStareKontroly)
                            {
                                // For each selected inspection, the combined flags clear that
                                // stable's inspection, item, animal and HZOP data; a stable with
                                // two old rows is cleared twice.
                                await SQLdatabase.Current.ClearTablesAsync(oKontrola.RefStaj, SQLdatabase.ClearTableType.Kontrola | SQLdatabase.ClearTableType.KontrolaPol | SQLdatabase.ClearTableType.Zvirata | SQLdatabase.ClearTableType.Hzop);
                            }
                            // Vacuum runs only when something was deleted, and any cleanup error
                            // is swallowed so it cannot block the backup below.
                            await SQLdatabase.Current.VacuumDatabase();
                        }
                    }
                    catch { }
                    WorkingText = await MyFuncs.WaitText("Záloha DB...", 10, nameof(Init));
                    await App.BackupDatabase(false);
                    App.StartDatabaseAutobackup(600000);
                }
                catch (Exception ex)
                {
                    // Every database-setup failure is logged first, then the exception type picks
                    // the dialog text; every path that does not re-run Init ends by quitting the
                    // app.
                    DoLogErrorSilent(ex, nameof(Init));
                    string sErr = "";
                    switch (ex)
                    {
                        case SQLiteException sqliteEx:
                            // On a corrupt file, logs are sent, the damaged file is backed up (a
                            // backup error is ignored), and a restore is attempted whose status
                            // picks the next step.
                            if (sqliteEx.Result == SQLite3.Result.Corrupt)
                            {
                                await DoLogError(nameof(Init), "Interní databáze je poškozená a bude nyní odeslána k analýze; je zapotřebí připojení k internetu!", LogMessageType.Dialog);
                                WorkingText = await MyFuncs.WaitText("Odesílání DB...", 10, nameof(Init));
                                await App.SendLogs(ALogsType: App.LogTypes.CorruptedDB);
                                WorkingText = await MyFuncs.WaitText("Záloha DB...", 10, nameof(Init));
                                try { await App.BackupDatabase(true); } catch { }
                                WorkingText = await MyFuncs.WaitText("Probíhá pokus o obnovu...", 10, nameof(Init));
                                App.RestoreStatus oRestoreStatus = await App.RestoreDatabase(ASilent: false);
                                switch (oRestoreStatus)
                                {
                                    case App.RestoreStatus.Success:
                                        WorkingText = await MyFuncs.WaitText("Obnova úspěšná, reinicializace...", 2000, nameof(Init));
                                        // Working is cleared before the recursive call so the
                                        // nested Init does not wait in its polling loop;
                                        // FInitFinished is still false, so the nested run goes
                                        // through the whole startup.
                                        Working = false;
                                        await Init();
                                        return;
                                    case App.RestoreStatus.Fail:
                                        sErr = "Nepodařilo se obnovit poškozenou DB, kontaktujte prosím technickou podporu!";
                                        break;
                                    case App.RestoreStatus.NotFound:
                                        // When the user declines deletion, sErr stays empty, so no
                                        // error dialog appears but the app still quits below.
                                        if (await DoLogWarning(nameof(Init), "Žádná záloha nebyla nalezena! Odstranit poškozenou databázi?\r\nVŠECHNA DATA BUDOU ZTRACENA!!!", "Upozornění", "Ano", "Ne") == DialogResult.Ano)
                                        {
                                            try
                                            {
                                                // Deleting the file lets the nested Init start again
                                                // from the database initialization; if the delete
                                                // fails, the support message is shown instead.
                                                System.IO.File.Delete(Constants.DatabaseFilePath);
                                                WorkingText = await MyFuncs.WaitText("Vymazáno, reinicializace...", 2000, nameof(Init));
                                                Working = false;
                                                await Init();
                                                return;
                                            }
                                            catch
                                            {
                                                sErr = "Nepodařilo se smazat poškozenou DB, kontaktujte prosím technickou podporu!";
                                            }
                                            
                                        }
                                        break;
                                    case App.RestoreStatus.Interupted:
                                        sErr = "Přerušeno uživatelem; kontaktujte prosím technickou podporu!";
                                        break;
                                }
                            }
                            else
                            {
                                sErr = "Nepodařilo se inicializovat DB a načíst nastavení, restartujte prosím aplikaci. ";
                            }
                            
                            break;
                        // An InvalidDataException shows its own message instead of the generic
                        // one.
                        case System.IO.InvalidDataException:
                            sErr = ex.Message;
                            break;
                        default:
                            sErr = "Nepodařilo se inicializovat DB a načíst nastavení, restartujte prosím aplikaci. ";
                            break;

                    }
                    if (sErr != "") { await DoLogError(nameof(Init), sErr, LogMessageType.Dialog); }
                    Application.Current.Quit();
                    return;
                }
                WorkingText = await MyFuncs.WaitText("Inicializace komunikace...", 10, nameof(Init));
                // Comm is created only after the database step, because it is given App.Nastaveni;
                // its version callback hands the received version to App.CheckApkVersion.
                App.Comm = new MLComm(App.Nastaveni, App.Logger, "QuadeTec SKOT v" + AppInfo.VersionString, oVer => { App.CheckApkVersion(oVer); });
                WorkingText = await MyFuncs.WaitText("Hledání dat obnovy...", 10, nameof(Init));
                // The prompt depends on DojirnaBackup, but the stable is read from StajBackup; any
                // failure in this block is logged with all three backup strings, and startup
                // continues.
                if (App.Nastaveni.DojirnaBackup != null)
                {
                    try
                    {
                        var oStaj = JsonConvert.DeserializeObject<dbStaj>(App.Nastaveni.StajBackup);
                        if (await App.DoLogQuestion(nameof(Init), $"Nalezena rozpracovaná kontrola stáje ({oStaj.ID}/{oStaj.Nazev}), pokračovat? Klepnutím na NE bude složení dojírny zahozeno!", "Dotaz", "Ano", "Ne") == DialogResult.Ano)
                        {
                            // OtevrenaStaj has to be set before OtevritStaj, which reads it to
                            // load animals and the inspection.
                            this.OtevrenaStaj = oStaj;
                            await OtevritStaj();
                            try
                            {
                                // A settings backup that fails to deserialize is ignored, so the
                                // detail page still opens with the current settings.
                                var dojirnaNastaveni = JsonConvert.DeserializeObject<DojirnaNastaveni>(App.Nastaveni.DojirnaNastaveniBackup);
                                BezNadoju = dojirnaNastaveni.BezNadoju;
                                BezVzorku = dojirnaNastaveni.BezVzorku;
                                PoradiVzorku = dojirnaNastaveni.PoradiVzorku;
                            }
                            catch { }
                            await OtevritDetail(nameof(Dojirna));
                        }
                        else
                        {
                            // Declining discards the saved session by clearing DojirnaBackup and
                            // saving the settings.
                            App.Nastaveni.DojirnaBackup = null;
                            await App.Nastaveni.SaveAsync(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        App.DoLogErrorSilent(ex, nameof(Init));
                        App.DoLogErrorSilent(nameof(Init), $"Staj = {App.Nastaveni.StajBackup}; Nastaveni = {App.Nastaveni.DojirnaNastaveniBackup}; Dojirna = {App.Nastaveni.DojirnaBackup}");
                        
                    }
                }
                await Refresh();
            }
            finally
            {
                Working = false;
                FInitFinished = true;
            }
        }
        
        /// <summary>
        /// Sets JsouDataSync when there are pending uploads, for example 0 closed current
        /// inspections plus 2 pickup requests gives true.
        /// </summary>
        private async Task Refresh()
        {
            // Counts only inspections that are current (JeStaraKontrola = 0) and closed (Uzavreno
            // <> 0); every dbSvozPozadavky row counts, because the filter is null.
            int iCountKont = await SQLdatabase.Current.GetRecordsCountAsync<dbKontrola>("(JeStaraKontrola = 0) and (Uzavreno <> 0)");
            int iCountSvoz = await SQLdatabase.Current.GetRecordsCountAsync<dbSvozPozadavky>(null);
            JsouDataSync = iCountKont + iCountSvoz > 0;
        }
        /// <summary>
        /// Needs OtevrenaStaj to be non-null; any exception, including from a null stable, ends in
        /// the toast and the silent log below.
        /// </summary>
        private async Task OtevritKontrolu()
        {
            try
            {
                WorkingText = await MyFuncs.WaitText("Otvírám kontroly...", 10, nameof(OtevritKontrolu));
                List<dbKontrola> oData = await SQLdatabase.Current.GetTableAsync<dbKontrola>(x => x.RefStaj == OtevrenaStaj.ID);
                // Takes the first stored inspection for the stable or, when there is none, creates
                // an unsaved one linked to the stable and its merged-stable fields.
                Kontrola = oData.FirstOrDefault();
                int iMax = 1;
                if (Kontrola == null) { Kontrola = new dbKontrola() { RefStaj = OtevrenaStaj.ID, RefSpojenaStaj = OtevrenaStaj.IdSpojene, JeSpojenaStaj = OtevrenaStaj.JeSpojena }; }
                string sQuery = OtevrenaStaj.GetKontrolaPolSqlWhere(null);
                // Each count covers items that have that round's sample date and a Nadoj value of
                // at least 0, where a null value counts as 0.
                PocetVzorku1 = await SQLdatabase.Current.GetRecordsCountAsync<dbKontrolaPol>(sQuery + " and (DatVz1 is not null) and (coalesce(Nadoj1, 0) >= 0)");
                PocetVzorku2 = await SQLdatabase.Current.GetRecordsCountAsync<dbKontrolaPol>(sQuery + " and (DatVz2 is not null) and (coalesce(Nadoj2, 0) >= 0)");
                PocetVzorku3 = await SQLdatabase.Current.GetRecordsCountAsync<dbKontrolaPol>(sQuery + " and (DatVz3 is not null) and (coalesce(Nadoj3, 0) >= 0)");
                // PoradiVzorku becomes the highest round that has samples, or 1; counts 5, 3, 0
                // give 2.
                if (PocetVzorku3 > 0) { iMax = 3; }
                else if (PocetVzorku2 > 0) { iMax = 2; }
                // The assignment inside the condition copies Uzavreno into KontrolaUzavreno, and
                // only a closed inspection sets the closing date from DatumKontroly.
                if (KontrolaUzavreno = Kontrola.Uzavreno) { KontrolaDatumUzavreni = Kontrola.DatumKontroly; }
                PoradiVzorku = iMax;
            }
            catch (Exception ex)
            {
                DoLogError(nameof(OtevritKontrolu), "Nepodařilo se načíst kontrolu!", LogMessageType.Toast);
                DoLogErrorSilent(ex, nameof(OtevritKontrolu));
            }
        }
        /// <summary>
        /// Resets the sample counts first, and saves Working so that the finally restores the
        /// caller's value rather than forcing false.
        /// </summary>
        private async Task OtevritStaj()
        {
            PocetVzorku1 = PocetVzorku2 = PocetVzorku3 = 0;
            bool bOldWork = Working;
            if (OtevrenaStaj != null)
            {
                try
                {
                    Working = true;
                    WorkingText = await MyFuncs.WaitText("Otvírám stáj...", 10, nameof(OtevritStaj));
                    if (OtevrenaStaj.JeSpojena)
                    {
                        // For a merged stable, animals are matched by RefSpojenaStaj, and the
                        // earliest DatumSync among the member stables is written to OtevrenaStaj
                        // itself, since oStaj1 is the same reference.
                        Zvirata = await SQLdatabase.Current.GetTableAsync<dbZvire>(x => x.RefSpojenaStaj == OtevrenaStaj.ID);
                        var oStaj1 = OtevrenaStaj;
                        var oStaje = await SQLdatabase.Current.GetTableAsync<dbStaj>(x => x.IdSpojene == OtevrenaStaj.ID);
                        // If no member stable matches, Min throws on the empty list and the catch
                        // shows the error toast.
                        oStaj1.DatumSync = oStaje.Min(x => x.DatumSync);
                        OnPropertyChanged(nameof(OtevrenaStajLastSync));
                        OnPropertyChanged(nameof(OtevrenaStajLastSyncColor));
                    }
                    else
                    {
                        Zvirata = await SQLdatabase.Current.GetTableAsync<dbZvire>(x => x.RefStaj == OtevrenaStaj.ID);

                    }
                    await OtevritKontrolu();
                    WorkingText = await MyFuncs.WaitText("Načítám HZOP...", 10, nameof(OtevritStaj));
                    // A stable that was never imported uses DateTime.MinValue, so every HZOP row
                    // saved for it counts; dates are compared as ticks in the SQL text.
                    DateTime dLastImportHZOP = OtevrenaStaj.DatumImportZHOP ?? DateTime.MinValue;
                    int iCount = await SQLdatabase.Current.GetRecordsCountAsync<dbHzop>($"(RefStaj == {OtevrenaStaj.ID}) and (DatSave > {dLastImportHZOP.Ticks})");
                    JsouDataHzopPrenos = iCount > 0;
                    // These values come from the Kontrola that OtevritKontrolu just loaded or
                    // created.
                    DenniDoba = Kontrola.DenniDoba;
                    Interval = Kontrola.Interval;
                }
                catch (Exception ex)
                {
                    await DoLogError(ex, nameof(OtevritStaj), "Nepodařilo se otevřít stáj! ", LogMessageType.Toast);
                }
                finally { Working = bOldWork; }
            }
            else
            {
                // With no stable selected, the inspection, animals and HZOP flag are cleared.
                Kontrola = null;
                Zvirata = null;
                JsouDataHzopPrenos = false;
            }
            // FLoading is cleared on both branches, whether or not a stable was opened.
            FLoading = false;
        }

    }
}

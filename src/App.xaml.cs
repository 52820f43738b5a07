/*
 * Holds the app-wide static services of a .NET MAUI Android app: the logger, the server
 * communication object, the settings loaded from SQLite, and helpers for sound, connectivity, APK
 * updates, database backup and restore, transfer file names and logging. The constructor creates
 * the logger and the backup timer, which the static methods then rely on. InitDatabase must run
 * before anything that reads Nastaveni, since CheckConnection dereferences it. Backups go to an
 * external storage folder, both on demand and from a repeating timer, and RestoreDatabase reads
 * the newest one back by name order. The logging helpers funnel into DoLog, which maps a numeric
 * event type to an Android log priority and can also show a toast or a dialog.
 */
using CommunityToolkit.Maui.Views;
using TorteFen;
using Microsoft.Maui.Handlers;
using QuadeTec.Model;
using QuadeTec.Pages;
using Newtonsoft.Json;
using Plugin.Maui.Audio;
using SQLite;

namespace QuadeTec
{

    public partial class App : Microsoft.Maui.Controls.Application
    {
        /// <summary>
        /// Shared by StartDatabaseAutobackup and StopDatabaseAutobackup. It is only created in the
        /// constructor, so it is null until an App instance exists.
        /// </summary>
        static System.Timers.Timer FTimer;
        /// <summary>
        /// Set for the whole time the update popup and the install are running. CheckApkVersion and
        /// UpdateApk both test it, so a second call does not open another popup while one is open.
        /// </summary>
        static bool FUpdating;
        /// <summary>
        /// Created lazily on the first PlaySound call and then reused by every later call.
        /// </summary>
        static IAudioPlayer FOkPlayer;
        static IAudioPlayer FErrPlayer;

        /// <summary>
        /// ARGB hex string parsed by Color.FromArgb in Kontrola_GetBackColor.
        /// </summary>
        private const string cChybaColor = "66C62828";
        /// <summary>
        /// Used as the suffix when a broken database file is moved away. ListDatabaseBackups and
        /// the pruning in BackupDatabase both skip names ending in _corrupted.db3, so such files
        /// are never restored and never pruned by count.
        /// </summary>
        private const string cCorrupted = "corrupted";

        public static TorteFen.Logger Logger
        {
            get; private set;
        }

        /// <summary>
        /// Assigned from outside this class. CheckConnection calls Comm.Ping when APingServer is
        /// true, so it must be set before that.
        /// </summary>
        public static QuadeTecCommon.MLComm Comm
        {
            get; set;
        }

        public static dbNastaveni Nastaveni 
        { 
            get; set; 
        }

        /// <summary>
        /// Becomes true once CheckApkVersion sees a newer server version, and nothing in this class
        /// sets it back to false. While it is true, CheckConnection reports false even after a
        /// successful ping.
        /// </summary>
        public static bool IsNewApkAvailable
        {
            get; private set; 
        }


        /// <summary>
        /// True only when MAUI reports full internet access. Local-only or constrained access
        /// counts as no connection.
        /// </summary>
        public static bool CheckInternet()
        {
            var oCon = Microsoft.Maui.Networking.Connectivity.Current;
            return oCon?.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet;
        }

        /// <summary>
        /// Kontrola připojení - pokud není zkusí se znovu připojit - vrací se zda je připojení dostupné
        /// </summary>
        public static async Task<bool> CheckConnection(bool AVerbose = true, bool APingServer = false)
        {
            // The checks run in order: server address and port in Nastaveni, then device internet
            // access, then an optional ping. When APingServer is false, the assignment inside the
            // third condition sets bRet to true and skips the ping branch, so the result is true
            // as soon as settings and internet are present.
            bool bRet = false;
            if ((Nastaveni.MLServer ?? "") == "" || Nastaveni.MLPort < 1) { 
                if (AVerbose) DoLogError("CheckConnection", "Není nastavena adresa serveru nebo port pro připojení!", LogMessageType.Toast, null);
            }
            else if (!CheckInternet())
            {
                if (AVerbose) DoLogError("CheckConnection", "Zařízení nemá přístup k internetu!", LogMessageType.Toast, null);
            }
            else if (!(bRet = !APingServer))
            {
                // Tries at most three pings, waiting one second after each failure, including the
                // last. An unreachable server therefore costs about three seconds plus ping time
                // before false is returned.
                int iRetry = 3;
                while (!bRet && iRetry-- > 0)
                {
                    bRet = (await Comm.Ping() != null);
                    if (!bRet) await Wait(1000);
                }
                // A reachable server still yields false while IsNewApkAvailable is set. Callers
                // therefore see the connection as unavailable for the rest of the session once a
                // newer APK is known.
                if (!bRet && AVerbose)
                {
                    DoLogError("CheckConnection", "Server není dostupný, zkuste to prosím později!", LogMessageType.Toast, null);
                }
                else if (IsNewApkAvailable) 
                    return false;
            }

            return bRet;
        }
        /// <summary>
        /// Porovná dodanou verzi se aktuální verzi aplikace
        /// </summary>
        /// <param name="ARemoteVersion">Verze získaná ze vzdáleného serveru - pokud je získána, tak se provede porovnání verzí aplikací - tj. této a serverové</param>
        public static bool CheckApkVersion(Version ARemoteVersion)
        {
            // The versions are compared only until a newer one has been seen once. Any 'b' is
            // removed from the installed version string before parsing: '1.4.2b' becomes 1.4.2,
            // and a remote 1.4.3 then compares greater and sets the flag.
            if (!IsNewApkAvailable)
            {
                if (ARemoteVersion == null) IsNewApkAvailable = false;
                else IsNewApkAvailable = ARemoteVersion > new Version(Microsoft.Maui.ApplicationModel.AppInfo.VersionString.Replace("b", ""));
            }

            // UpdateApk is started without being awaited, so this method returns the flag at once
            // while the popup is still showing. ToString(3) passes major.minor.build, for example
            // 1.4.3.
            if (IsNewApkAvailable && !FUpdating && ARemoteVersion != null)
            {
                UpdateApk(ARemoteVersion.ToString(3));
            }

            return IsNewApkAvailable;
        }
        /// <summary>
        /// Shows the dlgUpdate popup on the current Shell page. A null result means nothing is
        /// installed; otherwise the returned string is passed to
        /// DeviceServices.InstallPackageAndroidQAndAbove. FUpdating is cleared in finally, so a
        /// cancelled or failed attempt allows a later one.
        /// </summary>
        private static async Task UpdateApk(string ANewVersion)
        {
            if (FUpdating) return;
            FUpdating = true;
            try
            {
                var oResult = (string)await Shell.Current.CurrentPage.ShowPopupAsync<dlgUpdate>(new dlgUpdate(ANewVersion));
                if (oResult == null) return;
                await DeviceServices.InstallPackageAndroidQAndAbove(oResult);
            }
            catch (Exception ex) { DoLogErrorSilent(ex); }
            finally { FUpdating = false; }
        }



        /// <summary>
        /// Declared async void, so callers cannot await it, and the whole body is caught and logged
        /// so no exception escapes. If the chosen sound is already playing, it is stopped and
        /// started again. The error sound also vibrates the device for 1000 ms.
        /// </summary>
        public static async void PlaySound(bool AIsOK = false)
        {
            try
            {
                if (FOkPlayer == null) FOkPlayer = await CreateAudioPlayer("ok.mp3");
                if (FErrPlayer == null) FErrPlayer = await CreateAudioPlayer("error.mp3");
                var oPlayer = AIsOK ? FOkPlayer : FErrPlayer;
                if (oPlayer.IsPlaying) oPlayer.Stop();
                oPlayer.Play();
                if (!AIsOK) Microsoft.Maui.Devices.Vibration.Default.Vibrate(1000);
            }
            catch (Exception ex) { DoLogErrorSilent(ex, "PlaySound"); }
        }

        /// <summary>
        /// Opens the named file from the app package and wraps that stream in a player that does
        /// not loop and plays at full volume.
        /// </summary>
        internal static async Task<IAudioPlayer> CreateAudioPlayer(string AFile)
        {
            var oManager = AudioManager.Current;
            var oStream = await FileSystem.Current.OpenAppPackageFileAsync(AFile);
            var oPlayer = oManager.CreatePlayer(oStream);
            oPlayer.Loop = false;
            oPlayer.Volume = 1;
            return oPlayer;
        }

        /// <summary>
        /// Completes the returned task after sleeping ATime milliseconds on a thread-pool thread.
        /// The caller's thread is not blocked, but one pool thread is held for the whole delay.
        /// </summary>
        internal static Task Wait(int ATime = 100)
        {
            var tcs = new TaskCompletionSource<bool>();
            System.Threading.ThreadPool.QueueUserWorkItem(o =>
            {
                System.Threading.Thread.Sleep(ATime);
                tcs.SetResult(true);
            });
            return tcs.Task;
        }
        /// <summary>
        /// Looks the key up in the application-level resources and casts with as, so a value that
        /// is not a Color yields null.
        /// </summary>
        public static Microsoft.Maui.Graphics.Color GetResoucesColor(string AResourceName)
        {
            return Current.Resources[AResourceName] as Microsoft.Maui.Graphics.Color;
        }

        /// <summary>
        /// Returns transparent when AChybna is false; otherwise returns the fixed cChybaColor.
        /// </summary>
        public static Microsoft.Maui.Graphics.Color Kontrola_GetBackColor(bool AChybna)
        {
            if (!AChybna) return Microsoft.Maui.Graphics.Colors.Transparent;

            return Microsoft.Maui.Graphics.Color.FromArgb(cChybaColor);
        }

        /// <summary>
        /// ModifyControls runs before the shell is created, so its handler mappings apply to every
        /// Entry and Button built afterwards. Logger is assigned before MainPage, so the logging
        /// helpers, which tolerate a null Logger, write to it from the first page on.
        /// </summary>
        public App()
        {
            InitializeComponent();
            ModifyControls();

            Logger = new Logger(30);
            FTimer = new System.Timers.Timer();

            MainPage = new AppShell();
        }

        /// <summary>
        /// Appends to the global handler mappers, so the changes affect every instance. The Android
        /// KeyPress handler sets Handled to false, so the native Entry still processes each key as
        /// usual.
        /// </summary>
        private void ModifyControls()
        {
            Microsoft.Maui.Handlers.EntryHandler.Mapper.AppendToMapping("MyCustomization", (IEntryHandler handler, Microsoft.Maui.IEntry view) =>
            {
                handler.PlatformView.KeyPress += (object sender, Android.Views.View.KeyEventArgs e) =>
                {
                    e.Handled = false;
                };
            });
            //odstraní focus u buttonů
            Microsoft.Maui.Handlers.ButtonHandler.Mapper.AppendToMapping("MyCustomization", (IButtonHandler handler, Microsoft.Maui.IButton view) =>
            {
                handler.PlatformView.Focusable = false;
            });
        }

        /// <summary>
        /// Disposes the static logger after the base cleanup has run.
        /// </summary>
        protected override void CleanUp()
        {
            base.CleanUp();
            Logger.Dispose();
        }


        /// <summary>
        /// Opens the database, loads the settings into Nastaveni, then runs a one-time data
        /// migration while DBVersion is below 1. The migration keeps ZvireCislo only where Vazba is
        /// 0 and OboCislo only where Vazba is 1, so a row with any other Vazba loses both.
        /// DBVersion is saved as 1 only after the update succeeds; a failure throws and leaves it
        /// below 1, so the migration runs again on the next call. The vacuum then compacts the
        /// file.
        /// </summary>
        public static async Task InitDatabase()
        {
            await SQLdatabase.Current.Init();
            Nastaveni = await dbNastaveni.LoadNastaveni();
            if (Nastaveni.DBVersion < 1)
            {
                if(await SQLdatabase.Current.ExecuteQueryAsync("update KontrolaPol set ZvireCislo = (case when Vazba = 0 then ZvireCislo else null end), OboCislo = (case when Vazba = 1 then OboCislo else null end)") >= 0)
                {
                    Nastaveni.DBVersion = 1;
                    await Nastaveni.SaveAsync(false);
                    await SQLdatabase.Current.VacuumDatabase();
                }
                else
                {
                    throw new InvalidDataException("Nepodařilo se aktualizovat databázi! Restartujte prosím zařízení.");
                }
            }
        }

        /// <summary>
        /// Starts from the primary external storage; when asked, the first entry from
        /// MyFuncs.GetAndroidExternalStorages replaces it. The QuadeTec folder is appended in
        /// either case.
        /// </summary>
        public static string GetExternalPath(bool ASearchForSDCard = true)
        {
            string sDefaultPath = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
            if (ASearchForSDCard)
            {
                var aStorages = MyFuncs.GetAndroidExternalStorages();
                if (aStorages?.Count > 0) sDefaultPath = aStorages[0];
            }

            return Path.Combine(sDefaultPath, "QuadeTec");
        }

        /// <returns>Cesta fro Backup DB</returns>
        public static string GetDatabaseBackupPath(bool ASearchForSDCard = true)
        {
            return Path.Combine(GetExternalPath(ASearchForSDCard), "Backup");
        }

        /// <summary>
        /// If the backup folder on the first storage cannot be created, the method falls back to
        /// the primary external storage, and an error there propagates. With an initialised
        /// database, SQLdatabase writes the backup. With an uninitialised one and AIsCorrupted set,
        /// the database file is moved out under a timestamped name ending in _corrupted.db3.
        /// Otherwise the method returns without pruning.
        /// </summary>
        public static async Task BackupDatabase(bool AIsCorrupted = false)
        {
            DoLogDebug("BackupDatabase", "start...");
            var sBackupPath = GetDatabaseBackupPath();

            try
            {
                if (!Directory.Exists(sBackupPath)) Directory.CreateDirectory(sBackupPath);
            }
            catch
            {
                sBackupPath = GetDatabaseBackupPath(false);
                if (!Directory.Exists(sBackupPath)) Directory.CreateDirectory(sBackupPath);
            }

            if (SQLdatabase.Current.Initialized)
            {
                await SQLdatabase.Current.BackupDatabaseAsync(sBackupPath);
            }
            else if (AIsCorrupted)
            {
                try { File.Move(Constants.DatabaseFilePath, Path.Combine(sBackupPath, $"{DateTime.Now:yyyyMMddHHmmss}_{cCorrupted}.db3")); }
                catch { }
            }
            else
            {
                return;
            }

            //maže starší
            var aBackups = Directory.GetFiles(sBackupPath, "*.db3").Where(x => !x.EndsWith("_corrupted.db3"));
            // Keeps the 30 regular backups that come first in descending path order, which puts
            // timestamp-led names newest first, and deletes the rest. With 33 files, the 3 lowest
            // names are removed. Failed deletions are ignored.
            if (aBackups.Count() > 30)
            {
                foreach (var f in aBackups.OrderDescending().Skip(30))
                {
                    try { File.Delete(f); }
                    catch { }
                }
            }
            DoLogDebug("BackupDatabase", "end...");
        }

        /// <returns>Seznam DB souborů setříděných sestupně - nejnovější první (pokud není nic null) </returns>
        public static IOrderedEnumerable<string> ListDatabaseBackups()
        {
            // Prefers the backup folder on the first storage, but switches to the primary external
            // storage when that folder is missing or holds no regular .db3 file. Names ending in
            // _corrupted.db3 are dropped and the rest are ordered descending by path, so
            // FirstOrDefault gives the newest by name. A missing folder yields an empty sequence.
            var sPath = GetDatabaseBackupPath();
            if (!(Path.Exists(sPath) && Directory.GetFiles(sPath).Any(x => x.EndsWith(".db3") && !x.EndsWith("_corrupted.db3"))))
                sPath = GetDatabaseBackupPath(false);

            var aFiles = Path.Exists(sPath) ? Directory.GetFiles(sPath, "*.db3") : [];
            if (aFiles == null) return null;
            var files = aFiles.Where(x => !x.EndsWith("_corrupted.db3"));
            if (files == null) return null;
            return files.OrderDescending();
        }

        /// <summary>
        /// Takes the date from the file name: '_bck' is removed and the remaining text is parsed
        /// with the format yyyyMMddHHmmss, for example fourteen digits followed by _bck. The file's
        /// last write time is also supplied to ParseAsDateTime.
        /// </summary>
        public static DateTime GetBackupFileDate(string ABackupFile)
        {
            return Path.GetFileNameWithoutExtension(ABackupFile).Replace("_bck", "").ParseAsDateTime(File.GetLastWriteTime(ABackupFile), "yyyyMMddHHmmss").Value;
        }
        /// <param name="AFromFile">Je-li null zkusí se obnovit ze posledního snímku</param>
        public static async Task<RestoreStatus> RestoreDatabase(string AFromFile = null, bool ASilent = false, bool ATestDB = true)
        {
            DoLogDebug("RestoreDatabase", "start...");
            try
            {
                // With no file given, the newest backup from ListDatabaseBackups is used. The
                // results are: NotFound when there is no such file, Interupted when the user
                // declines the question, Fail when the test open or the copy throws, and Success
                // after the copy. ASilent skips the question.
                if (AFromFile == null)
                    AFromFile = ListDatabaseBackups()?.FirstOrDefault();

                if (AFromFile.ToStringDef("") != "" && File.Exists(AFromFile))
                {
                    var dt = GetBackupFileDate(AFromFile);
                    var bRes = ASilent;
                    if (!bRes) bRes = (await DoLogQuestion("RestoreDatabase", $"Pokusit se obnovit data ze zálohy ze dne '{dt:dd.MM.yyyy HH:mm:ss}'?")) == DialogResult.Ano;
                    if (bRes)
                    {
                        try
                        {
                            if (ATestDB)
                            {
                                // With ATestDB set, the backup is opened read-write and closed
                                // again before anything is copied. An exception from that open
                                // ends in the catch and returns Fail without touching the live
                                // database file.
                                await new SQLiteAsyncConnection(AFromFile, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create, true).CloseAsync();
                            }

                            // Overwrites the live database file in place. This method does not
                            // reinitialise SQLdatabase.Current.
                            File.Copy(AFromFile, Constants.DatabaseFilePath, true);
                            return RestoreStatus.Success;
                        }
                        catch (Exception ex) { DoLogErrorSilent(ex, "RestoreDatabase"); return RestoreStatus.Fail; }
                    }
                    return RestoreStatus.Interupted;
                }
                return RestoreStatus.NotFound;
            }
            finally
            {
                DoLogDebug("RestoreDatabase", "end...");
            }
        }
        /// <summary>
        /// The default interval is 10 * 60 * 1000 ms, which is ten minutes. AutoReset makes the
        /// timer fire repeatedly until StopDatabaseAutobackup is called.
        /// </summary>
        public static void StartDatabaseAutobackup(double AInterval = 10 * 60 * 1000)
        {
            DoLogDebug("StartDatabaseAutobackup", "start...");
            FTimer.Stop();
            FTimer.Interval = AInterval; //600 000 -> 10 minut
            FTimer.AutoReset = true;
            FTimer.Elapsed += async delegate
            {
                // Each tick does nothing while the database is uninitialised. It ignores backup
                // errors and reports the running backup through IsDatabaseBackupRunning.
                if (SQLdatabase.Current.Initialized)
                {
                    try
                    {
                        IsDatabaseBackupRunning = true;
                        await BackupDatabase();
                    }
                    catch { } //ignoruje chyby autobackupu
                    finally { IsDatabaseBackupRunning = false; }
                }
            };
            FTimer.Start();
        }

        public static void StopDatabaseAutobackup()
        {
            FTimer.Stop();
        }

        /// <summary>
        /// True only while a timer-triggered backup runs; a direct BackupDatabase call does not set
        /// it.
        /// </summary>
        public static bool IsDatabaseBackupRunning { get; private set; }


        /// <summary>
        /// Serialises each collection to its own JSON string, then serialises that two-element
        /// string array again. The result is a JSON array whose elements are themselves JSON
        /// strings.
        /// </summary>
        public static string Help_Tables2Data(IEnumerable<dbZvire> AKravy, IEnumerable<dbKontrolaPol> AKontrola)
        {
            //serializuju je do jednoho řetěze
            string[] apData = { JsonConvert.SerializeObject(AKravy), JsonConvert.SerializeObject(AKontrola) };
            return JsonConvert.SerializeObject(apData);
        }
        /// <summary>
        /// Reverses Help_Tables2Data: element 0 is read as dbZvire and element 1 as dbKontrolaPol.
        /// Input with fewer than two elements makes the index access throw.
        /// </summary>
        public static Tuple<IEnumerable<dbZvire>, IEnumerable<dbKontrolaPol>> Help_Data2Tables(string AData)
        {
            //zpětná serializace tabulek ze zprávy ze serveru
            var apData = JsonConvert.DeserializeObject<string[]>(AData);
            return new Tuple<IEnumerable<dbZvire>, IEnumerable<dbKontrolaPol>>(JsonConvert.DeserializeObject<IEnumerable<dbZvire>>(apData[0]), JsonConvert.DeserializeObject<IEnumerable<dbKontrolaPol>>(apData[1]));
        }
        /// <summary>
        /// Builds the name as Opravnenka_Technik_Staj_time, with the first two zero-padded to three
        /// digits. For example, 7, 42 and 12345 give 007_042_12345_ followed by the current local
        /// time as yyyy-MM-dd-HH-mm.
        /// </summary>
        public static string Help_Filename(long AStaj, int AOpravnenka, int ATechnik)
        {
            return $"{AOpravnenka:D3}_{ATechnik:D3}_{AStaj}_{DateTime.Now:yyyy-MM-dd-HH-mm}";
        }
        /// <summary>
        /// Reads the parts by position, matching Help_Filename: index 2 is the long, indexes 0 and
        /// 1 are rejoined as 007/042, and index 3 is the timestamp. Fewer than four
        /// underscore-separated parts make the indexing throw.
        /// </summary>
        public static Tuple<long, string, DateTime> Help_ParseFilename(string AFilename)
        {
            var aData = AFilename.Split('_');
            long iStaj = aData[2].ParseAsLong(-1);
            string sTech = $"{aData[0].ParseAsInt(-1):D3}/{aData[1].ParseAsInt(-1):D3}";
            DateTime dt = aData[3].ParseAsDateTime(null, "yyyy-MM-dd-HH-mm").Value;

            return new Tuple<long, string, DateTime>(iStaj, sTech, dt);
        }

        #region "LOG"
        /// <summary>
        /// Always writes the Android log line first. Two TaskScheduler messages, cancelled
        /// operations and host-name lookup failures, stop there. All other crashes also get a
        /// crash_&lt;timestamp&gt;.err file in the logger directory with the memory figures in MiB
        /// (bytes divided by 1048576), the app version and the full exception report. SendLogs
        /// later uploads these .err files. A failure while writing goes only to the Android log.
        /// </summary>
        public static void LogCrash(string ASource, Exception AEx)
        {
            try
            {
                Android.Util.Log.Error(AppInfo.Name + " -> " + ASource, AEx?.Message ?? "Pád aplikace");
                if (ASource == "TaskScheduler")
                {

                    if (AEx.Message.EndsWith("(Operation Canceled)") || AEx.Message.EndsWith("(hostname nor servname provided, or not known)")) return;
                }
                string sFileName = $"{System.IO.Path.Combine(TorteFen.Logger.logDir, @$"crash_{DateTime.Now:yyyyMMdd_HHmmss}.err")}";
                string s = $"{DateTime.Now} Neošetřená výjimka [{ASource}] (MEM={(GC.GetTotalMemory(false) / 1048576d).ToString("N2")}M, TOT={(GC.GetTotalAllocatedBytes(false) / 1048576d).ToString("N2")}M; AppVer={AppInfo.VersionString}):{Environment.NewLine}{AEx.GetFullReport()}";
                System.IO.File.WriteAllText(sFileName, s);
            }
            catch (Exception e) { Android.Util.Log.Error(AppInfo.Name, e.Message); }
        }

        #region "DoLog"
        /// <summary>
        /// Only debug entries can be skipped, and only while Nastaveni.Logovani is false; before
        /// the settings load, everything is logged. A Dialog awaits the user's choice, and that
        /// choice is returned. A toast is posted to the main thread without waiting, so the result
        /// stays Canceled. Errors while showing a message are swallowed.
        /// </summary>
        private static async Task<Pages.DialogResult> DoLog(int ATypUdalosti, string AMethodName, string AText, string ACaption = null, LogMessageType AShowMessage = LogMessageType.None, bool AIsError = false, string ABtnAno = "Ano", string ABtnNe = "Ne", string ABtnTreti = null, Microsoft.Maui.Controls.View AAnchorForToast = null, bool AIsDebug = false)
        {
            DialogResult oResult = DialogResult.Canceled;
            bool bDoLogging = Nastaveni == null ? true : (Nastaveni.Logovani || !AIsDebug);
            if (bDoLogging)
            {
                // Types below 200 log at Debug. Otherwise a last digit of 1 gives Warn, 2 gives
                // Error, and anything else Info. So 102 is Debug even though it ends in 2, 201 is
                // Warn and 202 is Error.
                var oPriority = Android.Util.LogPriority.Info;
                if (ATypUdalosti < 200)
                    oPriority = Android.Util.LogPriority.Debug;
                else if (ATypUdalosti.ToString().EndsWith("1"))
                    oPriority = Android.Util.LogPriority.Warn;
                else if (ATypUdalosti.ToString().EndsWith("2"))
                    oPriority = Android.Util.LogPriority.Error;

                Android.Util.Log.WriteLine(oPriority, AppInfo.Name, $"{ACaption} --> {AMethodName}: '{AText}'");
                Logger?.logEvent(ATypUdalosti, ACaption, AMethodName, AText);
            }
            try
            {
                if (AShowMessage == LogMessageType.Dialog)
                {
                    oResult = await CustomDialog._Show(AText, ACaption, ABtnAno, ABtnNe, ABtnTreti);
                }
                else if (AShowMessage == LogMessageType.Toast)
                {
                    MainThread.BeginInvokeOnMainThread(async () => await MyFuncs.ShowToast(AText, AIsError, AAnchorForToast));
                }
            }
            catch (Exception) { }
            return oResult;
        }

        public static Task DoLogError(string AMethodName, string AText, LogMessageType AMessageType = LogMessageType.Toast, View AAnchorForToast = null)
        {
            // Silent errors use 102 and land in the Android log at Debug priority; shown errors
            // use 202 and log at Error.
            return DoLog(AMessageType == LogMessageType.None ? 102 : 202, AMethodName, AText, "Chyba", AMessageType, true, "OK", null, null, AAnchorForToast);
        }

        public static void DoLogErrorSilent(string AMethodName, string AText)
        {
            _ = DoLogError(AMethodName, AText, LogMessageType.None, null);
        }

        public static Task DoLogError(Exception AException, string AMethodName = "", string AMessage = "", LogMessageType AMessageType = LogMessageType.Toast, View AAnchorForToast = null)
        {
            // The method name is joined with the exception Source. AMessage is placed directly
            // before Exception.Message, so callers add their own separator, as ClearLogs does with
            // a trailing space.
            return DoLogError($"{AMethodName} -> {AException.Source}", $"{AMessage}{AException.Message}", AMessageType, AAnchorForToast);
        }

        public static void DoLogErrorSilent(Exception AException, string AMethodName = "", string AMessage = "")
        {
            // Uses GetFullReport instead of Message, so the silent variant records the fuller
            // exception text.
            DoLogErrorSilent(AMethodName, AMessage + AException.GetFullReport());
        }

        public static Task DoLogInfo(string AMethodName, string AText, string ACaption = "Informace", LogMessageType AMessageType = LogMessageType.Toast, View AAnchorForToast = null)
        {
            // Info uses 100 when silent and 200 when shown; both log at Info or Debug, never Warn
            // or Error.
            return DoLog(AMessageType == LogMessageType.None ? 100 : 200, AMethodName, AText, ACaption, AMessageType, false, "OK", null, null, AAnchorForToast);
        }

        public static void DoLogInfoSilent(string AMethodName, string AText)
        {
            _ = DoLogInfo(AMethodName, AText, "Informace", LogMessageType.None);
        }

        public static void DoLogDebug(string AMethodName, string AText)
        {
            // The only helper that passes AIsDebug, so these entries alone are suppressed when
            // Nastaveni.Logovani is off.
            _ = DoLog(100, AMethodName, AText, "DEBUG", LogMessageType.None, false, "Ano", "Ne", null, null, true);
        }

        public static Task<DialogResult> DoLogQuestion(string AMethodName, string AText, string ACaption = "Dotaz", string ABtnAno = "Ano", string ABtnNe = "Ne", string ABtnTreti = null)
        {
            // Logs at Warn priority (201) and returns the button the user chose.
            return DoLog(201, AMethodName, AText, ACaption, LogMessageType.Dialog, false, ABtnAno, ABtnNe, ABtnTreti);
        }

        public static Task<DialogResult> DoLogWarning(string AMethodName, string AText, string ACaption = "Upozornění", string ABtnAno = "Ano", string ABtnNe = "Ne", string ABtnTreti = null)
        {
            // Identical to DoLogQuestion apart from the default caption.
            return DoLog(201, AMethodName, AText, ACaption, LogMessageType.Dialog, false, ABtnAno, ABtnNe, ABtnTreti);
        }

        #endregion "DoLog"

        public static void ClearLogs()
        {
            try
            {
                // Deletes only files ending in .log, ignoring case, so .err crash files stay. The
                // confirmation toast appears even when nothing was deleted. The logging tasks here
                // are not awaited.
                if (Directory.Exists(TorteFen.Logger.logDir) && Directory.GetFiles(TorteFen.Logger.logDir).Count() > 0)
                {
                    var aFiles = Directory.GetFiles(TorteFen.Logger.logDir).Where(x => Path.GetFileName(x.ToLower()).ToLower().EndsWith(".log"));
                    foreach (var x in aFiles)
                    {
                        File.Delete(x);
                    }
                }
                DoLogInfo("ClearLogs", "Vymazáno", AMessageType: LogMessageType.Toast);
            }
            catch (Exception ex)
            {
                DoLogError(ex, "ClearLogs", "Při pokusu o přísup k logům došlo k chybě! ");
            }
        }

        public static async Task<bool> SendLogs(string AAppName = null, bool ASilent = false, LogTypes ALogsType = LogTypes.All, SendLogCallback ACallback = null)
        {
            try
            {
                // Internet access is required. The method continues when CorruptedDB is requested
                // or when the log directory holds any .log or .err file; otherwise it only shows a
                // toast and returns true.
                if (!CheckInternet())
                {
                    await DoLogError("SendLogs", "Připojení k internetu není dostupné!");
                    return false;
                }
                if (ALogsType == LogTypes.CorruptedDB ||
                   (Directory.Exists(TorteFen.Logger.logDir) &&
                   Directory.GetFiles(TorteFen.Logger.logDir).Any(x => x.ToLower().EndsWith(".log") || x.ToLower().EndsWith(".err"))))
                {
                    // The device ID is built as platform, then _AndroidId or _UnknownID, then
                    // _DeviceName from secure storage when it is present.
                    string sDeviceID = "_UnknownID";
                    var idAndroidID = Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
                    if (idAndroidID.ToStringDef("") != "")
                        sDeviceID = "_" + idAndroidID;

                    var idDevName = await SecureStorage.Default.GetAsync("DeviceName");
                    if (idDevName.ToStringDef("") != "")
                        sDeviceID += "_" + idDevName;
                    sDeviceID = DeviceInfo.Platform.ToString() + sDeviceID;

                    DoLogDebug("SendLogs", "Device ID: " + sDeviceID + ", AppVer: " + AppInfo.VersionString);

                    // Saves the pending logs first, so the file listing below includes them.
                    Logger?.SaveLogs();

                    // Uploads every *.db3* file in the database folder and every .err file. .log
                    // files are added only for LogTypes.All. Each file goes as its own cBackup
                    // into the category chosen by GetBackupCategory.
                    var aFiles = new List<string>(Directory.GetFiles(Constants.DatabasePath, "*.db3*"));
                    aFiles.AddRange(Directory.GetFiles(TorteFen.Logger.logDir, "*.err"));
                    if (ALogsType == LogTypes.All) aFiles.AddRange(Directory.GetFiles(TorteFen.Logger.logDir, "*.log"));

                    int iFailed = 0;
                    for (int i = 0; i < aFiles.Count; i++)
                    {
                        // ACallback receives the total count and the zero-based index before each
                        // upload.
                        ACallback?.Invoke(aFiles.Count, i);

                        var oBackup = new cBackup(sDeviceID, AAppName.ToStringDef(AppInfo.Name));
                        oBackup.AddFileOrDir(aFiles[i], ADirectory: GetBackupCategory(aFiles[i], ALogsType));
                        var sErr = await oBackup.BackupAsync();
                        // A non-empty error string counts as a failure. An .err file is deleted
                        // only after its upload succeeds, so failed crash reports are sent again
                        // next time.
                        if (sErr != "")
                        {
                            iFailed++;
                            DoLogErrorSilent("SendLogs", $"Odeslání ({aFiles[i]}:{new FileInfo(aFiles[i]).Length/1048576d:N2}MB) se nezdařilo: " + sErr);
                        }
                        else if (aFiles[i].EndsWith(".err"))
                        {
                            try { File.Delete(aFiles[i]); } catch { };
                        }
                    }
                    // Returns false only when a file failed, internet was missing or an exception
                    // occurred. If no files were found, the method still returns true, without a
                    // message.
                    if (iFailed == 0 && aFiles.Count > 0)
                    {
                        await DoLogInfo("SendLogs", "Odesláno", AMessageType: ASilent ? LogMessageType.None : LogMessageType.Toast);
                    }
                    else if (iFailed > 0)
                    {
                        await DoLogError("SendLogs", $"Nepodařilo se odeslat {iFailed} souborů z {aFiles.Count}!", AMessageType: ASilent ? LogMessageType.None : LogMessageType.Toast);
                        return false;
                    }
                }
                else
                {
                    await DoLogInfo("SendLogs", "Nebyly nalezeny žádné logy aplikace.", AMessageType: LogMessageType.Toast);
                }
            }
            catch (Exception ex)
            {
                await DoLogError(ex, "SendLogs", "Při pokusu o přísup k logům došlo k chybě! ");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Chooses by extension: .log goes to Logs and .err to Crash. Everything else, which is the
        /// database files, goes to DB_fail for a corrupted-database send and to DB otherwise. The
        /// match here is case-sensitive, unlike the filtering in SendLogs.
        /// </summary>
        private static string GetBackupCategory(string AFileName, LogTypes ALogsType)
        {
            if (AFileName.EndsWith(".log")) return "Logs";
            if (AFileName.EndsWith(".err")) return "Crash";
            if (ALogsType == LogTypes.CorruptedDB) return "DB_fail";
            return "DB";
        }
        #endregion "LOG"
    }
}

// Stand-in for the Android device: starts the app the way Android does (MainApplication -> MauiProgram -> App -> AppShell ->
// MainPage; MainActivity OnCreate/OnResume) on one main thread, and turns user actions into what the device would do.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Windows.Input;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace QuadeTec.Host
{
    public class Device
    {
        static readonly CultureInfo FCulture = new("cs-CZ");
        Thread FMainThread;
        readonly TaskCompletionSource FQuit = new(TaskCreationOptions.RunContinuationsAsynchronously);
        readonly ManualResetEventSlim FBooted = new();
        int FPoolBase;

        public MainActivity Activity { get; private set; }
        /// <summary> The app asked to quit </summary>
        public Task Quitted => FQuit.Task;
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary> Starts the app on its own main thread with the device folder ADeviceDir </summary>
        public void Start(string ADeviceDir = null)
        {
            if (ADeviceDir != null) Environment.SetEnvironmentVariable("QUADETEC_DEVICE_DIR", ADeviceDir);
            Console.WriteLine($"[device] folder {FileSystem.DeviceDirectory}");
            Microsoft.Maui.Controls.Application.QuitStandIn += () => FQuit.TrySetResult();
            Popup.DescribeStandIn = Describe;
            FPoolBase = PoolBusy;
            FMainThread = new Thread(() => MainThread.Run(Boot)) { Name = "main", IsBackground = true, CurrentCulture = FCulture, CurrentUICulture = FCulture };
            FMainThread.Start();
            FBooted.Wait();
            Settle(null);
        }

        void Boot()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = FCulture;
            new MainApplication(IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer).OnCreate();
            Activity = new MainActivity();
            Activity.DoCreate();
            Activity.DoResume();
            FBooted.Set();
        }

        /// <summary> Ends the app: pauses the activity, closes the database, stops the main thread </summary>
        public void Stop()
        {
            OnMain(() =>
            {
                Activity?.DoPause();
                App.StopDatabaseAutobackup();
                App.Logger?.Dispose();
                return SQLdatabase.Current.Disconnect();
            }).Wait();
            WeakReferenceMessenger.Default.Reset();
            MainThread.Stop();
            FMainThread.Join();
            Popup.ResetStandIn();
            FilePicker.ResetStandIn();
            VisualElement.FocusedStandIn = null;
            // the app's process ends: its static state (App's settings, connection, update flag...) goes with it
            foreach (var oField in typeof(App).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(x => !x.IsLiteral && !x.IsInitOnly))
                oField.SetValue(null, oField.FieldType.IsValueType ? Activator.CreateInstance(oField.FieldType) : null);
        }

        public Task<T> OnMain<T>(Func<T> AFunc) => MainThread.InvokeOnMainThreadAsync(AFunc);
        public Task<T> OnMain<T>(Func<Task<T>> AFunc) => MainThread.InvokeOnMainThreadAsync(AFunc);
        public Task OnMain(Func<Task> AFunc) => MainThread.InvokeOnMainThreadAsync(AFunc);

        public Popup Popup => Popup.OpenStandIn.LastOrDefault();
        public Page Page => Microsoft.Maui.Controls.Shell.Current?.CurrentPage;
        /// <summary> What the user sees: the open popup, else the page </summary>
        public Element Screen => (Element)Popup ?? Page;
        public object Context => Screen?.BindingContext ?? Screen;

        /// <summary> Pool threads at work or work queued for them: the app's background work (server requests, database calls,
        /// timer handlers, its waits) runs there; the count before an action holds what runs beside the app for good </summary>
        static int PoolBusy
        {
            get
            {
                ThreadPool.GetMaxThreads(out int iMax, out _);
                ThreadPool.GetAvailableThreads(out int iFree, out _);
                return iMax - iFree + (int)ThreadPool.PendingWorkItemCount;
            }
        }

        /// <summary> Waits until the app is idle (main thread, its background work, armed search timers, a working popup) and then either the action
        /// ended and the page no longer works, or the app waits for the user (popup, file picker, a page's own dialog) </summary>
        public void Settle(Task ATask, int AMinIdle = 150)
        {
            var oStart = DateTime.Now;
            var oIdleSince = DateTime.MaxValue;
            while (DateTime.Now - oStart < Timeout && !FQuit.Task.IsCompleted)
            {
                Thread.Sleep(25);
                bool bWorking = (Page?.BindingContext as QuadeTec.ViewModel.cBaseViewModel)?.Working == true;
                // the page's own work that awaits a popup's answer (it works, the action has ended) may poll for it on the
                // pool (MainViewModel.Init every second while the page works): only the answer ends such a wait
                bool bBusy = !MainThread.IsIdle || PoolBusy > FPoolBase && !(Popup != null && bWorking && ATask?.IsCompleted != false)
                    || new[] { Page?.BindingContext, Popup?.BindingContext }.Any(HasArmedTimer)
                    || (Popup?.BindingContext as QuadeTec.ViewModel.cBaseViewModel)?.Working == true && !FilePicker.IsOpen;
                if (bBusy) { oIdleSince = DateTime.MaxValue; continue; }
                if (oIdleSince == DateTime.MaxValue) oIdleSince = DateTime.Now;
                // the user is asked: a popup, the file picker, or a page's own dialog (Dojírna's DialogVisible)
                bool bPageDialog = Page?.BindingContext?.GetType().GetProperty("DialogVisible")?.GetValue(Page.BindingContext) is true;
                bool bWaitsForUser = Popup != null || FilePicker.IsOpen || bPageDialog;
                // an action that waited for the user (a popup) may still go on after the user answered: a command (run
                // on the main thread inside an async void) or an async void handler of the app (a page's answer to its
                // child page's parameters) is an operation of the main thread until it ends
                if ((bWaitsForUser || !MainThread.HasOperations && !bWorking) && DateTime.Now - oIdleSince > TimeSpan.FromMilliseconds(AMinIdle))
                    break;
            }
            if (ATask?.IsFaulted == true) Console.WriteLine($"[error] {ATask.Exception?.GetBaseException().Message}");
        }

        /// <summary> A screen whose short timer is armed (the app's search timers, 400-750 ms) is still going to act </summary>
        static bool HasArmedTimer(object AContext) => AContext != null && AContext.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(x => x.FieldType == typeof(System.Timers.Timer)).Select(x => x.GetValue(AContext) as System.Timers.Timer)
            .Any(x => x != null && x.Enabled && x.Interval <= 1000);

        /// <summary> Runs one user action and waits until the app has settled </summary>
        public void Run(string ALine)
        {
            string sLine = ALine.Trim();
            if (sLine == "" || sLine.StartsWith('#')) return;
            string sCmd = sLine.Split(' ')[0];
            string sRest = sLine.Length > sCmd.Length ? sLine[(sCmd.Length + 1)..] : "";
            FPoolBase = PoolBusy;
            Task oTask = sCmd switch
            {
                "show" => OnMain(() => { Console.Write(Show()); return true; }),
                "do" => OnMain(() => Do(sRest.Split(' ', 2)[0], sRest.Contains(' ') ? sRest.Split(' ', 2)[1] : null)),
                "set" => OnMain(() => { SetProperty(sRest.Split(' ', 2)[0], sRest.Contains(' ') ? sRest.Split(' ', 2)[1] : ""); return true; }),
                "key" => OnMain(() => { Keys(sRest.Replace("\\n", "\n").Replace("\\t", "\t")); return true; }),
                "scan" => OnMain(() => { Android.App.Application.Context.SendBroadcast(new Android.Content.Intent(Constants.CW_BARCODE_DEFAULT_BROADCAST_NAME).PutExtra(Constants.CW_DEFAULT_BROADCAST_KEY, sRest)); return true; }),
                "pick" => OnMain(() => FilePicker.Answer(sRest) ? true : throw new InvalidOperationException("no file picker is open")),
                "back" => OnMain(() => { if (Popup != null) Popup.DismissStandIn(); else Activity.OnBackPressed(); return true; }),
                _ => Task.FromException(new ArgumentException($"unknown action '{sCmd}' (show, do, set, key, scan, pick, back, quit)")),
            };
            Settle(oTask.ContinueWith(t => t.IsFaulted ? t : (t as Task<Task>)?.Result ?? t).Unwrap(), sCmd == "show" ? 150 : 300);
        }

        static string Describe(Popup APopup)
        {
            var oContext = APopup.BindingContext ?? APopup;
            string sText = string.Join(" | ", new[] { "Caption", "Title", "Text" }.Select(x => oContext.GetType().GetProperty(x)?.GetValue(oContext)?.ToString()).Where(x => !string.IsNullOrEmpty(x)));
            return $"{APopup.GetType().Name} {sText}".TrimEnd();
        }

        static bool IsSimple(Type AType)
        {
            AType = Nullable.GetUnderlyingType(AType) ?? AType;
            return AType.IsPrimitive || AType.IsEnum || AType == typeof(string) || AType == typeof(decimal) || AType == typeof(DateTime) || AType == typeof(Microsoft.Maui.Graphics.Color);
        }

        static string Format(object AValue) => AValue switch
        {
            null => "null",
            string s => $"\"{s}\"",
            IFormattable f => f.ToString(null, CultureInfo.CurrentCulture),
            _ => AValue.ToString(),
        };

        /// <summary> The screen on top: its type, its context's simple properties, lists, and commands with CanExecute </summary>
        public string Show()
        {
            var oWriter = new StringWriter();
            var oContext = Context;
            oWriter.WriteLine($"screen {Screen?.GetType().Name}" + (oContext != Screen ? $" ({oContext?.GetType().Name})" : ""));
            if (oContext == null) return oWriter.ToString();
            var aProps = oContext.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(x => x.GetIndexParameters().Length == 0 && x.DeclaringType.Assembly == oContext.GetType().Assembly || x.Name is "Working" or "WorkingText");
            foreach (var oProp in aProps.OrderBy(x => x.Name))
            {
                object oValue;
                try { oValue = oProp.GetValue(oContext); } catch (Exception ex) { oValue = $"<{ex.GetBaseException().GetType().Name}>"; }
                if (oValue is ICommand oCommand)
                    oWriter.WriteLine($"  command {oProp.Name}{(oCommand.CanExecute(null) ? "" : " (disabled)")}");
                else if (IsSimple(oProp.PropertyType) || oValue is string)
                    oWriter.WriteLine($"  {oProp.Name} = {Format(oValue)}");
                else if (oValue is IEnumerable oList and not string)
                {
                    var aItems = oList.Cast<object>().ToList();
                    oWriter.WriteLine($"  {oProp.Name}: {aItems.Count} items");
                    for (int i = 0; i < Math.Min(aItems.Count, 20); i++) oWriter.WriteLine($"    [{i}] {aItems[i]}");
                }
            }
            return oWriter.ToString();
        }

        /// <summary> An argument as the user names it: Name[i] is item i of a list of the screen (Name[i].Prop one of its values), @popup the open popup, else text </summary>
        object Argument(string AArg, Type AType)
        {
            if (AArg == null) return null;
            if (AArg == "@popup") return Popup;
            var oMatch = System.Text.RegularExpressions.Regex.Match(AArg, @"^(\w+)\[(\d+)\]((?:\.\w+)*)$");
            if (oMatch.Success && Context.GetType().GetProperty(oMatch.Groups[1].Value)?.GetValue(Context) is IEnumerable oList)
            {
                object oItem = oList.Cast<object>().ElementAt(int.Parse(oMatch.Groups[2].Value));
                foreach (string sPart in oMatch.Groups[3].Value.Split('.', StringSplitOptions.RemoveEmptyEntries))
                    oItem = oItem?.GetType().GetProperty(sPart)?.GetValue(oItem);
                return oItem;
            }
            return Convert(AArg, AType);
        }

        static object Convert(string AText, Type AType)
        {
            Type oType = Nullable.GetUnderlyingType(AType) ?? AType;
            if (AText == "null") return null;
            if (oType == typeof(object) || oType == typeof(string)) return AText;
            if (oType.IsEnum) return Enum.Parse(oType, AText);
            return System.Convert.ChangeType(AText, oType, CultureInfo.CurrentCulture);
        }

        Task Do(string AName, string AArg)
        {
            var oContext = Context;
            var oProp = oContext.GetType().GetProperty(AName) ?? oContext.GetType().GetProperty(AName + "Command");
            if (oProp?.GetValue(oContext) is not ICommand oCommand) throw new ArgumentException($"{oContext.GetType().Name} has no command {AName}");
            Type oParamType = oCommand.GetType().GetInterfaces().FirstOrDefault(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IRelayCommand<>))?.GetGenericArguments()[0] ?? typeof(object);
            object oParam = Argument(AArg, oParamType);
            if (!oCommand.CanExecute(oParam))
            {
                Console.WriteLine($"[do] {AName} cannot execute now");
                return Task.CompletedTask;
            }
            if (oCommand is IAsyncRelayCommand oAsync) return oAsync.ExecuteAsync(oParam);
            oCommand.Execute(oParam);
            return Task.CompletedTask;
        }

        void SetProperty(string AName, string AValue)
        {
            var oContext = Context;
            var oProp = oContext.GetType().GetProperty(AName) ?? throw new ArgumentException($"{oContext.GetType().Name} has no property {AName}");
            oProp.SetValue(oContext, Argument(AValue, oProp.PropertyType));
        }

        /// <summary> Hardware keys: the focused entry's platform view gets each key first, then the activity </summary>
        void Keys(string AText)
        {
            foreach (char c in AText)
            {
                // Every character except newline and tab goes out as Keycode.Unknown carrying only
                // its Unicode value, unlike an Android hardware keyboard, which gives letters and
                // digits their own key codes.
                var eCode = c switch { '\n' => Android.Views.Keycode.Enter, '\t' => Android.Views.Keycode.Tab, _ => Android.Views.Keycode.Unknown };
                int iUnicode = c is '\n' or '\t' ? 0 : c;
                foreach (var eAction in new[] { Android.Views.KeyEventActions.Down, Android.Views.KeyEventActions.Up })
                {
                    var oEvent = new Android.Views.KeyEvent(eAction, eCode, iUnicode);
                    var oNative = (VisualElement.FocusedStandIn as Element)?.Handler?.PlatformView as Android.Views.View;
                    if (oNative?.DispatchKeyEvent(oEvent) == true) continue;
                    // The activity gets only the Down event, through OnKeyDown. Up never reaches
                    // OnKeyUp, unlike Android, which passes unhandled key-up events to the
                    // activity.
                    if (eAction == Android.Views.KeyEventActions.Down) Activity.OnKeyDown(eCode, oEvent);
                }
            }
        }
    }
}

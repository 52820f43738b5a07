// Stand-in for the Android platform (Mono.Android, AndroidX, Material): renders nothing, the host is the device.
using Microsoft.Maui.Storage;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1 }
    [AttributeUsage(AttributeTargets.All)] public class GeneratedEnumAttribute : Attribute { }
    public class RaiseThrowableEventArgs : EventArgs { public Exception Exception { get; set; } }
    public static class AndroidEnvironment { public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser; }
}

namespace Android.Util
{
    public enum LogPriority { Verbose = 2, Debug = 3, Info = 4, Warn = 5, Error = 6, Assert = 7 }
    public static class Log
    {
        public static int WriteLine(LogPriority APriority, string ATag, string AMsg)
        {
            // Only Info and above reach the console unless QUADETEC_DEBUG is 1, and 0 is always
            // returned; Android writes every priority to logcat and returns the bytes written.
            if (APriority >= LogPriority.Info || Environment.GetEnvironmentVariable("QUADETEC_DEBUG") == "1") Console.WriteLine($"[log {APriority}] {ATag}: {AMsg}");
            return 0;
        }
        public static int Error(string ATag, string AMsg) => WriteLine(LogPriority.Error, ATag, AMsg);
    }
}

namespace Android.Manifest
{
    public static class Permission
    {
        public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
        public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        public const string RequestInstallPackages = "android.permission.REQUEST_INSTALL_PACKAGES";
    }
}

namespace Android.Graphics
{
    public class Bitmap { public void Recycle() { } }
    public struct Color { }
}

namespace Android.Net
{
    public class Uri
    {
        public string Text { get; private set; }
        public static Uri Parse(string AText) => new() { Text = AText };
    }
}

namespace Android.OS
{
    public class BaseBundle
    {
        internal readonly Dictionary<string, object> FValues = new();
        public int GetInt(string AKey) => FValues.TryGetValue(AKey, out var o) ? Convert.ToInt32(o) : 0;
        public string GetString(string AKey) => FValues.TryGetValue(AKey, out var o) ? o?.ToString() : null;
        public object Get(string AKey) => FValues.TryGetValue(AKey, out var o) ? o : null;
    }
    public class Bundle : BaseBundle { }
    public enum BuildVersionCodes { R = 30, S = 31, Tiramisu = 33 }
    /// <summary>
    /// Always Tiramisu (33) in this stub, whereas a device reports its own API level, so only code
    /// paths for that level run.
    /// </summary>
    public static class Build { public static class VERSION { public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu; } }
    public static class Environment
    {
        public const string DirectoryDownloads = "Download";
        /// <summary> The device's shared storage: a folder of the device folder, with the usual Download folder </summary>
        public static Java.IO.File ExternalStorageDirectory
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(FileSystem.DeviceDirectory, "sdcard", DirectoryDownloads));
                return new(Path.Combine(FileSystem.DeviceDirectory, "sdcard"));
            }
        }
        /// <summary>
        /// Always false in this stub, unlike Android, which reports true for removable media such
        /// as SD cards; the app's removable storage lookup therefore finds none.
        /// </summary>
        public static bool IsExternalStorageRemovable(Java.IO.File AFile) => false;
    }
}

namespace Java.IO
{
    public class File
    {
        /// <summary>
        /// Creates the folder on construction, unlike java.io.File, which only holds a path and
        /// touches no storage.
        /// </summary>
        public File(string APath) { AbsolutePath = APath; Directory.CreateDirectory(APath); }
        public string AbsolutePath { get; }
    }
}

namespace Java.Lang { public class Object { } }
namespace AndroidX.AppCompat.Widget { public class AppCompatEditText : Android.Widget.EditText { } }
namespace _Microsoft.Android.Resource.Designer { public class ResourceConstant { } }

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
        /// <summary> Enter that the key listener left goes to the editor-action listener, as Android's TextView does </summary>
        public event EventHandler<EditorActionEventArgs> EditorAction;

        protected override bool OnKeyStandIn(Android.Views.KeyEvent AEvent)
        {
            if (AEvent.KeyCode != Android.Views.Keycode.Enter || EditorAction == null) return false;
            var oArgs = new EditorActionEventArgs(false, AEvent);
            EditorAction(this, oArgs);
            return oArgs.Handled;
        }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool AHandled, Android.Views.KeyEvent AEvent) { Handled = AHandled; Event = AEvent; }
            public bool Handled { get; set; }
            public Android.Views.KeyEvent Event { get; }
        }
    }
    public class EditText : TextView { }
}

namespace Android.Views
{
    public enum Keycode { Unknown = 0, DpadCenter = 23, Tab = 61, Enter = 66, Back = 4, Del = 67 }
    public enum KeyEventActions { Down = 0, Up = 1 }
    [Flags] public enum WindowManagerFlags { LayoutInScreen = 256 }

    public class KeyEvent
    {
        public KeyEvent(KeyEventActions AAction, Keycode ACode, int AUnicodeChar = 0) { Action = AAction; KeyCode = ACode; UnicodeChar = AUnicodeChar; }
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
        public int UnicodeChar { get; }
    }

    public class View
    {
        public bool Focusable { get; set; } = true;
        public event EventHandler<KeyEventArgs> KeyPress;

        /// <summary> A key reaching the focused view first; true when its listener handled it (as on Android, a key
        /// listener's key stays handled unless a handler sets Handled to false) </summary>
        public bool DispatchKeyEvent(KeyEvent AEvent)
        {
            var oArgs = new KeyEventArgs(KeyPress != null, AEvent.KeyCode, AEvent);
            KeyPress?.Invoke(this, oArgs);
            return oArgs.Handled || OnKeyStandIn(AEvent);
        }

        /// <summary> What the view itself does with a key its listener left </summary>
        protected virtual bool OnKeyStandIn(KeyEvent AEvent) => false;

        public class KeyEventArgs : EventArgs
        {
            public KeyEventArgs(bool AHandled, Keycode AKeyCode, KeyEvent AEvent) { Handled = AHandled; KeyCode = AKeyCode; Event = AEvent; }
            public bool Handled { get; set; }
            public Keycode KeyCode { get; }
            public KeyEvent Event { get; }
        }
    }

    public static class WindowInsets { public static class Type { public static int NavigationBars() => 2; } }

    public interface IWindowInsetsController { void Hide(int ATypes); void Show(int ATypes); }

    public class Window : IWindowInsetsController
    {
        public IWindowInsetsController InsetsController => this;
        public bool FullScreen { get; private set; }
        /// <summary>
        /// SetFlags and ClearFlags ignore their arguments and only toggle FullScreen, unlike
        /// Android's Window, which sets or clears exactly the given flags.
        /// </summary>
        public void SetFlags(WindowManagerFlags AFlags, WindowManagerFlags AMask) => FullScreen = true;
        public void ClearFlags(WindowManagerFlags AFlags) => FullScreen = false;
        public void Hide(int ATypes) => Console.WriteLine("[device] navigation bar hidden (full screen)");
        public void Show(int ATypes) => Console.WriteLine("[device] navigation bar shown");
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionManageUnknownAppSources = "android.settings.MANAGE_UNKNOWN_APP_SOURCES";
        public static class Secure
        {
            public const string AndroidId = "android_id";
            /// <summary>
            /// Returns a fixed id for android_id and null for every other name, instead of the
            /// device's stored settings.
            /// </summary>
            public static string GetString(Android.Content.ContentResolver AResolver, string AName) => AName == AndroidId ? "standin0000000001" : null;
        }
    }
}

namespace Android.Content
{
    public class ContentResolver { }
    [Flags] public enum ActivityFlags { GrantReadUriPermission = 1, GrantWriteUriPermission = 2 }
    [Flags] public enum ReceiverFlags { Exported = 2 }
    public class ComponentName { public string PackageName { get; init; } }

    public class IntentFilter
    {
        public IntentFilter(string AAction) { Action = AAction; }
        public string Action { get; }
    }

    public class Intent
    {
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public Intent() { }
        public Intent(string AAction) { Action = AAction; }
        public Intent(string AAction, Android.Net.Uri AUri) { Action = AAction; Data = AUri; }
        public Intent(Context AContext, Type AType) { Component = AType; }
        public string Action { get; private set; }
        public Android.Net.Uri Data { get; }
        public Type Component { get; }
        public Android.OS.Bundle Extras { get; } = new();
        public Intent SetAction(string AAction) { Action = AAction; return this; }
        /// <summary> The stand-in's intents carry no flags </summary>
        public void RemoveFlags(ActivityFlags AFlags) { }
        /// <summary> The activity the intent reaches: on this device only the app's own activities </summary>
        public ComponentName ResolveActivity(Android.Content.PM.PackageManager AManager) => Component == null ? null : new() { PackageName = Microsoft.Maui.ApplicationModel.AppInfo.PackageName };
        public Intent PutExtra(string AKey, string AValue) { Extras.FValues[AKey] = AValue; return this; }
        public Intent PutExtra(string AKey, int AValue) { Extras.FValues[AKey] = AValue; return this; }
        public bool HasExtra(string AKey) => Extras.FValues.ContainsKey(AKey);
        public string GetStringExtra(string AKey) => Extras.GetString(AKey);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context AContext, Intent AIntent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BroadcastReceiverAttribute : Attribute { public bool Enabled { get; set; } = true; }

    public class Context
    {
        static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Owner)> FReceivers = new();

        public ContentResolver ContentResolver { get; } = new();
        public Context ApplicationContext => Android.App.Application.Context;
        public Android.Content.PM.PackageManager PackageManager { get; } = new();
        public string PackageName => Microsoft.Maui.ApplicationModel.AppInfo.PackageName;

        /// <summary>
        /// Returns a single folder and ignores AType, while Android lists the primary storage first
        /// and then one entry per secondary volume.
        /// </summary>
        public Java.IO.File[] GetExternalFilesDirs(string AType) => [new(Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Android", "data", "files"))];

        public void RegisterReceiver(BroadcastReceiver AReceiver, IntentFilter AFilter) { lock (FReceivers) FReceivers.Add((AReceiver, AFilter, this)); }
        public void RegisterReceiver(BroadcastReceiver AReceiver, IntentFilter AFilter, ReceiverFlags AFlags) => RegisterReceiver(AReceiver, AFilter);
        public void UnregisterReceiver(BroadcastReceiver AReceiver) { lock (FReceivers) FReceivers.RemoveAll(x => x.Receiver == AReceiver); }

        /// <summary> Delivers the intent to every registered receiver whose filter names its action </summary>
        public void SendBroadcast(Intent AIntent)
        {
            List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Owner)> aTargets;
            lock (FReceivers) aTargets = FReceivers.Where(x => x.Filter.Action == AIntent.Action).ToList();
            // Receivers run synchronously on the calling thread here; Android's sendBroadcast
            // returns at once and calls OnReceive later on the main thread.
            foreach (var oTarget in aTargets) oTarget.Receiver.OnReceive(oTarget.Owner, AIntent);
        }

        public virtual void StartActivity(Intent AIntent) => Console.WriteLine($"[device] start activity {AIntent.Action}");
    }
}

namespace Android.Content.PM
{
    [Flags] public enum ConfigChanges { Orientation = 128, ScreenLayout = 256, UiMode = 512, ScreenSize = 1024, SmallestScreenSize = 2048, Density = 4096 }
    public enum LaunchMode { Multiple = 0, SingleTop = 1 }
    public enum ScreenOrientation { Portrait = 1 }
    public enum PackageInstallMode { FullInstall = 1 }
    public enum PackageInstallStatus { PendingUserAction = -1, Success = 0, Failure = 1, FailureBlocked = 2, FailureAborted = 3, FailureInvalid = 4, FailureConflict = 5, FailureStorage = 6, FailureIncompatible = 7 }

    public class PackageManager
    {
        public PackageInstaller PackageInstaller { get; } = new();
        /// <summary>
        /// Always true here; on Android it depends on whether the user has allowed this app to
        /// install packages.
        /// </summary>
        public bool CanRequestPackageInstalls() => true;
    }

    /// <summary> The session writes the package into the device folder and hands the result back through the activity's OnNewIntent </summary>
    public class PackageInstaller
    {
        public const string ExtraStatus = "android.content.pm.extra.STATUS";
        public const string ExtraStatusMessage = "android.content.pm.extra.STATUS_MESSAGE";
        static int FLastId;

        public class SessionParams { public SessionParams(PackageInstallMode AMode) { } }

        public int CreateSession(SessionParams AParams) => ++FLastId;
        public Session OpenSession(int AId) => new(AId);

        public class Session
        {
            readonly string FPath;
            internal Session(int AId) { FPath = Path.Combine(FileSystem.DeviceDirectory, "installed", $"session{AId}.apk"); Directory.CreateDirectory(Path.GetDirectoryName(FPath)); }
            public Stream OpenWrite(string AName, long AOffset, long ALength) => File.Create(FPath);
            public void Commit(Android.App.IntentSender ASender)
            {
                // A non-empty file is enough for success here, while Android's installer verifies
                // the package before installing it.
                bool bOk = new FileInfo(FPath).Length > 0;
                Console.WriteLine($"[device] package installed from {FPath}: {(bOk ? "success" : "failure")}");
                var oIntent = new Android.Content.Intent(ASender.Intent.Action);
                oIntent.Extras.FValues[ExtraStatus] = bOk ? (int)PackageInstallStatus.Success : (int)PackageInstallStatus.FailureInvalid;
                oIntent.Extras.FValues[ExtraStatusMessage] = bOk ? "OK" : "empty package";
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => Android.App.Activity.Current?.DeliverNewIntent(oIntent));
            }
        }
    }
}

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }
    [Flags] public enum PendingIntentFlags { UpdateCurrent = 134217728, Mutable = 33554432 }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }
    [AttributeUsage(AttributeTargets.Class)] public class ApplicationAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute { public IntentFilterAttribute(string[] AActions) { } }

    public class IntentSender { internal Android.Content.Intent Intent; }

    public class PendingIntent
    {
        public IntentSender IntentSender { get; private set; }
        public static PendingIntent GetActivity(Android.Content.Context AContext, int ACode, Android.Content.Intent AIntent, PendingIntentFlags AFlags) =>
            new() { IntentSender = new IntentSender { Intent = AIntent } };
    }

    public class Application : Android.Content.Context
    {
        public static Android.Content.Context Context { get; } = new Application();
    }

    public class Activity : Android.Content.Context
    {
        /// <summary> The activity in front (the host's one window) </summary>
        public static Activity Current { get; internal set; }
        public Android.Views.Window Window { get; } = new();

        public virtual bool OnKeyDown(Android.Views.Keycode keyCode, Android.Views.KeyEvent e) => false;
        public virtual void OnBackPressed() { }
        protected virtual void OnCreate(Android.OS.Bundle ABundle) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnNewIntent(Android.Content.Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Android.Content.Intent data) { }
        /// <summary>
        /// Only starts the activity, and no result comes back through OnActivityResult, unlike
        /// Android.
        /// </summary>
        public void StartActivityForResult(Android.Content.Intent AIntent, int ACode) => StartActivity(AIntent);
        /// <summary>
        /// Does nothing: no prompt appears and no permission result is delivered, unlike Android.
        /// </summary>
        public void RequestPermissions(string[] APermissions, int ACode) { }

        internal void DeliverNewIntent(Android.Content.Intent AIntent) => OnNewIntent(AIntent);
        internal void DoCreate() => OnCreate(new Android.OS.Bundle());
        internal void DoResume() => OnResume();
        internal void DoPause() => OnPause();
    }
}

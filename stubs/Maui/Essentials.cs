// Stand-in for MAUI Essentials: app info, device, connectivity, permissions (granted), storage kept in the device folder, file picker answered by the host.
using System.Text.Json;

namespace Microsoft.Maui.Storage
{
    public static partial class FileSystem
    {
        public static IFileSystem Current { get; } = new FileSystemImplementation();
    }

    public interface IFileSystem { Task<Stream> OpenAppPackageFileAsync(string AFilename); }

    class FileSystemImplementation : IFileSystem
    {
        /// <summary> Package files are the app's Resources/Raw (QUADETEC_PACKAGE_DIR, default Resources/Raw beside the app) </summary>
        public Task<Stream> OpenAppPackageFileAsync(string AFilename)
        {
            string sDir = Environment.GetEnvironmentVariable("QUADETEC_PACKAGE_DIR");
            if (string.IsNullOrEmpty(sDir)) sDir = Path.Combine(AppContext.BaseDirectory, "Resources", "Raw");
            // Package files are read from a folder on disk rather than from the app package as in
            // MAUI, and a missing file throws synchronously from File.OpenRead instead of giving a
            // faulted task.
            return Task.FromResult<Stream>(File.OpenRead(Path.Combine(sDir, AFilename)));
        }
    }

    public interface ISecureStorage { Task<string> GetAsync(string AKey); Task SetAsync(string AKey, string AValue); }

    /// <summary> Kept as a JSON file in the device folder </summary>
    public static class SecureStorage
    {
        /// <summary>
        /// Values are kept as plain, unencrypted JSON, unlike MAUI, which uses the platform's
        /// protected storage; each get or set reads the whole file again.
        /// </summary>
        public static ISecureStorage Default { get; } = new Store("secure_storage.json");
        public static Task SetAsync(string AKey, string AValue) => Default.SetAsync(AKey, AValue);

        internal class Store(string AFile) : ISecureStorage
        {
            string FilePath => Path.Combine(FileSystem.DeviceDirectory, AFile);
            Dictionary<string, string> Load() => File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new();
            public Task<string> GetAsync(string AKey) { lock (this) return Task.FromResult(Load().TryGetValue(AKey, out var s) ? s : null); }
            public Task SetAsync(string AKey, string AValue)
            {
                lock (this)
                {
                    var oData = Load();
                    oData[AKey] = AValue;
                    File.WriteAllText(FilePath, JsonSerializer.Serialize(oData));
                }
                return Task.CompletedTask;
            }
        }
    }

    public class FileResult
    {
        public FileResult(string AFullPath) { FullPath = AFullPath; }
        public string FullPath { get; }
        public string FileName => Path.GetFileName(FullPath);
    }

    public class FilePickerFileType
    {
        public FilePickerFileType(IDictionary<Microsoft.Maui.Devices.DevicePlatform, IEnumerable<string>> ATypes) { Types = ATypes; }
        public IDictionary<Microsoft.Maui.Devices.DevicePlatform, IEnumerable<string>> Types { get; }
    }

    public class PickOptions
    {
        public string PickerTitle { get; set; }
        public FilePickerFileType FileTypes { get; set; }
    }

    /// <summary> The picker waits for the host's answer (a path, or nothing to cancel) </summary>
    public static class FilePicker
    {
        static TaskCompletionSource<string> FPending;
        internal static bool IsOpen => FPending != null;
        internal static void ResetStandIn() => FPending = null;

        /// <summary>
        /// No picker UI is shown: the call waits until Answer is given a path, and an empty or null
        /// answer counts as a cancel and gives null.
        /// </summary>
        public static async Task<FileResult> PickAsync(PickOptions AOptions = null)
        {
            FPending = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Console.WriteLine($"[file picker] {AOptions?.PickerTitle}: waiting for 'pick PATH'");
            string sPath = await FPending.Task;
            FPending = null;
            return string.IsNullOrEmpty(sPath) ? null : new FileResult(Path.GetFullPath(sPath));
        }

        internal static bool Answer(string APath)
        {
            var oPending = FPending;
            if (oPending == null) return false;
            oPending.SetResult(APath);
            return true;
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class AppInfo
    {
        static System.Reflection.Assembly AppAssembly => System.Reflection.Assembly.GetEntryAssembly() is { } a && a.GetName().Name == "QuadeTec" ? a
            : AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == "QuadeTec");
        public static string Name => "QuadeTec";
        public static string PackageName => "cz.quadetec.skot";
        /// <summary> The version of the app assembly </summary>
        public static string VersionString => AppAssembly?.GetName().Version?.ToString(3) ?? "1.0.0";
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted, Limited }

    /// <summary> The stand-in device grants every permission </summary>
    public static class Permissions
    {
        public abstract class BasePermission
        {
            /// <summary>
            /// Every check and request gives Granted without asking, unlike MAUI, where the system
            /// or the user decides.
            /// </summary>
            public virtual Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(PermissionStatus.Granted);
            public virtual Task<PermissionStatus> RequestAsync() => Task.FromResult(PermissionStatus.Granted);
            public virtual bool ShouldShowRationale() => false;
        }

        public class BasePlatformPermission : BasePermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => [];
        }

        public class Vibrate : BasePlatformPermission { }

        public static Task<PermissionStatus> CheckStatusAsync<T>() where T : BasePermission, new() => new T().CheckStatusAsync();
        public static Task<PermissionStatus> RequestAsync<T>() where T : BasePermission, new() => new T().RequestAsync();
        public static bool ShouldShowRationale<T>() where T : BasePermission, new() => new T().ShouldShowRationale();
    }
}

namespace Microsoft.Maui.ApplicationModel.Communication { public static class Email { } }
namespace Microsoft.Maui.ApplicationModel.DataTransfer { public static class Clipboard { } }
namespace Microsoft.Maui.Authentication { public static class WebAuthenticator { } }
namespace Microsoft.Maui.Devices.Sensors { public static class Geolocation { } }
namespace Microsoft.Maui.Media { public static class MediaPicker { } }

namespace Microsoft.Maui.Networking
{
    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }
    public interface IConnectivity { NetworkAccess NetworkAccess { get; } }
    public static class Connectivity
    {
        /// <summary> The stand-in device is online (QUADETEC_OFFLINE=1 takes it offline) </summary>
        public static IConnectivity Current { get; } = new Implementation();
        class Implementation : IConnectivity
        {
            /// <summary>
            /// Read from QUADETEC_OFFLINE on each access rather than from the device's network
            /// state as in MAUI.
            /// </summary>
            public NetworkAccess NetworkAccess => Environment.GetEnvironmentVariable("QUADETEC_OFFLINE") == "1" ? NetworkAccess.None : NetworkAccess.Internet;
        }
    }
}

namespace Microsoft.Maui.Devices
{
    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string FName;
        DevicePlatform(string AName) { FName = AName; }
        public static DevicePlatform Android { get; } = new("Android");
        public bool Equals(DevicePlatform AOther) => FName == AOther.FName;
        public override bool Equals(object obj) => obj is DevicePlatform o && Equals(o);
        public override int GetHashCode() => FName?.GetHashCode() ?? 0;
        public override string ToString() => FName;
    }

    public static class DeviceInfo { public static DevicePlatform Platform => DevicePlatform.Android; }

    public interface IVibration { void Vibrate(double AMilliseconds); }
    public static class Vibration
    {
        public static IVibration Default { get; } = new Implementation();
        class Implementation : IVibration
        {
            public void Vibrate(double AMilliseconds) => Console.WriteLine($"[vibrate] {AMilliseconds} ms");
        }
    }
}

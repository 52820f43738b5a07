/*
 * Static Android helpers shared across the app, covering permissions with a check-then-request
 * flow, removable storage roots, CSV support, text normalisation, toasts, a log-and-yield step and
 * XML-to-string output. None of them keeps state, so they can be called in any order.
 */
using System.Text;
using System.Xml;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using QuadeTec;

namespace AlnenexAddOns
{
  public static class MyFuncs
  {
    public class ManageStoragePerms : Permissions.BasePlatformPermission
    {
      /// <summary>
      /// Both storage permissions are runtime ones, so Permissions.RequestAsync may show the system
      /// prompt for them.
      /// </summary>
      public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
        [(Android.Manifest.Permission.ReadExternalStorage, true), (Android.Manifest.Permission.WriteExternalStorage, true)];
    }

    public class InstallPerms : Permissions.BasePlatformPermission
    {
      /// <summary>
      /// Marked non-runtime, so the MAUI permission helpers show no runtime prompt for it.
      /// </summary>
      public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
        [(Android.Manifest.Permission.RequestInstallPackages, false)];
    }

    public static FilePickerFileType FilePickerFileTypeCSV { get; } = new(new Dictionary<DevicePlatform, IEnumerable<string>>
    {
      { DevicePlatform.Android, ["text/csv", "text/comma-separated-values", "text/plain"] }
    });

    /// <summary> Zaloguje krok, nechá překreslit obrazovku a vrátí text pro zobrazení </summary>
    public static async Task<string> WaitText(string AText, int ADelay = 10, string logedMethod = null)
    {
      App.DoLogDebug(logedMethod ?? nameof(WaitText), AText);
      // Awaiting even a short delay hands control back to the UI loop, so a caller that displays
      // AText gets it drawn before continuing.
      await Task.Delay(ADelay);
      return AText;
    }

    /// <summary>
    /// Outer whitespace is trimmed before the quotes, so a text such as ' "12 34-ab" ' loses both
    /// and ends as 1234AB.
    /// </summary>
    public static string TrimCisloKravy(string ACislo) => ACislo.ToStringDef("").Trim().Trim('"').Replace(" ", "").Replace("-", "").ToUpper();

    /// <summary> Kořeny vyjímatelných úložišť (SD karty) </summary>
    public static List<string> GetAndroidExternalStorages()
    {
      List<string> aStorages = new();
      // Skip(1) drops the first entry, the primary storage, and null entries (unavailable volumes)
      // are skipped.
      foreach (var oDir in Android.App.Application.Context.GetExternalFilesDirs(null).Skip(1))
        if (oDir != null && Android.OS.Environment.IsExternalStorageRemovable(oDir))
          aStorages.Add(oDir.AbsolutePath.Split("/Android/")[0]);

      return aStorages;
    }

    /// <summary>
    /// AAnchor is ignored; errors stay on screen longer.
    /// </summary>
    public static Task ShowToast(string AText, bool AIsError = false, View AAnchor = null) =>
      Toast.Make(AText, AIsError ? ToastDuration.Long : ToastDuration.Short).Show();

    public static async Task<PermissionStatus> CheckAndRequestPermission<T>(string ARationale = null) where T : Permissions.BasePermission, new()
    {
      PermissionStatus oStatus = await Permissions.CheckStatusAsync<T>();
      if (oStatus == PermissionStatus.Granted)
        return oStatus;

      // The rationale dialog is awaited before the request, and only when a text is given and
      // Android asks for one.
      if (ARationale != null && Permissions.ShouldShowRationale<T>())
        await App.DoLogInfo(nameof(CheckAndRequestPermission), ARationale, AMessageType: LogMessageType.Dialog);

      return await Permissions.RequestAsync<T>();
    }

    /// <summary> Oddělovač hodnot CSV - ten z kandidátů, který se v řádcích vyskytuje nejčastěji </summary>
    public static string UrciOddelovac(string[] ALines) =>
      new[] { ";", "\t", "," }.OrderByDescending(x => ALines.Sum(l => l.Split(x).Length - 1)).First();

    public static string SerializeToXmlString(XmlDocument ADoc, Encoding AEncoding)
    {
      using MemoryStream oStream = new();
      // The writer sits in its own using so it is flushed and disposed before ToArray reads the
      // stream; otherwise buffered output could be missing.
      using (XmlWriter oWriter = XmlWriter.Create(oStream, new XmlWriterSettings() { Encoding = AEncoding, Indent = true }))
        ADoc.Save(oWriter);

      // An encoding with a preamble, such as UTF-8 with BOM, writes it first and GetString turns
      // it into U+FEFF, which is trimmed so the text starts with the XML declaration.
      return AEncoding.GetString(oStream.ToArray()).TrimStart('\uFEFF');
    }
  }
}

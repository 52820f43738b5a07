using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using TorteFen;

namespace QuadeTec;

  [IntentFilter(new[] { DeviceServices.PACKAGE_INSTALLED_ACTION })]
  [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density , LaunchMode = LaunchMode.SingleTop, ScreenOrientation = ScreenOrientation.Portrait)]
  public class MainActivity : MauiAppCompatActivity
{
      public static MainActivity? Current;
  public event EventHandler<DeviceServices.ActivityResultEventArgs> ActivityResult;
  
      public MainActivity()
  { 
    // Attach the crash logger only for the first instance, so a recreated activity does not
    // subscribe it again; Current always points to the newest.
    if (Current == null)
	    AndroidEnvironment.UnhandledExceptionRaiser += (sender, e) => App.LogCrash("AndroidEnvironment", e.Exception);
    Current = this;
	} 
    protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent? data)
      {
          base.OnActivityResult(requestCode, resultCode, data);
		  // Every result is forwarded; subscribers have to check requestCode themselves.
		  ActivityResult?.Invoke(this, new DeviceServices.ActivityResultEventArgs(requestCode, resultCode, data));
      }

      public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent? e)
      {
          // Any exception, such as one from a null key event, is swallowed and the key goes to
          // default handling.
          try
          {
              // UnicodeChar is 0 for keys like Tab or Enter, so those are matched by key code;
              // letters and digits are sent but not consumed.
              var c = (char)e.UnicodeChar;
              if (char.IsLetterOrDigit(c))
              {
				  WeakReferenceMessenger.Default.Send(new KeyPressMessage(c));
              }
              else 
              {
                if (keyCode == Keycode.Tab)
                {
					WeakReferenceMessenger.Default.Send(new KeyPressMessage('\t'));
                    return true;
				}
                else if (keyCode.IsInSetOfValues(new[] { Keycode.Enter, Keycode.DpadCenter }))
                {
					WeakReferenceMessenger.Default.Send(new KeyPressMessage('\n'));
                    return true;
                }
                else if (keyCode == Keycode.Back && (int)global::Android.OS.Build.VERSION.SdkInt > 30)
                {
                    OnBackPressed();
                    return true;
                }
              }
          }
          catch
          {
          }
          return base.OnKeyDown(keyCode, e);
      }

  protected override void OnNewIntent(Intent? intent)
  {
    base.OnNewIntent(intent);

    // údaje od instalátoru, podle nich se ověří výsledek instalace
    var extras = intent.Extras;

    // takové údaje přicházejí od instalátoru, ověří se výsledek
    if (DeviceServices.PACKAGE_INSTALLED_ACTION.Equals(intent.Action))
    {
      var status = extras.GetInt(PackageInstaller.ExtraStatus);
      var message = extras.GetString(PackageInstaller.ExtraStatusMessage);
      switch (status)
      {
        // Android returns a confirmation intent in ExtraIntent; the final status arrives later in
        // another intent to this method.
        case (int)PackageInstallStatus.PendingUserAction: //-1
          // nastává, když musí aktualizaci potvrdit uživatel
          // https://developer.android.com/reference/android/content/pm/PackageInstaller#STATUS_PENDING_USER_ACTION
          // this handles the user action being required
          // jen potvrzení mimo tuto aplikaci a bez předání práv k URI
          if (extras.Get(Intent.ExtraIntent) is Intent confirmIntent && confirmIntent.ResolveActivity(PackageManager)?.PackageName is string sBalik && sBalik != PackageName)
          {
            // Drop the URI grant flags so the other package's activity gets no read or write
            // access to URIs through this intent.
            confirmIntent.RemoveFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
            base.StartActivity(confirmIntent);
          }
          break;
        // vše proběhlo úspěšně
        case (int)PackageInstallStatus.Success: //0
          {
            CommunityToolkit.Maui.Alerts.Toast.Make("Aktualizace proběhla úspěšně.", ToastDuration.Short).Show();
            break;
          }
          // dispay errors
        case (int)PackageInstallStatus.FailureAborted: //3
        case (int)PackageInstallStatus.FailureBlocked:  //2
        case (int)PackageInstallStatus.FailureConflict: // 5
        case (int)PackageInstallStatus.FailureIncompatible:  //7
        case (int)PackageInstallStatus.FailureInvalid: // 4
        case (int)PackageInstallStatus.FailureStorage: //6
        case (int)PackageInstallStatus.Failure: //1
          {
            CommunityToolkit.Maui.Alerts.Toast.Make("Aktualizace ze NEZDAŘILA!", ToastDuration.Long).Show();
            break;
          }
        default:
          break;

      }
    }
  }
  }

  public class DeviceServices
{
  #region Constants

  /// <summary>
  /// Akce, se kterou instalátor posílá události této aplikaci
  /// Na začátku je název balíčku, za ním přípona použitá při vytvoření
  /// </summary>
  public const string PACKAGE_INSTALLED_ACTION = "QuadeTecSkot.SESSION_API_PACKAGE_INSTALLED";

  #endregion
  #region Methods

  /// <summary>
  /// Check permission to install unknown apps
  /// 
  /// <para>
  /// Kontrola oprávnění k instalaci aplikace
  /// </para>
  /// 
  /// </summary>
  /// <returns></returns>
  public static bool CheckInstallPremissions()
  {
    // Requires MainActivity.Current to be set.
    return MainActivity.Current.PackageManager.CanRequestPackageInstalls();
  }

  /// <summary>
  /// Request permission to install unknown apps
  /// 
  /// <para>
  /// Žádost o oprávnění k instalaci aplikace
  /// </para>
  /// 
  /// </summary>
  public static void RequestInstallPremissions()
  {
    Intent intent = new Intent(Android.Provider.Settings.ActionManageUnknownAppSources,
        Android.Net.Uri.Parse("package:" + Microsoft.Maui.ApplicationModel.AppInfo.PackageName));
    MainActivity.Current?.StartActivityForResult(intent, 998);
    var permissions =new string[] { "android.permission.REQUEST_INSTALL_PACKAGES", "android.permission.INSTALL_PACKAGES" };
    MainActivity.Current?.RequestPermissions(permissions, 998);
	}

	/// <summary>
	/// Method for installing update on androud Q (10) and above
	/// <para>
	/// Instalace aktualizace na Androidu Q (10) a vyšším
	/// </para>
	/// </summary>
	/// <param name="filePath"></param>
	public static async Task InstallPackageAndroidQAndAbove(string filePath)
  {
    // Without the permission this only opens the settings screen and returns; the install must be
    // started again after it is granted.
    if (!CheckInstallPremissions())
    {
      RequestInstallPremissions();
      return;
    }
    //získání instalátoru
    var packageInstaller = MainActivity.Current?.PackageManager?.PackageInstaller;
    var sessionInt = packageInstaller.CreateSession(new PackageInstaller.SessionParams(PackageInstallMode.FullInstall));
    var session = packageInstaller.OpenSession(sessionInt);//získání relace instalátoru
                                                           //vytvoření proudu pro přenos
                                                           //Create a stream to transfer
    using var packageInSession = session.OpenWrite("package", 0, -1);
    using var apkStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);//otevření souboru
    if (apkStream != null)
    {
			apkStream.CopyTo(packageInSession);//čtení souboru a zápis do proudu relace
        }
			  else throw new Exception("Inputstream is null");
    // Close both streams here, before Commit: the using declarations would dispose them only when
    // the method ends, after the session was committed.
    packageInSession?.Close();
    apkStream?.Close();

    //pokus uvolnit obsazený soubor přes GC, aby instalace neselhala
    GC.Collect();
    GC.WaitForPendingFinalizers();
    GC.Collect();
    //vytvoření a spuštění relace instalátoru, události půjdou do této aplikace
    var intent = new Intent(MainActivity.Current.ApplicationContext, typeof(MainActivity));
    // OnNewIntent checks for this action; with SingleTop, the status reaches the running activity
    // there when it is on top.
    intent.SetAction(PACKAGE_INSTALLED_ACTION);
    // Mutable lets the installer add its status extras to the intent; UpdateCurrent refreshes any
    // existing pending intent with request code 0.
    var intentsender = PendingIntent.GetActivity(MainActivity.Current.ApplicationContext, 0, intent, PendingIntentFlags.Mutable | PendingIntentFlags.UpdateCurrent).IntentSender;
    session.Commit(intentsender);
	}
	#endregion
	#region Event

	public class ActivityResultEventArgs : EventArgs
		{
	  public int requestCode { get; }
	  public Result resultCode { get; }
	  public Intent? data { get; }

	  public ActivityResultEventArgs(int requestCode, Result resultCode, Intent? data)
	  {
		this.requestCode = requestCode;
		this.resultCode = resultCode;
		this.data = data;
	  }
	}
  #endregion
}

[Application]
public class MainApplication : MauiApplication
{
  public MainApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership)
    : base(handle, ownership)
  {
	}

  protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}

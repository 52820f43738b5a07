using QuadeTec.ViewModel;
using QuadeTec.Pages;
using CommunityToolkit.Maui;
using Microsoft.Maui.LifecycleEvents;
#if ANDROID
using Android.Views;
#endif
using CommunityToolkit.Mvvm.Messaging;
namespace QuadeTec
{

  public static class MauiProgram
  {

#if ANDROID
      [Android.Content.BroadcastReceiver(Enabled = false)]
      public class alnenexBarcodeReceiver : Android.Content.BroadcastReceiver
      {
        string FDataKey;
        bool FRegistered;
        public alnenexBarcodeReceiver()
        {
        }
      
        public override void OnReceive(Android.Content.Context AContext, Android.Content.Intent? AIntent)
        {
        if (AIntent.HasExtra(FDataKey))
        {
          string NewBarcode;
          if ((NewBarcode = AIntent.GetStringExtra(FDataKey)) != null)
            WeakReferenceMessenger.Default.Send(new BarcodeMessage(NewBarcode));
        }
      }
      public void Register(Android.Content.Context? AContext, string ABroacastName ="com.scanner.broadcast", string AReceivedDataKey = "data")
      {
        if (FRegistered) Unregister(AContext);
        FDataKey = AReceivedDataKey;
        AContext?.RegisterReceiver(FBarcodeReceiver, new Android.Content.IntentFilter(ABroacastName), Android.Content.ReceiverFlags.Exported);
        FRegistered = true;
      }
      public void Unregister(Android.Content.Context? AContext)
      {
        if (FRegistered && AContext !=null)
          AContext.UnregisterReceiver(FBarcodeReceiver);
        FRegistered = false;
      }
    }
    static alnenexBarcodeReceiver FBarcodeReceiver = new alnenexBarcodeReceiver();
#endif
    public static MauiApp CreateMauiApp()
    {
      AppDomain.CurrentDomain.UnhandledException += (sender, e) => App.LogCrash("AppDomain", (Exception)e.ExceptionObject);
      System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, e) => App.LogCrash("TaskScheduler", e.Exception);
#if ANDROID
      void SetFullscreen(Android.App.Activity activity, bool AState)
      {
        try
        {
          IWindowInsetsController Controller = activity.Window.InsetsController;
          if (AState)
          {
            activity.Window.SetFlags(WindowManagerFlags.LayoutInScreen, WindowManagerFlags.LayoutInScreen);
            if (Controller != null) Controller.Hide(WindowInsets.Type.NavigationBars());  
          }
          else
          {
            activity.Window.ClearFlags(WindowManagerFlags.LayoutInScreen);
            if (Controller != null) Controller.Show(WindowInsets.Type.NavigationBars());
          }
        }
        catch (Exception E)
        {
          App.DoLogError(E, "", "", LogMessageType.Toast);
        }
      }
#endif

      var builder = MauiApp.CreateBuilder();
      builder.UseMauiApp<App>();

      builder.Services.AddTransient<ConfigViewModel>();
      builder.Services.AddTransient<Konfigurace>();

      builder.Services.AddTransient<SyncViewModel>();
      builder.Services.AddTransient<Synchronizace>();


      builder.Services.AddTransient<DojirnaViewModel>();
      builder.Services.AddTransient<Dojirna>();
      builder.Services.AddTransient<KontrolyViewModel>();
      builder.Services.AddTransient<Kontroly>();
      builder.Services.AddTransient<HzopViewModel>();
      builder.Services.AddTransient<HZOP>();

      builder.Services.AddTransient<ObojkyEditViewModel>();
      builder.Services.AddTransient<ObojkyEditace>();

      builder.Services.AddTransient<SvozViewModel>();
      builder.Services.AddTransient<SvozyPrehled>();

      builder.Services.AddSingleton<MainViewModel>();

      builder.Services.AddSingleton<MainPage>();
      builder.UseMauiCommunityToolkit();
      builder.ConfigureFonts(fonts =>
      {
        fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
        fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
        fonts.AddFont("FontAwesome6Solid.ttf", "ico");
      });
      builder.ConfigureLifecycleEvents(events =>
      {
#if ANDROID
        events.AddAndroid((android) => {
          android.
        OnCreate((Android.App.Activity activity, Android.OS.Bundle bundle) =>
        {
          WeakReferenceMessenger.Default.Register<FullScreenMessage>(activity, async (r, m) => { SetFullscreen(activity, m.Value); });
        }).
        OnResume(activity => FBarcodeReceiver?.Register(activity, "com.scanner.broadcast", "data")).
        OnPause(activity => FBarcodeReceiver?.Unregister(activity));
        });
#endif
      });
      Routing.RegisterRoute("Konfigurace", typeof(Konfigurace));
      Routing.RegisterRoute("Synchronizace", typeof(Synchronizace));
      Routing.RegisterRoute("dlgVyberStaj", typeof(dlgVyberStaj));

      Routing.RegisterRoute("Dojirna", typeof(Dojirna));
      Routing.RegisterRoute("Kontroly", typeof(Kontroly));
      Routing.RegisterRoute("HZOP", typeof(HZOP));
      Routing.RegisterRoute("ObojkyEditace", typeof(ObojkyEditace));


      Routing.RegisterRoute("SvozyPrehled", typeof(SvozyPrehled));

      return builder.Build();
    }
  }
}

// Stand-in for MAUI hosting on Android: the builder's services are real DI; lifecycle events run when the stand-in activity gets them.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;

namespace Microsoft.Maui.Hosting
{
    public interface IFontCollection { IFontCollection AddFont(string filename, string alias = null); }

    public class MauiApp
    {
        internal MauiApp(IServiceProvider AServices) { Services = AServices; }
        public IServiceProvider Services { get; }
        /// <summary>
        /// useDefaults is ignored, and no MAUI default services are added, unlike MAUI's builder.
        /// </summary>
        public static MauiAppBuilder CreateBuilder(bool useDefaults = true) => new();
    }

    public class MauiAppBuilder
    {
        internal readonly Dictionary<string, string> Fonts = new();
        internal readonly AndroidLifecycleBuilder Lifecycle = new();
        public IServiceCollection Services { get; } = new ServiceCollection();

        public MauiAppBuilder ConfigureFonts(Action<IFontCollection> configureDelegate)
        {
            configureDelegate(new FontCollection(this));
            return this;
        }

        public MauiApp Build()
        {
            Services.AddLogging();
            var oApp = new MauiApp(Services.BuildServiceProvider());
            MauiApplication.Lifecycle = Lifecycle;
            return oApp;
        }

        sealed class FontCollection(MauiAppBuilder ABuilder) : IFontCollection
        {
            /// <summary>
            /// Only records the alias (or the file name when there is none) against the file name;
            /// no font is loaded or registered.
            /// </summary>
            public IFontCollection AddFont(string filename, string alias = null) { ABuilder.Fonts[alias ?? filename] = filename; return this; }
        }
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder) where TApp : class, IApplication
        {
            builder.Services.AddSingleton<IApplication, TApp>();
            return builder;
        }
    }
}

namespace Microsoft.Maui.LifecycleEvents
{
    public interface ILifecycleBuilder { }

    public interface IAndroidLifecycleBuilder : ILifecycleBuilder
    {
        IAndroidLifecycleBuilder OnCreate(Action<Android.App.Activity, Android.OS.Bundle> del);
        IAndroidLifecycleBuilder OnResume(Action<Android.App.Activity> del);
        IAndroidLifecycleBuilder OnPause(Action<Android.App.Activity> del);
    }

    public class AndroidLifecycleBuilder : IAndroidLifecycleBuilder
    {
        internal readonly List<Action<Android.App.Activity, Android.OS.Bundle>> Created = new();
        internal readonly List<Action<Android.App.Activity>> Resumed = new();
        internal readonly List<Action<Android.App.Activity>> Paused = new();
        public IAndroidLifecycleBuilder OnCreate(Action<Android.App.Activity, Android.OS.Bundle> del) { Created.Add(del); return this; }
        public IAndroidLifecycleBuilder OnResume(Action<Android.App.Activity> del) { Resumed.Add(del); return this; }
        public IAndroidLifecycleBuilder OnPause(Action<Android.App.Activity> del) { Paused.Add(del); return this; }
    }

    public static class LifecycleBuilderExtensions
    {
        public static MauiAppBuilder ConfigureLifecycleEvents(this MauiAppBuilder builder, Action<ILifecycleBuilder> configureDelegate)
        {
            configureDelegate?.Invoke(builder.Lifecycle);
            return builder;
        }

        public static ILifecycleBuilder AddAndroid(this ILifecycleBuilder builder, Action<IAndroidLifecycleBuilder> configureDelegate)
        {
            configureDelegate((IAndroidLifecycleBuilder)builder);
            return builder;
        }
    }
}

namespace Microsoft.Maui
{
    /// <summary> Android's Application object: builds the MAUI app and creates the IApplication </summary>
    public abstract class MauiApplication : Android.App.Application
    {
        internal static AndroidLifecycleBuilder Lifecycle = new();
        public static MauiApplication Current { get; private set; }
        public IServiceProvider Services { get; private set; }
        public IApplication Application { get; private set; }

        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) { Current = this; }
        protected abstract MauiApp CreateMauiApp();

        public virtual void OnCreate()
        {
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
        }
    }

    /// <summary> The one activity: runs the lifecycle events, starts the Shell's first page, back goes to Shell </summary>
    public class MauiAppCompatActivity : Android.App.Activity
    {
        protected MauiAppCompatActivity() { Current = this; }

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            // Unlike MAUI, no view is set and base is not called; the Shell's first page is
            // created only if Application.Current's MainPage is a Shell by then.
            foreach (var oDel in MauiApplication.Lifecycle.Created) oDel(this, savedInstanceState);
            (Microsoft.Maui.Controls.Application.Current?.MainPage as Shell)?.ShowRoot();
        }

        protected override void OnResume() { foreach (var oDel in MauiApplication.Lifecycle.Resumed) oDel(this); }
        protected override void OnPause() { foreach (var oDel in MauiApplication.Lifecycle.Paused) oDel(this); }
        public override void OnBackPressed() => Shell.Current?.BackButtonStandIn();
    }
}

namespace Microsoft.Maui.Handlers
{
    public interface IPropertyMapper<TVirtualView, TViewHandler> { void AppendToMapping(string key, Action<TViewHandler, TVirtualView> method); }

    sealed class PropertyMapper<TVirtualView, TViewHandler> : IPropertyMapper<TVirtualView, TViewHandler>
    {
        internal readonly List<Action<TViewHandler, TVirtualView>> Actions = new();
        /// <summary>
        /// The key is ignored: every appended action goes into one list and runs in order when a
        /// handler connects, whereas MAUI keys its mappings and chains only actions with the same
        /// key.
        /// </summary>
        public void AppendToMapping(string key, Action<TViewHandler, TVirtualView> method) => Actions.Add(method);
    }

    public interface IEntryHandler : IViewHandler { new AndroidX.AppCompat.Widget.AppCompatEditText PlatformView { get; } }
    public interface IButtonHandler : IViewHandler { new Android.Views.View PlatformView { get; } }

    /// <summary> Gives an entry its platform view (the device's edit text) and runs the mapper's customizations </summary>
    public class EntryHandler : IEntryHandler
    {
        static readonly PropertyMapper<IEntry, IEntryHandler> FMapper = new();
        public static IPropertyMapper<IEntry, IEntryHandler> Mapper => FMapper;
        public AndroidX.AppCompat.Widget.AppCompatEditText PlatformView { get; } = new();
        object IViewHandler.PlatformView => PlatformView;

        internal static void Connect(Entry AEntry)
        {
            var oHandler = new EntryHandler();
            foreach (var oAction in FMapper.Actions) oAction(oHandler, AEntry);
            // as MAUI's entry handler: Enter completes the entry (ReturnCommand); an entry with nothing to complete leaves the key to the activity
            oHandler.PlatformView.EditorAction += (_, e) =>
            {
                if (AEntry.ReturnCommand == null) return;
                e.Handled = true;
                if (e.Event.Action == Android.Views.KeyEventActions.Up) AEntry.SendCompleted();
            };
            AEntry.Handler = oHandler;
        }
    }

    public class ButtonHandler : IButtonHandler
    {
        static readonly PropertyMapper<IButton, IButtonHandler> FMapper = new();
        public static IPropertyMapper<IButton, IButtonHandler> Mapper => FMapper;
        /// <summary>
        /// This handler has no connect step, so actions appended to its Mapper never run here,
        /// while MAUI runs them when a button gets its handler.
        /// </summary>
        public Android.Views.View PlatformView { get; } = new();
        object IViewHandler.PlatformView => PlatformView;
    }
}

namespace Microsoft.Maui.Platform { public static class ElementExtensions { } }
namespace Microsoft.Maui.Layouts { public enum FlexDirection { Row, Column } }

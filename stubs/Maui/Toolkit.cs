// Stand-in for CommunityToolkit.Maui (v1 Popup API): popups, toasts, the converters and behaviours the app names.
using System.Globalization;
using System.Windows.Input;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }
    public class PopupOpenedEventArgs(CommunityToolkit.Maui.Views.Popup popup) : EventArgs { public CommunityToolkit.Maui.Views.Popup Popup { get; } = popup; }
    public class PopupClosedEventArgs(object result, bool wasDismissedByTappingOutsideOfPopup) : EventArgs
    {
        public object Result { get; } = result;
        public bool WasDismissedByTappingOutsideOfPopup { get; } = wasDismissedByTappingOutsideOfPopup;
    }
    public interface IToast { Task Show(CancellationToken token = default); }
}

namespace CommunityToolkit.Maui.Core.Extensions
{
    public static class ObservableCollectionExtensions { }
}

namespace CommunityToolkit.Maui.Core.Primitives { public enum MediaElementState { None } }
namespace CommunityToolkit.Maui.Storage { public static class FileSaver { } }
namespace CommunityToolkit.Maui.ApplicationModel { public static class Badge { } }
namespace CommunityToolkit.Maui.Extensions { public static class ColorAnimationExtensions { } }

namespace CommunityToolkit.Maui.Alerts
{
    /// <summary> A toast prints its text </summary>
    public class Toast : IToast
    {
        public static event Action<string> ShownStandIn;
        public string Text { get; private init; }
        public ToastDuration Duration { get; private init; }
        /// <summary>
        /// The textSize argument is dropped, and Show only writes the text to the console and
        /// raises ShownStandIn, unlike the toolkit, whose Show puts a platform toast on screen.
        /// </summary>
        public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14) => new Toast { Text = message, Duration = duration };
        public Task Show(CancellationToken token = default)
        {
            Console.WriteLine($"[toast] {Text}");
            ShownStandIn?.Invoke(Text);
            return Task.CompletedTask;
        }
    }
}

namespace CommunityToolkit.Maui.Views
{
    public class Popup : Element
    {
        TaskCompletionSource<object> FResult;

        /// <summary> Popups open on the device, the last one on top </summary>
        public static IReadOnlyList<Popup> OpenStandIn => FOpen;
        static readonly List<Popup> FOpen = new();
        /// <summary> How the device prints an opened popup </summary>
        public static Func<Popup, string> DescribeStandIn = APopup => APopup.GetType().Name;

        public View Content { get; set; }
        public Microsoft.Maui.Graphics.Color Color { get; set; }
        public Microsoft.Maui.Graphics.Size Size { get; set; }
        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;
        public object ResultWhenUserTapsOutsideOfPopup { get; set; }

        public event EventHandler<PopupOpenedEventArgs> Opened;
        public event EventHandler<PopupClosedEventArgs> Closed;

        internal static void ResetStandIn() { lock (FOpen) FOpen.Clear(); }

        internal Task<object> Open(Element AParent)
        {
            FResult = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            Parent = AParent;
            lock (FOpen) FOpen.Add(this);
            Console.WriteLine($"[popup] {DescribeStandIn(this)} opened");
            Opened?.Invoke(this, new PopupOpenedEventArgs(this));
            return FResult.Task;
        }

        public void Close(object result = null) => Finish(result, false);

        /// <summary> A tap outside the popup </summary>
        public void DismissStandIn()
        {
            if (CanBeDismissedByTappingOutsideOfPopup) Finish(ResultWhenUserTapsOutsideOfPopup, true);
        }

        void Finish(object AResult, bool ADismissed)
        {
            lock (FOpen) if (!FOpen.Remove(this)) return;
            Console.WriteLine($"[popup] {GetType().Name} closed{(AResult != null ? $": {AResult}" : "")}");
            Closed?.Invoke(this, new PopupClosedEventArgs(AResult, ADismissed));
            FResult?.TrySetResult(AResult);
        }
    }

    public static class PopupExtensions
    {
        /// <summary>
        /// Nothing is drawn here: the popup is only added to OpenStandIn, unlike the toolkit, which
        /// shows it over the page.
        /// </summary>
        public static Task<object> ShowPopupAsync<TPopup>(this Page page, TPopup popup, CancellationToken token = default) where TPopup : Popup =>
            Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() => popup.Open(page));
    }
}

namespace CommunityToolkit.Maui.Converters
{
    public class InvertedBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b ? !b : value;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b ? !b : value;
    }

    public class ItemTappedEventArgsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value as ItemTappedEventArgs)?.Item;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}

namespace CommunityToolkit.Maui.Behaviors
{
    /// <summary>
    /// No event is hooked here, so Command never runs, unlike the toolkit, where the event named by
    /// EventName executes Command with CommandParameter.
    /// </summary>
    public class EventToCommandBehavior : Behavior
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));
        public string EventName { get; set; }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get; set; }
    }
}

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Returns the builder unchanged, while the toolkit's version registers its handlers and
        /// services.
        /// </summary>
        public static Microsoft.Maui.Hosting.MauiAppBuilder UseMauiCommunityToolkit(this Microsoft.Maui.Hosting.MauiAppBuilder builder) => builder;
    }
}
